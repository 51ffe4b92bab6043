/*
 * A track in a list bound to a WPF view, built either from a video URL that is fetched, downloaded
 * and converted, or from an audio file already on disk. For a URL the caller supplies the direct
 * URL and title, then calls PrepareDownload, which attaches the downloader handlers and computes
 * ActualPath, and then StartDownload, which writes into a .tmp file beside it. When the download
 * completes, the handler raises DownloadEvent and runs PrepareDecoder, which converts the .tmp
 * with FFmpeg, deletes it, reads the duration and raises ReadyEvent. The Visibility properties and
 * status decide which controls show. The auto-properties raise nothing themselves, so each change
 * is pushed through NotifyPropertyChanged by hand.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Resources;
using System.Windows;
using System.Threading;
using System.Net;



using CSWebDownloader;
using DownloadProgressChangedEventArgs = CSWebDownloader.DownloadProgressChangedEventArgs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;

namespace MitaTec
{
   public class YTTrack: INotifyPropertyChanged
    {
        /// <summary>
        /// Created by the URL constructor with the given directory and a "Resources/" base folder.
        /// </summary>
        public YoutubeDlWrapper ydl;
        public CancellationTokenSource cTokenSource;
        /// <summary>
        /// ffm and convertTokenSource are created anew on each PrepareDecoder call.
        /// </summary>
        public FFMPEGWrapper ffm;
        public CancellationTokenSource convertTokenSource;
        /// <summary>
        /// Stays null until PrepareDownload runs; CancelDownload checks for that,
        /// PauseResumeDownload does not.
        /// </summary>
        public IDownloader downloader;

        public delegate void ReadyEventHandler();
        public event ReadyEventHandler ReadyEvent;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first progress event always passes the 500 ms
        /// throttle.
        /// </summary>
        DateTime lastNotificationTime;

        public enum Status
        {
            Waiting,
            Prepare,
            Download,
            Convert,
            Done,
            Play,
            Pause
        };

        public string YoutubeUrl { get; set; }
        public string DirectUrl { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string AudioInfo { get; set; }
        public Visibility ShowPlay { get; set; }
        public Visibility ShowPause { get; set; }
        public Visibility ShowNote { get; set; }
        public Visibility ShowProgress { get; set; }
        public Visibility ShowDownload { get; set; }
        public Visibility ShowConvert { get; set; }
        /// <summary>
        /// A 0–100 percentage, written first by download progress and then reused for conversion
        /// progress.
        /// </summary>
        public decimal Completion { get; set; }
        public Visibility ShowFile { get; set; }
        /// <summary>
        /// Holds different texts over the track's life: download speed, an error message, the
        /// duration once done, or the second field of a saved props string.
        /// </summary>
        public string ProgressInfo { get; set; }
        public int Id { get; set; }
        public string ErrorMessage { get; set; }
        public Status status { get; set; }

        public string DownloadPauseText { get; set; }
        public Visibility ShowDownloadPause { get; set; }

        public string ActualPath { get; set; }
        public string Format { get; set; }
        public string Quality { get; set; }
        public string Extention { get; set; }
        public delegate void DownloadEventHandler();
        public event DownloadEventHandler DownloadEvent;

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null to invoke.
        /// </summary>
        public void NotifyPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// SettingsWindow.format maps 1 to .m4a with the libvo_aacenc codec, 2 to .ogg with
        /// libvorbis, and anything else to .mp3. SettingsWindow.quality maps 0 to 320K, 2 to 128K
        /// and anything else to 256K. These strings are later handed to ffm.Decode and shown in
        /// AudioInfo.
        /// </summary>
        public YTTrack(String youtubeUrl, string dir)
        {
            YoutubeUrl = youtubeUrl;
            Title = "...";
            ErrorMessage = "";
            Completion =0;
            ShowNote = Visibility.Visible;
            ShowPlay = Visibility.Collapsed;
            ShowPause = Visibility.Collapsed;
            ShowProgress = Visibility.Collapsed;
            ShowDownload = Visibility.Collapsed;
            ShowConvert = Visibility.Collapsed;
            ShowFile = Visibility.Collapsed;
            status = Status.Prepare;
            DownloadPauseText = "Pause";
            ShowDownloadPause = Visibility.Collapsed;
            ydl = new YoutubeDlWrapper("Resources/", youtubeUrl, dir);
            this.cTokenSource = new CancellationTokenSource();
            
            switch (SettingsWindow.format)
            {
                case 1: //m4a
                    Extention = ".m4a";
                    Format = "libvo_aacenc";
                    break;
                case 2: //ogg
                    Extention = ".ogg";
                    Format = "libvorbis";
                    break;
                default:
                    Extention = ".mp3";
                    Format = "mp3";
                    break;

            }
            switch (SettingsWindow.quality)
            {
                case 0: //high
                    Quality = "320K";
                    break;
                case 2: // low
                    Quality = "128K";
                    break;
                default: //medium
                    Quality = "256K";
                break;
                
            }
            
        }

        /// <summary>
        /// Builds an already finished track: status is Done and the play button shows. props is
        /// split on '|', e.g. "320K MP3 audio|00:03:25" gives AudioInfo and ProgressInfo; with
        /// fewer than two parts both stay unset.
        /// </summary>
        public YTTrack(String file, string props, string title)
        {
            Title = title;
            ShowPlay = Visibility.Visible;
            ShowPause = Visibility.Collapsed;
            ShowNote = Visibility.Collapsed;
            ShowProgress = Visibility.Collapsed;
            ShowDownload = Visibility.Collapsed;
            ShowConvert = Visibility.Collapsed;
            Completion = 0;
            ShowFile = Visibility.Visible;
            status = Status.Done;
            DownloadPauseText = "";
            ShowDownloadPause = Visibility.Collapsed;
            ActualPath = file;
            String[] split = props.Split('|');
            if (split.Length >= 2)
            {
                AudioInfo = split[0];
                ProgressInfo = split[1];

            }
            // Lower-cased so that GetLength's switch also matches a file named "Song.MP3".
            Extention = Path.GetExtension(file).ToLower();
        }

        public void StartRetrieving()
        {
            Title = "Retrieving information...";
            NotifyPropertyChanged("Title");
        }
        public void SetDirectUrl(String directUrl)
        {
            DirectUrl = directUrl;
        }
        public void SetTitle(String title)
        {
            Title = title;
            NotifyPropertyChanged("Title");
            // Strips characters Windows forbids in file names. For example, "A/B: C?" becomes "AB
            // C". PrepareDownload and StartDownload build the path from FileName, so SetTitle must
            // run before them.
            FileName = Title.Replace("*", "").Replace("|", "").Replace(@"\", "").Replace(":", "").Replace("\"", "").Replace("<", "")
                    .Replace(">", "").Replace("?", "").Replace("/", "");
            // Relies on the URL constructor having set Quality and Extention, e.g. "256K" and
            // ".mp3" give "256K MP3 audio".
            AudioInfo = Quality + " " + Extention.Substring(1).ToUpper() + " audio";
            NotifyPropertyChanged("AudioInfo");
        }

        public void SetError(String error)
        {
            // The text also goes into ProgressInfo, so the error appears where progress is
            // normally shown.
            ErrorMessage = error;
            NotifyPropertyChanged("ErrorMessage");
            ProgressInfo = error;
            NotifyPropertyChanged("ProgressInfo");
            
        }

        /// <summary>
        /// Differs from StartDownload only by letter case; this one just reveals the progress and
        /// download indicators.
        /// </summary>
        public void startDownload()
        {
            ShowProgress = Visibility.Visible;
            ShowDownload = Visibility.Visible;
            NotifyPropertyChanged("ShowProgress");
            NotifyPropertyChanged("ShowDownload");
        }
        public void stopDownload()
        {
            ShowDownload = Visibility.Collapsed;
            ShowProgress = Visibility.Collapsed;
            ProgressInfo = "";
            NotifyPropertyChanged("ShowProgress");
            NotifyPropertyChanged("ShowDownload");
             NotifyPropertyChanged("ProgressInfo");
        }

        public void ShowPlayButton()
        {
           
            // Hidden rather than Collapsed keeps the note and pause slots taking layout space, so
            // the row does not shift as buttons swap.
            ShowPlay = Visibility.Visible;
            ShowNote = Visibility.Hidden;
            ShowPause = Visibility.Hidden;
            
            NotifyPropertyChanged("ShowPlay");
            NotifyPropertyChanged("ShowPause");
            NotifyPropertyChanged("ShowNote");
        }
        public void ShowPauseButton()
        {

            
            ShowPlay = Visibility.Hidden;
            ShowNote = Visibility.Hidden;
            ShowPause = Visibility.Visible;

            NotifyPropertyChanged("ShowPlay");
            NotifyPropertyChanged("ShowPause");
            NotifyPropertyChanged("ShowNote");
        }
        public void converter_ProgressDownload(object sender, ProgressEventArgs e)
        {
            // Subscribed in PrepareDecoder, so after a download the same Completion bar tracks
            // conversion.
            Completion = e.Percentage;
            NotifyPropertyChanged("Completion");
        }
        public void someF()
        {
            System.Windows.MessageBox.Show("Hello");
        }
        /// <summary>
        /// Raises no PropertyChanged, so bound views see these values only when they next read the
        /// properties.
        /// </summary>
        public void PrepareToPlay()
        {
            ShowNote = Visibility.Collapsed;
            ShowPlay = Visibility.Visible;
            ShowPause = Visibility.Collapsed;
            ShowProgress = Visibility.Collapsed;
            ShowDownload = Visibility.Collapsed;
            ShowConvert = Visibility.Collapsed;
            DownloadPauseText = "Show in folder";
            ShowDownloadPause = Visibility.Collapsed;
        }
        /// <summary>
        /// The .tmp path is derived from ActualPath the same way StartDownload derives it, e.g.
        /// "C:\Music\Song.mp3" gives "C:\Music\Song.tmp". Being async void, callers cannot await
        /// it; failures surface only through the catch's message box.
        /// </summary>
        public async void PrepareDecoder()
        {
           String tmpPath = Path.Combine(Path.GetDirectoryName(ActualPath.Trim()),Path.GetFileNameWithoutExtension(ActualPath.Trim()) + ".tmp");
            ffm = new FFMPEGWrapper("Resources/", tmpPath);
            convertTokenSource = new CancellationTokenSource();

            // Subscribed before Decode starts so that early progress reaches Completion.
            ffm.ProgressDownload += new FFMPEGWrapper.ProgressEventHandler(converter_ProgressDownload);
            

            try
            {
                await ffm.Decode(Format, Quality, Extention, convertTokenSource.Token);
                // Reached only if Decode finishes without throwing; on failure the .tmp stays and
                // status is not set to Done.
                File.Delete(tmpPath);
                ShowProgress = Visibility.Collapsed;
                NotifyPropertyChanged("ShowProgress");
                ShowNote = Visibility.Hidden;

                NotifyPropertyChanged("ShowNote");
                ShowPlay = Visibility.Visible;
                NotifyPropertyChanged("ShowPlay");
                status = Status.Done;
                ShowFile = Visibility.Visible;
                NotifyPropertyChanged("ShowFile");
                // GetLength opens ActualPath, so the duration shown is read from the file at the
                // final path.
                ProgressInfo = GetLength();
                NotifyPropertyChanged("ProgressInfo");

                // Raised last, so listeners see the finished state already published.
                ReadyNotification();
               
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }





        }
        /// <summary>
        /// A null check guards the case of no subscribers; virtual so a subclass can change how
        /// readiness is signalled.
        /// </summary>
        protected virtual void ReadyNotification()
        {
            if (ReadyEvent != null)
                ReadyEvent();
        }

        protected virtual void DownloadNotification()
        {
            if (DownloadEvent != null)
                DownloadEvent();
        }
        /// <summary>
        /// Picks an NAudio reader from Extention; any other extension yields "00:00:00" without
        /// opening the file. The fraction is cut at the last '.', e.g. "00:03:25.1234567" becomes
        /// "00:03:25". If that '.' sits before index 6 it is a day separator, not a fraction:
        /// "1.02:03:04" has it at index 1, so the whole string is kept, as it is when there is no
        /// '.' at all (index -1).
        /// </summary>
        public String GetLength()
        {
            WaveStream reader;
            switch (Extention)
            {
                case ".mp3":
                    reader = new Mp3FileReader(ActualPath);
                    break;
                case ".ogg":
                    reader = new VorbisWaveReader(ActualPath);
                    break;
                case ".m4a":
                    reader = new MediaFoundationReader(ActualPath);
                    break;
                default:
                    return "00:00:00";
            }
            
            TimeSpan ts = reader.TotalTime;
            // Closes the file, so that it can be deleted or converted again.
            reader.Dispose();
            String text = ts.ToString();
            int found = text.LastIndexOf('.');
            if (found < 6)
            {
                found = text.Length;
            }
            return text.Substring(0, found);
        }

        public void PrepareDownload()
        {
            // Needs DirectUrl from SetDirectUrl; each call replaces the downloader and its
            // handlers.
            downloader = new HttpDownloadClient(DirectUrl);


            // A custom proxy is built from server and port, e.g. "host:8080"; otherwise the system
            // default proxy is used. Credentials, when enabled, are set on whichever proxy was
            // chosen.
            if (SettingsWindow.proxy)
            {
                if (!SettingsWindow.systemProxy)
                {
                    downloader.Proxy = new WebProxy(SettingsWindow.server+":"+SettingsWindow.port);
                }
                else
                {
                    downloader.Proxy = WebRequest.DefaultWebProxy;
                }
                if (SettingsWindow.authentication)
                {

                    downloader.Proxy.Credentials = new NetworkCredential(SettingsWindow.login, SettingsWindow.password);
                }
            }


            // Handlers are attached before CheckUrl so no event from the new downloader is missed.
            this.downloader.DownloadCompleted += new EventHandler<DownloadCompletedEventArgs>(DownloadCompletedHanlder);
            this.downloader.DownloadProgressChanged += new EventHandler<DownloadProgressChangedEventArgs>(DownloadProgressChangedHanlder);
            this.downloader.StatusChanged += new EventHandler(StatusChangedHanlder);
            try
            {

                string lastModified = string.Empty;
                // Fills IsRangeSupported, which gates the pause button because resuming needs
                // range requests. ActualPath is set only when this succeeds.
                this.downloader.CheckUrl(out lastModified);
                ActualPath = Path.Combine(SettingsWindow.directory, FileName + Extention);
                if (this.downloader.IsRangeSupported)
                {
                    ShowDownloadPause = Visibility.Visible;
                }
                else
                {
                    ShowDownloadPause = Visibility.Collapsed;
                }
                NotifyPropertyChanged("ShowDownloadPause");

            }
            catch
            {
                MessageBox.Show("There is an error while get the information of the file. Please make sure the url is accessible.");
            }

        }
        /// <summary>
        /// Must follow PrepareDownload, which sets downloader and ActualPath.
        /// </summary>
        public void StartDownload()
        {
            try
            {
                if (!Directory.Exists(SettingsWindow.directory))
                {
                    Directory.CreateDirectory(SettingsWindow.directory);
                }
                int i = 0;
                // Picks the first free name, e.g. "Song.mp3" taken leads to "Song (1).mp3", then
                // "Song (2).mp3". A matching .tmp also counts as taken, so a download in progress
                // under that name is not reused.
                while (File.Exists(ActualPath.Trim()) || File.Exists(
                      Path.Combine(SettingsWindow.directory, Path.GetFileNameWithoutExtension(ActualPath.Trim()) + ".tmp")))
                {
                    i++;
                    ActualPath = Path.Combine(SettingsWindow.directory, FileName + " (" + i + ")" + Extention);
                }
                // An empty file reserves the final name, so a later track's loop sees it as taken
                // while this one still writes to its .tmp.
                File.Create(ActualPath).Close();
                if (i > 0)
                {
                    // Keeps FileName in step with the suffix chosen for ActualPath.
                    FileName = FileName + " (" + i + ")";
                }
                    String temp = Path.Combine(Path.GetDirectoryName(ActualPath.Trim()), Path.GetFileNameWithoutExtension(ActualPath.Trim()) + ".tmp");
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }

                // Data lands in the .tmp; PrepareDecoder later turns it into the file at
                // ActualPath.
                this.downloader.DownloadPath = temp;
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                this.downloader.BeginDownload();
                

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                
            }
            
        }
        
       

        /// <summary>
        /// Does nothing when PrepareDownload has not yet created a downloader.
        /// </summary>
        public void CancelDownload()
        {
            if (downloader != null)
            {
                downloader.Cancel();
            }
        }
        /// <summary>
        /// Toggles by the downloader's current status; any status other than Paused or Downloading
        /// is left alone. The button text flips between "Pause" and "Resume" to match.
        /// </summary>
        public void PauseResumeDownload()
        {
            if (this.downloader.Status == DownloadStatus.Paused)
            {
                this.downloader.BeginResume();
                DownloadPauseText = "Pause";
                NotifyPropertyChanged("DownloadPauseText");

            }
            else if (this.downloader.Status == DownloadStatus.Downloading)
            {
                this.downloader.Pause();
                DownloadPauseText = "Resume";
                NotifyPropertyChanged("DownloadPauseText");

            }
        }
       

        private void StatusChangedHanlder(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Throttled to one UI update per 500 ms, since each update raises two notifications.
        /// Completion is ReceivedSize*100/TotalSize, e.g. 5,000,000 of 20,000,000 bytes gives 25.
        /// </summary>
        private void DownloadProgressChangedHanlder(object sender, DownloadProgressChangedEventArgs e)
        {
                
            if(DateTime.Now>lastNotificationTime.AddMilliseconds(500))
            {
                Completion = e.ReceivedSize * 100 / e.TotalSize;
                // Speed units by thresholds: under 1024 shows B/s, under 1048576 shows KB/s, and
                // anything else, such as 2,500,000, shows MB/s.
                if (e.DownloadSpeed < 1024)
                {
                    ProgressInfo = e.DownloadSpeed.ToString() + " B/s";
                }
                else if(e.DownloadSpeed<1048576)
                {
                    ProgressInfo = (e.DownloadSpeed/1024).ToString() + " KB/s";
                }
                else
                {
                    ProgressInfo = (e.DownloadSpeed / 1048576).ToString() + " MB/s";
                }
                
                NotifyPropertyChanged("ProgressInfo");
                NotifyPropertyChanged("Completion");
                // Stamped only when an update was sent, so skipped events do not push the next
                // update further out.
                lastNotificationTime = DateTime.Now;
            }
        }

        private void DownloadCompletedHanlder(object sender, DownloadCompletedEventArgs e)
        {

            // On success the bar is set to 100 and the download controls are hidden before
            // conversion starts. On error only the message is shown and no conversion runs.
            if (e.Error == null)
            {
                Completion = 100;
                NotifyPropertyChanged("Completion");
                ShowDownloadPause = Visibility.Collapsed;
                NotifyPropertyChanged("ShowDownloadPause");
                ShowDownload = Visibility.Collapsed;
                NotifyPropertyChanged("ShowDownload");
                ProgressInfo = "";
                NotifyPropertyChanged("ProgressInfo");

                // DownloadEvent fires before conversion; PrepareDecoder returns at its first
                // await, so this handler does not wait for the conversion to finish.
                DownloadNotification();
                
                PrepareDecoder();

            }
            else
            {
                ProgressInfo = e.Error.Message;
                NotifyPropertyChanged("ProgressInfo");
            }


        }


        
    }
}
