/*
 * Runs youtube-dl.exe from a given folder as a hidden child process to get a direct media URL, a
 * title, an output file name or the version, or to update itself, and hands back the last line it
 * prints as a Task<string>. Each public method builds a new Process, appends proxy options taken
 * from SettingsWindow, attaches the same stdout, stderr and exit callbacks, and starts the process
 * under a lock. The callbacks settle one TaskCompletionSource held in a field. Each stdout line
 * overwrites a stored result, a non-warning stderr line faults the task, and the exit handler
 * completes it with that result. Stdout lines that look like download progress update Percentage,
 * Speed and ETA and raise ProgressDownload. The process, result and completion source are instance
 * fields, so an instance should run one command at a time.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using System.Globalization;
namespace MitaTec
{
    public class YoutubeDlWrapper
    {
        /// <summary>
        /// Folder that holds youtube-dl.exe; each method combines it with that file name to get the
        /// executable path.
        /// </summary>
        private String path;
        /// <summary>
        /// Process of the latest call. Every method replaces it, and the cancellation lambdas read
        /// this field when they fire, not when they are registered.
        /// </summary>
        Process youtubeDlProcess;
        /// <summary>
        /// Completed once by whichever comes first: a non-warning stderr line, cancellation, or
        /// process exit. The Try* calls make the later ones no-ops.
        /// </summary>
        private TaskCompletionSource<string> processCompletion;
        /// <summary>
        /// Last non-empty stdout line, reset to empty by each call; it becomes the task's result on
        /// exit.
        /// </summary>
        private String result;
        /// <summary>
        /// Passed to youtube-dl inside double quotes after EscapeArgument.
        /// </summary>
        private String youtubeUrl;
        private String directory;
        /// <summary>
        /// OutputCallback only stores values from 0 to 100 here.
        /// </summary>
        public decimal Percentage { set; get; }
        /// <summary>
        /// Third number on a progress line, as text without its unit; keeps its old value when a
        /// line has fewer than three numbers.
        /// </summary>
        public string Speed { set; get; }
        /// <summary>
        /// First digits:digits text on a progress line, or "--:--" when the line has none.
        /// </summary>
        public string ETA { set; get; }
        /// <summary>
        /// Only stores its arguments; no process starts until one of the public methods is called.
        /// </summary>
        public YoutubeDlWrapper(String path, String url, String directory)
        {
            this.path = path;
            this.youtubeUrl = url;
            this.directory = directory;
		}

        /// <summary>
        /// Escapes a value for use inside a double-quoted Windows command-line argument, where
        /// backslashes are literal except before a quote. Null and empty strings come back
        /// unchanged.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Each quote becomes \" and the backslashes before it are doubled so they stay
            // literal: a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because callers put a closing quote right after the
            // value. C:\dir\ becomes C:\dir\\, so that quote still ends the argument.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Kills the process on cancellation. Kill throws when the process has already exited or
        /// has not been started yet, and there is nothing to stop then.
        /// </summary>
        private static void KillIfRunning(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Asks youtube-dl for the direct media URL of youtubeUrl (-g with -x and --no-playlist).
        /// The returned task ends with the last stdout line, faults on a non-warning stderr line
        /// and is cancelled through cToken.
        /// </summary>
        public Task<string> GetDirectUrl(CancellationToken? cToken = null)
        {
            // A new completion source and result for each call. The callbacks read these fields,
            // so a call made before the previous task finishes takes them over.
            processCompletion = new TaskCompletionSource<string>();
            result = "";

            youtubeDlProcess = new Process();
            // Redirecting stdout and stderr requires UseShellExecute to be off.
            youtubeDlProcess.StartInfo.UseShellExecute = false;
            youtubeDlProcess.StartInfo.RedirectStandardOutput = true;
            youtubeDlProcess.StartInfo.RedirectStandardError = true;
            youtubeDlProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            youtubeDlProcess.StartInfo.FileName = System.IO.Path.Combine(path, "youtube-dl.exe");

            // str ends up either empty or as a space-led --proxy option with its value in quotes,
            // appended after the URL.
            String str;
            if (SettingsWindow.proxy)
            {
                str = " --proxy \"";

                if (SettingsWindow.systemProxy)
                {

                    // GetProxy returns the address itself when the system settings send it direct,
                    // so equality means no proxy and the option is dropped.
                    var uri = new Uri("http://www.youtube.com/");
                    var proxy = WebRequest.DefaultWebProxy;

                    var proxyURI = proxy.GetProxy(uri);

                    if (proxyURI.Equals(uri))
                    {
                        str = "";
                    }
                    else
                    {
                        if (SettingsWindow.authentication)
                        {
                            // Credentials go before the host as user:password@, each escaped for
                            // the surrounding quotes.
                            str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                        }
                        // Only the host and port of the system proxy are used; its scheme is
                        // dropped and these parts are not escaped.
                        str += proxyURI.Host + ":" + proxyURI.Port + '\"';
                    }

                }

                else
                {
                    if (SettingsWindow.authentication)
                    {
                        str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                    }
                    // Example: login u, password p, server host and port 8080 give ' --proxy
                    // "u:p@host:8080"'.
                    str += EscapeArgument(SettingsWindow.server) + ":" + EscapeArgument(Convert.ToString(SettingsWindow.port)) + '\"';
                }

            }
            else
            {
                str = "";
            }


			youtubeDlProcess.StartInfo.Arguments = "-g --no-playlist -x " + '\"' + EscapeArgument(youtubeUrl) + '\"' + str;
			youtubeDlProcess.StartInfo.CreateNoWindow = true;
            youtubeDlProcess.EnableRaisingEvents = true;

            youtubeDlProcess.OutputDataReceived += new DataReceivedEventHandler(OutputCallback);
            youtubeDlProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            youtubeDlProcess.Exited += new EventHandler(ExitedCallback);

			// Cancellation cancels the task and kills the process if it still runs. If the token is
			// already cancelled, Register runs this callback at once, before Start, and
			// ThrowIfCancellationRequested then throws to the caller instead of returning a task.
			cToken?.Register(() =>
			{
				processCompletion.TrySetCanceled();
				KillIfRunning(youtubeDlProcess);
			});
			cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                youtubeDlProcess.Start();

                youtubeDlProcess.BeginOutputReadLine();
                youtubeDlProcess.BeginErrorReadLine();
            }

            // The task completes later from the callbacks, not here.
            return processCompletion.Task;
        }

        /// <summary>
        /// Same setup as GetDirectUrl, but asks for the title with -e. Only the final stdout line
        /// becomes the result.
        /// </summary>
        public Task<string> GetTitle(CancellationToken? cToken = null)
        {
            processCompletion = new TaskCompletionSource<string>();
            result = "";

            youtubeDlProcess = new Process();
            youtubeDlProcess.StartInfo.UseShellExecute = false;
            youtubeDlProcess.StartInfo.RedirectStandardOutput = true;
            youtubeDlProcess.StartInfo.RedirectStandardError = true;

            youtubeDlProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            youtubeDlProcess.StartInfo.FileName = System.IO.Path.Combine(path, "youtube-dl.exe");
            String str;
            if (SettingsWindow.proxy)
            {
                str = " --proxy \"";

                if (SettingsWindow.systemProxy)
                {

                    var uri = new Uri("http://www.youtube.com/");
                    var proxy = WebRequest.DefaultWebProxy;

                    var proxyURI = proxy.GetProxy(uri);
                    if (proxyURI.Equals(uri))
                    {
                        str = "";
                    }
                    else
                    {
                        if (SettingsWindow.authentication)
                        {
                            str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                        }
                        str += proxyURI.Host + ":" + proxyURI.Port + '\"';
                    }

                }

                else
                {
                    if (SettingsWindow.authentication)
                    {
                        str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                    }
                    str += EscapeArgument(SettingsWindow.server) + ":" + EscapeArgument(Convert.ToString(SettingsWindow.port)) + '\"';
                }

            }
            else
            {
                str = "";
            }
			youtubeDlProcess.StartInfo.Arguments = "--encoding UTF-8 --no-playlist -e " + '\"' + EscapeArgument(youtubeUrl) + '\"' + str;
			youtubeDlProcess.StartInfo.CreateNoWindow = true;
            youtubeDlProcess.EnableRaisingEvents = true;
			// Matches the --encoding UTF-8 option, so non-ASCII characters in the title decode
			// correctly instead of through the console code page.
			youtubeDlProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;

			youtubeDlProcess.OutputDataReceived += new DataReceivedEventHandler(OutputCallback);
            youtubeDlProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            youtubeDlProcess.Exited += new EventHandler(ExitedCallback);
            


			// Same cancellation hookup as in GetDirectUrl: cancel the task, kill the process, and
			// throw at once for a token that is already cancelled.
			cToken?.Register(() =>
			{
				processCompletion.TrySetCanceled();
				KillIfRunning(youtubeDlProcess);
			});
			cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                youtubeDlProcess.Start();

                youtubeDlProcess.BeginErrorReadLine();
                youtubeDlProcess.BeginOutputReadLine();
            }
	


			return processCompletion.Task;
        }
        /// <summary>
        /// Runs youtube-dl -U so it updates itself, through the configured proxy if any. The result
        /// is the last line it prints.
        /// </summary>
        public Task<string> TryUpdate(CancellationToken? cToken = null)
        {
            processCompletion = new TaskCompletionSource<string>();
            result = "";

            youtubeDlProcess = new Process();
            youtubeDlProcess.StartInfo.UseShellExecute = false;
            youtubeDlProcess.StartInfo.RedirectStandardOutput = true;
            youtubeDlProcess.StartInfo.RedirectStandardError = true;

            youtubeDlProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            youtubeDlProcess.StartInfo.FileName = System.IO.Path.Combine(path, "youtube-dl.exe");
            String str;
            if (SettingsWindow.proxy)
            {
                str = " --proxy \"";

                if (SettingsWindow.systemProxy)
                {

                    var uri = new Uri("http://www.youtube.com/");
                    var proxy = WebRequest.DefaultWebProxy;

                    var proxyURI = proxy.GetProxy(uri);
                    if (proxyURI.Equals(uri))
                    {
                        str = "";
                    }
                    else
                    {
                        if (SettingsWindow.authentication)
                        {
                            str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                        }
                        str += proxyURI.Host + ":" + proxyURI.Port + '\"';
                    }

                }

                else
                {
                    if (SettingsWindow.authentication)
                    {
                        str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                    }
                    str += EscapeArgument(SettingsWindow.server) + ":" + EscapeArgument(Convert.ToString(SettingsWindow.port)) + '\"';
                }

            }
            else
            {
                str = "";
            }
            youtubeDlProcess.StartInfo.Arguments = " -U" + str;
            youtubeDlProcess.StartInfo.CreateNoWindow = true;
            youtubeDlProcess.EnableRaisingEvents = true;
			youtubeDlProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;

			youtubeDlProcess.OutputDataReceived += new DataReceivedEventHandler(OutputCallback);
            youtubeDlProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            youtubeDlProcess.Exited += new EventHandler(ExitedCallback);



			cToken?.Register(() =>
			{
				processCompletion.TrySetCanceled();
				KillIfRunning(youtubeDlProcess);
			});
			cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                youtubeDlProcess.Start();

                youtubeDlProcess.BeginErrorReadLine();
                youtubeDlProcess.BeginOutputReadLine();
            }



			return processCompletion.Task;
        }

        /// <summary>
        /// Unlike the other methods, this adds no proxy option. The result is the version line.
        /// </summary>
        public Task<string> GetVersion(CancellationToken? cToken = null)
        {
            processCompletion = new TaskCompletionSource<string>();
            result = "";

            youtubeDlProcess = new Process();
            youtubeDlProcess.StartInfo.UseShellExecute = false;
            youtubeDlProcess.StartInfo.RedirectStandardOutput = true;
            youtubeDlProcess.StartInfo.RedirectStandardError = true;

            youtubeDlProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            youtubeDlProcess.StartInfo.FileName = System.IO.Path.Combine(path, "youtube-dl.exe");

            youtubeDlProcess.StartInfo.Arguments = " --version";
            youtubeDlProcess.StartInfo.CreateNoWindow = true;
            youtubeDlProcess.EnableRaisingEvents = true;
			youtubeDlProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;

			youtubeDlProcess.OutputDataReceived += new DataReceivedEventHandler(OutputCallback);
            youtubeDlProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            youtubeDlProcess.Exited += new EventHandler(ExitedCallback);



			cToken?.Register(() =>
			{
				processCompletion.TrySetCanceled();
				KillIfRunning(youtubeDlProcess);
			});
			cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                youtubeDlProcess.Start();

                youtubeDlProcess.BeginErrorReadLine();
                youtubeDlProcess.BeginOutputReadLine();
            }



			return processCompletion.Task;
        }
        /// <summary>
        /// Asks youtube-dl for the file name it would give the audio of youtubeUrl, with the same
        /// proxy and completion logic as the other methods.
        /// </summary>
        public Task<string> GetFileName(CancellationToken? cToken = null)
        {
            processCompletion = new TaskCompletionSource<string>();
            result = "";

            youtubeDlProcess = new Process();
            youtubeDlProcess.StartInfo.UseShellExecute = false;
            youtubeDlProcess.StartInfo.RedirectStandardOutput = true;
            youtubeDlProcess.StartInfo.RedirectStandardError = true;

            youtubeDlProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            youtubeDlProcess.StartInfo.FileName = System.IO.Path.Combine(path, "youtube-dl.exe");
            String str;
            if (SettingsWindow.proxy)
            {
                str = " --proxy \"";

                if (SettingsWindow.systemProxy)
                {

                    var uri = new Uri("http://www.youtube.com/");
                    var proxy = WebRequest.DefaultWebProxy;

                    var proxyURI = proxy.GetProxy(uri);
                    if (proxyURI.Equals(uri))
                    {
                        str = "";
                    }
                    else
                    {
                        if (SettingsWindow.authentication)
                        {
                            str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                        }
                        str += proxyURI.Host + ":" + proxyURI.Port + '\"';
                    }

                }

                else
                {
                    if (SettingsWindow.authentication)
                    {
                        str += EscapeArgument(SettingsWindow.login) + ":" + EscapeArgument(SettingsWindow.password) + "@";
                    }
                    str += EscapeArgument(SettingsWindow.server) + ":" + EscapeArgument(Convert.ToString(SettingsWindow.port)) + '\"';
                }

            }
            else
            {
                str = "";
            }
            // The output template produces "title.ext". UTF-8 is forced as in GetTitle, since the
            // name is made from the title.
            youtubeDlProcess.StartInfo.Arguments = "--encoding UTF-8 --get-filename \"" + EscapeArgument(youtubeUrl) + "\" -x -o %(title)s.%(ext)s" + str;
            youtubeDlProcess.StartInfo.CreateNoWindow = true;
            youtubeDlProcess.EnableRaisingEvents = true;
			youtubeDlProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;

            youtubeDlProcess.OutputDataReceived += new DataReceivedEventHandler(OutputCallback);
            youtubeDlProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            youtubeDlProcess.Exited += new EventHandler(ExitedCallback);



			cToken?.Register(() =>
			{
				processCompletion.TrySetCanceled();
				KillIfRunning(youtubeDlProcess);
			});
			cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                youtubeDlProcess.Start();

                youtubeDlProcess.BeginOutputReadLine();
                youtubeDlProcess.BeginErrorReadLine();
            }



			return processCompletion.Task;
        }

        /// <summary>
        /// Null marks the end of stderr, and empty lines are skipped. Lines containing "warning" in
        /// any letter case are ignored, and the first other line faults the task with that text as
        /// its message.
        /// </summary>
        private void ErrorCallback(object sendingprocess, DataReceivedEventArgs error)
        {
            if (!string.IsNullOrEmpty(error.Data))
            {
                if (error.Data.ToLower().Contains("warning"))
                    return;
                // TrySetException leaves a task that is already complete unchanged, so later error
                // lines and the exit result are dropped.
                processCompletion.TrySetException(new Exception(error.Data));
            }


        }

        /// <summary>
        /// Records each non-empty stdout line as the current result, then parses download progress
        /// lines into the progress properties and raises ProgressDownload.
        /// </summary>
        private void OutputCallback(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null && !outLine.Data.Equals(""))
                result = outLine.Data;

            if (string.IsNullOrEmpty(outLine.Data))
                return;

            // Only lines tagged [download] are parsed as progress; the rest only update result.
            if (!outLine.Data.Contains("[download]"))
                return;

            Regex numberRegex = new Regex(@"\b\d+([\.,]\d+)?", RegexOptions.None);
            if (!numberRegex.IsMatch(outLine.Data))
                return;

            // Example: "[download]  45.3% of 3.20MiB at 1.05MiB/s ETA 00:02" matches 45.3, 3.20,
            // 1.05, 00 and 02. That gives Percentage 45.3, Speed "1.05", and ETA "00:02" below.
            MatchCollection matches = Regex.Matches(outLine.Data, @"\b\d+([\.,]\d+)?");
            if (matches.Count > 0)
            {
                // The en-US culture makes a dot the decimal separator whatever the machine's
                // locale.
                decimal percentage = Convert.ToDecimal(matches[0].Value, new CultureInfo("en-US"));
                // If the first number is outside 0 to 100, the whole line is skipped: no event,
                // and Speed and ETA stay unchanged.
                if (percentage > 100 || percentage < 0)
                    return;
                Percentage = percentage;
            }
            if (matches.Count > 2)
            {
                Speed = matches[2].Value;
            }

            Regex etaRegex = new Regex(@"\b\d+:\d+", RegexOptions.None);

            // A line with no digits:digits value resets ETA to the placeholder "--:--".
            if (!etaRegex.IsMatch(outLine.Data))
                ETA = "--:--";
            else 
            ETA = Regex.Match(outLine.Data, @"\b\d+:\d+").Value;

            
            // Raised on the thread that delivers stdout lines, not the caller's, so handlers that
            // update a UI need to marshal to its thread.
            OnProgress(new ProgressEventArgs { Percentage = this.Percentage, Speed = this.Speed, ETA = this.ETA });

        }
        
        /// <summary>
        /// Completes the task with whatever the last stdout line was, or with an empty string if no
        /// line arrived. Exited can come before the reading has begun, so it waits for the lock
        /// that Start and the Begin calls are taken under; WaitForExit then waits for the last
        /// lines too. Since it uses TrySetResult, it has no effect after a stderr error or a
        /// cancellation has already completed the task.
        /// </summary>
        private void ExitedCallback(object sender, EventArgs e)
        {
            lock (this)
                ((Process)sender).WaitForExit();
            processCompletion.TrySetResult(result);

        }

		/// <summary>
		/// Raised for each accepted progress line, carrying the current Percentage, Speed and ETA.
		/// </summary>
		public event ProgressEventHandler ProgressDownload;
		public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
		/// <summary>
		/// The null-conditional call skips raising when there are no subscribers.
		/// </summary>
		protected virtual void OnProgress(ProgressEventArgs e)
		{
			ProgressDownload?.Invoke(this, e);
		}

	}
}
