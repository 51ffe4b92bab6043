using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
namespace MitaTec
{
    public class FFMPEGWrapper
    {
        private String path;
        private String tmpPath;
        Process ffmpegProcess;
        private TaskCompletionSource<string> processCompletion;
        private String outputPath;
        private String lastLine;
        private TimeSpan duration;
        public FFMPEGWrapper(String path, String tmpPath)
        {
            this.path = path;
            this.tmpPath = tmpPath;
        }

        /// <summary>
        /// Converts tmpPath into the file of the same name with the given extension, overwriting
        /// it, with format as the audio encoder and quality as the audio bit rate. The task
        /// completes with the output path once ffmpeg has exited with 0 and all of its output was
        /// read, and fails with ffmpeg's last line otherwise.
        /// </summary>
        public Task<string> Decode(string format, string quality, string extension, CancellationToken? cToken = null)
        {
            processCompletion = new TaskCompletionSource<string>();
            outputPath = Path.ChangeExtension(tmpPath, extension);
            lastLine = "";
            duration = TimeSpan.Zero;

            ffmpegProcess = new Process();
            ffmpegProcess.StartInfo.UseShellExecute = false;
            ffmpegProcess.StartInfo.RedirectStandardError = true;
            ffmpegProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            ffmpegProcess.StartInfo.FileName = System.IO.Path.Combine(path, "ffmpeg.exe");
            ffmpegProcess.StartInfo.Arguments = "-nostdin -y -i \"" + tmpPath + "\" -vn -acodec " + format + " -b:a " + quality + " \"" + outputPath + "\"";
            ffmpegProcess.StartInfo.CreateNoWindow = true;
            ffmpegProcess.EnableRaisingEvents = true;

            // ffmpeg writes all of its messages and progress to stderr, so a line there is no
            // error by itself.
            ffmpegProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorCallback);
            ffmpegProcess.Exited += new EventHandler(ExitedCallback);

            cToken?.Register(() =>
            {
                processCompletion.TrySetCanceled();
                try
                {
                    ffmpegProcess.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited, or has not been started yet.
                }
            });
            cToken?.ThrowIfCancellationRequested();

            lock (this)
            {
                ffmpegProcess.Start();

                ffmpegProcess.BeginErrorReadLine();
            }

            return processCompletion.Task;
        }

        /// <summary>
        /// Exited can come before the reading has begun, so it waits for the lock that Start and
        /// BeginErrorReadLine are taken under; WaitForExit then waits for the last lines too.
        /// </summary>
        private void ExitedCallback(object sender, EventArgs e)
        {
            lock (this)
                ffmpegProcess.WaitForExit();
            if (ffmpegProcess.ExitCode == 0)
                processCompletion.TrySetResult(outputPath);
            else
                processCompletion.TrySetException(new Exception(lastLine));
        }

        private void ErrorCallback(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (string.IsNullOrWhiteSpace(outLine.Data))
                return;
            lastLine = outLine.Data.Trim();

            // The input's "Duration: 00:03:25.12" comes first, then "time=00:01:02.50" on each
            // progress line; their ratio is the percentage done.
            Match match = Regex.Match(outLine.Data, @"Duration: (\d+:\d+:\d+(\.\d+)?)");
            if (match.Success)
            {
                duration = TimeSpan.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                return;
            }
            match = Regex.Match(outLine.Data, @"time=(\d+:\d+:\d+(\.\d+)?)");
            if (match.Success && duration > TimeSpan.Zero)
            {
                TimeSpan time = TimeSpan.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                decimal percentage = Math.Min(100, (decimal)(time.TotalSeconds * 100 / duration.TotalSeconds));
                OnProgress(new ProgressEventArgs { Percentage = percentage });
            }
        }

        /// <summary>
        /// Raised on the process's output-reading thread, not the UI thread, so handlers must
        /// marshal any UI access themselves.
        /// </summary>
        public event ProgressEventHandler ProgressDownload;
        public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
        protected virtual void OnProgress(ProgressEventArgs e)
        {
            ProgressDownload?.Invoke(this, e);
        }
    }
}
