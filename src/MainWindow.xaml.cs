/*
 * Keeps a list of YTTrack downloads and plays the finished ones. A link pasted from the clipboard
 * becomes a track; its direct URL and title are resolved, then its download starts. At most
 * SettingsWindow.intensity*2+1 tracks run at once; the others wait as Waiting until
 * onVideoDownloaded starts them. Finished tracks play through one NAudio chain held in fields
 * (reader, WaveChannel32, WaveOutEvent). Starting a Done track rebuilds that chain, and a 250 ms
 * DispatcherTimer reads it to drive the position slider and move on to the next track. Track
 * status is the state shared by the list, player and delete code: the first track in Play or Pause
 * counts as the current one. Settings are copied into SettingsWindow statics at construction,
 * finished tracks are saved on close, and Window_Loaded restores them.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Vorbis;

namespace MitaTec
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Tray icon built in Window_Loaded, with a context menu whose items call the same handlers
        /// as the window; Window_Closing hides and disposes it.
        /// </summary>
        private NotifyIcon ni;
        /// <summary>
        /// Created on the first playback and not stopped afterwards; each tick does nothing while
        /// mainOutputStream is null.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Number of tracks now resolving or downloading. Starting a track raises it and
        /// onVideoDownloaded(true) lowers it; new tracks wait while it is at or above
        /// intensity*2+1, so intensity 1 allows 3 at once.
        /// </summary>
        public int currentDownloadsCount;

        /// <summary>
        /// State to restore when the tray icon or its Show item brings the window back. It is not
        /// updated when minimizing hides the window into the tray, so it keeps the state from
        /// before minimizing.
        /// </summary>
        private WindowState last_state;
        /// <summary>
        /// Remaining number of links that may be pasted. It is loaded from settings, lowered per
        /// pasted link, raised again when a link fails, and saved on close.
        /// </summary>
        private int left;
        /// <summary>
        /// Set by SetActivate; while false, a paste with left at or below zero shows the TrialEnd
        /// dialog instead of adding a track.
        /// </summary>
        private bool isActivated;
        /// <summary>
        /// While true, Window_Loaded calls SetActivate directly and skips
        /// Licensing.CheckActivation.
        /// </summary>
        private bool isFullyFree = true;
        
        /// <summary>
        /// Output device created for each playback in onPlayClick(YTTrack) and initialized with
        /// volumeStream. It is stopped and disposed before it is replaced, before the playing track
        /// is deleted and on close.
        /// </summary>
        private IWavePlayer player;
        /// <summary>
        /// Decoder for the file now loaded; null means nothing is loaded, which the timer tick,
        /// seeking and volume code all test before using it.
        /// </summary>
        private WaveStream mainOutputStream;
        /// <summary>
        /// Wraps mainOutputStream so the volume slider can change the level; the player reads from
        /// this stream, not from the reader directly.
        /// </summary>
        private WaveChannel32 volumeStream;
        /// <summary>
        /// True while the user drags the position slider; the timer then leaves the slider alone
        /// and ValueChanged does not seek until the drag completes.
        /// </summary>
        private bool dragStarted;
        private bool timerUpdate;

        /// <summary>
        /// Passed to AboutWindow for display.
        /// </summary>
        private string Version = "1.0";

        /// <summary>
        /// GetSettings runs before the window loads, so left and the SettingsWindow statics are set
        /// by the time Window_Loaded and the paste handler read them.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Closing += onMainWindowClose;
            GetSettings();
            currentDownloadsCount = 0;
        }

        /// <summary>
        /// Marks the program activated, hides the Activate button and sets the title. Both callers
        /// pass their own title, so the default argument is not used by them.
        /// </summary>
        public void SetActivate(string title = "MitaTec - Youtube to Mp3 (Pro version)")
        {
            isActivated = true;
            btn_Activate.IsEnabled = false;
            btn_Activate.Visibility = Visibility.Collapsed;
            Title = title;
        }

        /// <summary>
        /// Saves the tracks whose status is Done, Pause or Play as three parallel collections:
        /// path, AudioInfo and ProgressInfo joined by '|', and title, all at the same index in list
        /// order. AddToList reads them back by index. If a track is playing or paused, the player
        /// chain is also stopped and released here.
        /// </summary>
        public void onMainWindowClose(object sender, EventArgs args)
        {
            // Stores the remaining link count; Window_Loaded caps it again on the next start.
            Properties.Settings.Default.Left = left;
            var files = new StringCollection();
            StringCollection props = new StringCollection();
            StringCollection titles = new StringCollection();
            for (int i = 0; i < videoList.Items.Count; i++)
            {
                // The loop assumes every list item is a YTTrack.
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Done
                    || track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play)
                {
                    files.Add(track.ActualPath);
                    props.Add(track.AudioInfo + "|" + track.ProgressInfo);
                    titles.Add(track.Title);

                    if (track.status == YTTrack.Status.Pause
                        || track.status == YTTrack.Status.Play)
                    {
                        // The stream fields are nulled even if closing throws, so later code sees
                        // nothing loaded.
                        player.Stop();
                        player.Dispose();
                        try
                        {
                            mainOutputStream.Close();
                            mainOutputStream.Dispose();
                            volumeStream.Close();
                            volumeStream.Dispose();
                        }
                        catch (Exception)
                        {
                            System.Console.WriteLine("Failed to close stream");
                        }
                        mainOutputStream = null;
                        volumeStream = null;
                    }
                }
            }

            // These replace the saved collections as a whole, so tracks still waiting or
            // downloading at close are not kept.
            Properties.Settings.Default.Files = files;
            Properties.Settings.Default.Props = props;
            Properties.Settings.Default.Titles = titles;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Copies each saved setting into the static fields of SettingsWindow, where the download,
        /// tray, sound and proxy code reads them. It also fills in defaults for an empty directory
        /// or server.
        /// </summary>
        private void GetSettings()
        {
            SettingsWindow.format = Properties.Settings.Default.Format;
            SettingsWindow.quality = Properties.Settings.Default.Quality;
            SettingsWindow.intensity = Properties.Settings.Default.Intensity;

            string directory = Properties.Settings.Default.Directory;
            // An empty setting means first run. The default folder is an MitaTec subfolder of My
            // Music, which is created if needed, and the path is saved at once.
            if (directory.Equals(""))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.Create);
                directory = Path.Combine(directory, "MitaTec");
                Properties.Settings.Default.Directory = directory;
                Properties.Settings.Default.Save();
            }
            SettingsWindow.directory = directory;

            SettingsWindow.tray = Properties.Settings.Default.Tray;
            SettingsWindow.subdirectory = Properties.Settings.Default.Subdirectory;
            SettingsWindow.numeration = Properties.Settings.Default.Numeration;
            SettingsWindow.duplicates = Properties.Settings.Default.Duplicates;
            SettingsWindow.m3u = Properties.Settings.Default.m3u;
            SettingsWindow.tags = Properties.Settings.Default.Tags;
            SettingsWindow.itunes = Properties.Settings.Default.iTunes;
            SettingsWindow.sound = Properties.Settings.Default.Sound;
            SettingsWindow.proxy = Properties.Settings.Default.Proxy;
            SettingsWindow.systemProxy = Properties.Settings.Default.SystemProxy;
            SettingsWindow.authentication = Properties.Settings.Default.Authentication;

            left = Properties.Settings.Default.Left;

            // With no saved server, the system default proxy is asked which proxy it would use for
            // youtube.com. GetProxy returns the same URI when no proxy applies, so server and port
            // stay empty; otherwise the proxy's Host and its Port as a string (port 8080 gives
            // "8080") are stored.
            string server = Properties.Settings.Default.Server;
            if (server.Equals(""))
            {
                Uri test = new Uri("http://www.youtube.com/");
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                Uri result = proxy.GetProxy(test);

                if (result.Equals(test))
                {
                    SettingsWindow.server = "";
                    SettingsWindow.port = "";
                }
                else
                {
                    SettingsWindow.server = result.Host;
                    SettingsWindow.port = result.Port.ToString();
                }

                // Saved at once. When no proxy was found the server is saved empty, so this lookup
                // runs again on every start until one is found.
                Properties.Settings.Default.Server = SettingsWindow.server;
                Properties.Settings.Default.Port = SettingsWindow.port;
                Properties.Settings.Default.Save();
            }
            else
            {
                SettingsWindow.server = server;
                SettingsWindow.port = Properties.Settings.Default.Port;
            }

            SettingsWindow.login = Properties.Settings.Default.Login;
            SettingsWindow.password = Properties.Settings.Default.Password;
        }

        /// <summary>
        /// When the tray setting is on, minimizing hides the window so only the tray icon remains.
        /// Returning to Normal or Maximized shows a hidden window again. Every other state change
        /// is recorded in last_state.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized && SettingsWindow.tray)
            {
                this.Hide();
            }
            else
            {
                last_state = WindowState;
            }
            if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized)
            {
                if (!this.IsVisible)
                {
                    this.Show();
                }
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Sets the activation state and title, builds the tray icon, restores the saved tracks,
        /// caps left, and enables the player if at least one finished track was restored.
        /// </summary>
        private void Window_Loaded(object sender, EventArgs args)
        {
            // isFullyFree starts out true and nothing here changes it, so the
            // Licensing.CheckActivation branch runs only if that field is set to false.
            if (isFullyFree)
            {
                SetActivate(@"MitaTec - Youtube to Mp3");
            }
            else
            {
                if (Licensing.CheckActivation())
                {
                    SetActivate(@"MitaTec - Youtube to Mp3 (Pro version)");
                }
            }

            // The tray icon is shown from startup, whatever the tray setting is; the setting only
            // decides whether minimizing hides the window.
            ni = new NotifyIcon();
            ni.Icon = Properties.Resources._1443011675_box;
            ni.Visible = true;
            ni.DoubleClick +=
                delegate (object sender1, EventArgs args1)
                {
                    this.Show();
                    this.WindowState = last_state;
                    this.Activate();
                };
            ni.MouseDown += notifier_MouseDown;
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Show");
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Paste URL");
            menu.Items.Add("Preferences");
            menu.Items.Add("Visit site");
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit");
            ni.ContextMenuStrip = menu;
            // Handlers are bound by position: indexes 1 and 5 are the separators, so inserting an
            // item shifts the indexes these lines rely on.
            menu.Items[0].Click += onShowClick;
            menu.Items[2].Click += onPasteClick;
            menu.Items[3].Click += onSettingsClick;
            menu.Items[4].Click += onGoToSiteClick;
            menu.Items[6].Click += onExitClick;

            currentDownloadsCount = 0;

            var files = Properties.Settings.Default.Files;
            var props = Properties.Settings.Default.Props;
            var titles = Properties.Settings.Default.Titles;
            // All three collections must be present; any one missing means nothing is restored.
            if (files != null && props != null && titles != null)
            {
                AddToList(files, props, titles);
                // Caps left at 500 minus the largest restored collection count; for example, left
                // 520 with 30 saved files becomes min(520, 470) = 470.
                left = Math.Min(left, 500 - Math.Max(Math.Max(files.Count, props.Count), titles.Count));
            }
            else
            {
                left = Math.Min(left, 500);
            }

            // MediaPlayer_DoneCount stops counting at 2, which is enough for this test of at least
            // one playable track.
            var doneCount = MediaPlayer_DoneCount();
            if (doneCount >= 1)
            {
                EnablePlayer(true);
                l_placeHolder.Visibility = Visibility.Collapsed;
                playPause.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds YTTrack items from the saved parallel collections. If the three counts differ,
        /// nothing is added. Entries whose file no longer exists are skipped one by one, so the
        /// other entries still pair up by index.
        /// </summary>
        private void AddToList(StringCollection files, StringCollection props, StringCollection titles)
        {
            if (files.Count == props.Count && files.Count == titles.Count)
            {
                for (int i = 0; i < files.Count; i++)
                {
                    if (System.IO.File.Exists(files[i]))
                    {
                        var track = new YTTrack(files[i], props[i], titles[i]);
                        videoList.Items.Add(track);
                    }
                }
            }
        }
        
        private void notifier_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Hides the tray icon before disposing it and its image, so the icon leaves the
        /// notification area when the window closes.
        /// </summary>
        private void Window_Closing(object sender, EventArgs args)
        {
            ni.Visible = false;
            ni.Icon.Dispose();
            ni.Dispose();
        }

        /// <summary>
        /// Shows the window, since this can be called from the tray, then opens Preferences
        /// modally. onVideoDownloaded(false) then starts waiting tracks without lowering the
        /// counter, so a raised intensity takes effect right away.
        /// </summary>
        private void onSettingsClick(object sender, EventArgs args)
        {
            this.Show();
            SettingsWindow dialog = new SettingsWindow();
            dialog.Owner = this;
            dialog.ShowDialog();
            onVideoDownloaded(false);
        }

        /// <summary>
        /// Handles one pasted link: checks the remaining count, filters the clipboard text, adds a
        /// track, and either queues it or runs it through URL lookup, title lookup and download.
        /// Each failure before the download removes the track, returns one unit to left and calls
        /// onVideoDownloaded to free the slot and start the next waiting track.
        /// </summary>
        private async void onPasteClick(object sender, EventArgs args)
        {
            if (left <= 0 && !isActivated)
            {
                TrialEnd dialog = new TrialEnd();
                dialog.Owner = this;
                dialog.ShowDialog();
                return;
            }
            // Activated use pins left to -1; the decrement below then makes it -2, and the next
            // paste resets it to -1, so the limit never blocks.
            if (left <= 0 && isActivated)
            {
                left = -1;
            }

            // Clipboard.GetText gives an empty string when there is no text, which takes the
            // unknown-link path and returns.
            string link = System.Windows.Clipboard.GetText();
            string lowerLink = link.ToLower();
            // Checked first, so any link containing "playlist" is dropped, even a youtube.com one.
            if (lowerLink.Contains("playlist"))
            {
                System.Console.WriteLine("link with playlist");
                return;
            }
            if (lowerLink.Contains("youtube.com") || lowerLink.Contains("youtu.be"))
            {
                // Only the console message differs; links with and without "list" both go on.
                if (lowerLink.Contains("list"))
                {
                    System.Console.WriteLine("link contains list");
                }
                else
                {
                    System.Console.WriteLine("link with video only");
                }
            }
            else
            {
                System.Console.WriteLine("Unknown link");
                return;
            }

            // The track is added and counted against left before the concurrency check, so a
            // queued track uses a unit too.
            var track = new YTTrack(link, SettingsWindow.directory);
            left--;
            videoList.Items.Add(track);
            if (videoList.Items.Count > 0)
            {
                l_placeHolder.Visibility = Visibility.Collapsed;
            }
            // For example, intensity 2 gives a limit of 5; with 5 tracks active, a sixth is set to
            // Waiting and onVideoDownloaded starts it later.
            if (currentDownloadsCount >= SettingsWindow.intensity * 2 + 1)
            {
                track.status = YTTrack.Status.Waiting;
                return;
            }
            // The counter covers the lookup phase as well as the transfer, so slow lookups also
            // hold slots.
            track.StartRetrieving();
            track.status = YTTrack.Status.Download;
            currentDownloadsCount++;

            try
            {
                // A null or blank URL is turned into an exception, so one catch handles both a
                // failed call and an empty answer.
                string directUrl = await track.ydl.GetDirectUrl(track.cTokenSource.Token);
                if (directUrl == null || directUrl.Trim() == "")
                {
                    throw new Exception("Can't get url");
                }
                track.SetDirectUrl(directUrl);
            }
            catch (Exception exc)
            {
                // Removes the track and refunds left. If the list is now empty, the placeholder
                // returns and the controls are disabled. onVideoDownloaded lowers the counter for
                // this track's slot.
                track.SetError("Error: " + exc.Message);
                videoList.Items.Remove(track);
                left++;
                if (videoList.Items.Count < 1)
                {
                    l_placeHolder.Visibility = Visibility.Visible;
                    EnablePlayer(false);
                }
                System.Windows.MessageBox.Show("Can't find video source");
                onVideoDownloaded();
                return;
            }

            try
            {
                // Uses the same cancellation token as the URL lookup, so deleting the track
                // cancels whichever stage is running.
                string title = await track.ydl.GetTitle(track.cTokenSource.Token);
                if (title == null || title.Trim() == "")
                {
                    throw new Exception("Can't get title");
                }
                track.SetTitle(title);
            }
            catch (Exception exc)
            {
                track.SetError("Error: " + exc.Message);
                videoList.Items.Remove(track);
                left++;
                if (videoList.Items.Count < 1)
                {
                    l_placeHolder.Visibility = Visibility.Visible;
                    EnablePlayer(false);
                }
                System.Windows.MessageBox.Show("Can't get title");
                onVideoDownloaded();
                return;
            }

            // The events are attached before the download calls, so track_Ready and track_Download
            // are subscribed by the time the track raises them.
            track.ReadyEvent += track_Ready;
            track.DownloadEvent += track_Download;
            track.startDownload();
            try
            {
                track.PrepareDownload();
                track.StartDownload();
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show("Download error: " + exc.Message);
                left++;
                onVideoDownloaded();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs NewAudio on the window's thread and blocks the caller until it
        /// ends, so the track can raise this event from another thread.
        /// </summary>
        public void track_Ready()
        {
            Dispatcher.Invoke(() =>
            {
                NewAudio();
            });
        }

        /// <summary>
        /// Enables the player controls when a track becomes ready. With the sound setting on, it
        /// plays the Asterisk system sound only when every listed track is Done, Play or Pause; one
        /// track still Waiting or downloading keeps it silent.
        /// </summary>
        public void NewAudio()
        {
            EnablePlayer(true);
            
            if (SettingsWindow.sound)
            {
                bool isAllDown = true;
                for (int i = 0; i < videoList.Items.Count; i++)
                {
                    var track = videoList.Items[i] as YTTrack;
                    if (track.status != YTTrack.Status.Done
                        && track.status != YTTrack.Status.Play
                        && track.status != YTTrack.Status.Pause)
                    {
                        isAllDown = false;
                        break;
                    }
                }
                if (isAllDown)
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
            }
        }

        /// <summary>
        /// Marshals the track's download event to the window's thread and calls
        /// onVideoDownloaded(true) there, which frees that track's slot.
        /// </summary>
        public void track_Download()
        {
            Dispatcher.Invoke(() =>
            {
                onVideoDownloaded();
            });
        }

        /// <summary>
        /// When really is true, frees one slot. It then walks the list in order and starts Waiting
        /// tracks until the count reaches intensity*2+1. For example, with a limit of 3 and a count
        /// dropping from 3 to 2, the first Waiting track starts, the count returns to 3, and the
        /// loop exits at the next item.
        /// </summary>
        public void onVideoDownloaded(bool really = true)
        {
            if (really)
            {
                currentDownloadsCount--;
            }
            for (int i = 0; i < videoList.Items.Count; i++)
            {
                var track = videoList.Items[i] as YTTrack;
                if (currentDownloadsCount >= SettingsWindow.intensity * 2 + 1)
                {
                    return;
                }
                if (track.status == YTTrack.Status.Waiting)
                {
                    track.StartRetrieving();
                    track.status = YTTrack.Status.Download;
                    currentDownloadsCount++;
                    // downloadStaff is async void, so this call returns at its first await and the
                    // loop goes on to the next item.
                    downloadStaff(track);
                }
            }
        }

        /// <summary>
        /// Runs a queued track through the same stages as the second half of onPasteClick. The
        /// caller has already raised the counter, so the failure paths only call onVideoDownloaded
        /// to release the slot.
        /// </summary>
        public async void downloadStaff(YTTrack tr)
        {
            try
            {
                string directUrl = await tr.ydl.GetDirectUrl(tr.cTokenSource.Token);
                if (directUrl == null || directUrl.Trim() == "")
                {
                    throw new Exception("Can't get url");
                }
                tr.SetDirectUrl(directUrl);
            }
            catch (Exception exc)
            {
                tr.SetError("Error: " + exc.Message);
                videoList.Items.Remove(tr);
                left++;
                if (videoList.Items.Count < 1)
                {
                    l_placeHolder.Visibility = Visibility.Visible;
                    EnablePlayer(false);
                }
                System.Windows.MessageBox.Show("Can't find video source");
                onVideoDownloaded();
                return;
            }

            try
            {
                string title = await tr.ydl.GetTitle(tr.cTokenSource.Token);
                if (title == null || title.Trim() == "")
                {
                    throw new Exception("Can't get title");
                }
                tr.SetTitle(title);
            }
            catch (Exception exc)
            {
                tr.SetError("Error: " + exc.Message);
                videoList.Items.Remove(tr);
                left++;
                if (videoList.Items.Count < 1)
                {
                    l_placeHolder.Visibility = Visibility.Visible;
                    EnablePlayer(false);
                }
                System.Windows.MessageBox.Show("Can't get title");
                onVideoDownloaded();
                return;
            }

            tr.ReadyEvent += track_Ready;
            tr.DownloadEvent += track_Download;
            tr.startDownload();
            try
            {
                tr.PrepareDownload();
                tr.StartDownload();
            }
            catch (Exception exc)
            {
                left++;
                System.Windows.MessageBox.Show("Download error: " + exc.Message);
                onVideoDownloaded();
            }
        }

        /// <summary>
        /// Removes a list row. For a finished track it also deletes the file; for an unfinished one
        /// it cancels the lookup, conversion and download. If the row is the playing or paused
        /// track, the player chain is released first so the reader no longer holds the file, and
        /// playback moves to the next playable track.
        /// </summary>
        private void DeleteFileClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            var track = b.DataContext as YTTrack;
            if (track.status == YTTrack.Status.Done
                || track.status == YTTrack.Status.Play
                || track.status == YTTrack.Status.Pause)
            {
                var file = track.ActualPath;
                if (track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Pause)
                {
                    // The current and next indexes are taken before teardown, while this track
                    // still has Play or Pause status.
                    var n = MediaPlayer_GetCurrentAudio();
                    var isWasPaused = track.status == YTTrack.Status.Pause;
                    var m = MediaPlayer_GetNextAudio(n);

                    player.Stop();
                    player.Dispose();
                    try
                    {
                        mainOutputStream.Close();
                        mainOutputStream.Dispose();
                        volumeStream.Close();
                        volumeStream.Dispose();
                    }
                    catch (Exception)
                    {
                        System.Console.WriteLine("Failed to close stream");
                    }
                    mainOutputStream = null;
                    volumeStream = null;

                    // GetNextAudio wraps around, so when this is the only playable track m equals
                    // n and nothing restarts. Otherwise onPlayClick opens track m in the same
                    // paused or playing state, and MediaPlayer_StopAll inside it sets this track
                    // back to Done.
                    if (n != m)
                    {
                        onPlayClick(m, isWasPaused);
                    }

                }
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine("Failed to delete file");
                }
            }
            else
            {
                try
                {
                    track.cTokenSource.Cancel();
                    // The conversion token source may be null, so it is cancelled only when
                    // present.
                    track.convertTokenSource?.Cancel();
                    track.CancelDownload();
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine(exc.Message);
                }
            }
            
            // The row is removed on both paths, even when deleting the file or cancelling failed.
            videoList.Items.Remove(track);

            if (videoList.Items.Count < 1)
            {
                l_placeHolder.Visibility = Visibility.Visible;
                EnablePlayer(false);
            }
        }

        /// <summary>
        /// Same as DeleteFileClick, except that a finished track's file stays on disk and only the
        /// list row goes.
        /// </summary>
        private void DeleteLinkClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            var track = b.DataContext as YTTrack;
            if (track.status == YTTrack.Status.Done
                || track.status == YTTrack.Status.Play
                || track.status == YTTrack.Status.Pause)
            {
                if (track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Pause)
                {
                    var n = MediaPlayer_GetCurrentAudio();
                    var isWasPaused = track.status == YTTrack.Status.Pause;
                    var m = MediaPlayer_GetNextAudio(n);

                    player.Stop();
                    player.Dispose();
                    try
                    {
                        mainOutputStream.Close();
                        mainOutputStream.Dispose();
                        volumeStream.Close();
                        volumeStream.Dispose();
                    }
                    catch (Exception)
                    {
                        System.Console.WriteLine("Failed to close stream");
                    }
                    mainOutputStream = null;
                    volumeStream = null;

                    if (n != m)
                    {
                        onPlayClick(m, isWasPaused);
                    }

                }
            }
            else
            {
                try
                {
                    track.cTokenSource.Cancel();
                    track.convertTokenSource?.Cancel();
                    track.CancelDownload();
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine(exc.Message);
                }
            }
            
            videoList.Items.Remove(track);

            if (videoList.Items.Count < 1)
            {
                l_placeHolder.Visibility = Visibility.Visible;
                EnablePlayer(false);
            }
        }

        /// <summary>
        /// Opens Explorer with /select so the file is highlighted in its folder; the path is quoted
        /// for names with spaces. A missing file does nothing.
        /// </summary>
        private void onOpenInFolderClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            var track = b.DataContext as YTTrack;
            var file = track.ActualPath;
            if (!System.IO.File.Exists(file))
            {
                return;
            }
            var args = "/select, \"" + file + "\"";
            System.Diagnostics.Process.Start("explorer.exe", args);
        }

        /// <summary>
        /// Passes the pause or resume request to the YTTrack bound to the row's button.
        /// </summary>
        private void onPauseClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            var track = b.DataContext as YTTrack;
            track.PauseResumeDownload();
        }

        /// <summary>
        /// Opens the help button's context menu at the point GetPopupPlacement computes, not at the
        /// mouse.
        /// </summary>
        private void onHelpClick(object sender, EventArgs args)
        {
            help.ContextMenu.Placement = PlacementMode.Custom;
            help.ContextMenu.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(GetPopupPlacement);
            help.ContextMenu.IsOpen = true;
        }

        private void onExitClick(object sender, EventArgs args) => System.Windows.Application.Current.Shutdown();

        /// <summary>
        /// Brings the window back from the tray and restores last_state.
        /// </summary>
        private void onShowClick(object sender, EventArgs args)
        {
            Show();
            this.WindowState = last_state;
            Activate();
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address in the default browser.
        /// </summary>
        private void onGoToSiteClick(object sender, EventArgs args)
        {
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = "http://downloads-home.example/"
                }
            };
            process.Start();
        }

        /// <summary>
        /// Shows the window first, since the request can come while it is hidden, then opens About
        /// modally with the version string.
        /// </summary>
        private void onAboutClick(object sender, EventArgs args)
        {
            this.Show();
            AboutWindow dialog = new AboutWindow(this.Version);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Asks the wrapper over the "Resources/" folder to update and shows whatever text
        /// TryUpdate returns, or the exception message.
        /// </summary>
        private async void onYoutubeUpdate1(object sender, EventArgs args)
        {
            try
            {
                var wrapper = new YoutubeDlWrapper("Resources/", "", "");
                var tokenSource = new CancellationTokenSource();
                string result = await wrapper.TryUpdate(tokenSource.Token);
                System.Windows.MessageBox.Show(result);
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Reads the module version, runs the update, and waits while
        /// "Resources/youtube-dl.exe.new" exists. It then reads the version again and reports
        /// whether it changed. The title shows a suffix during the update and is restored on
        /// success and on error.
        /// </summary>
        private async void onYoutubeUpdate(object sender, EventArgs args)
        {
            string oldTitle = Title;
            try
            {
                var wrapper = new YoutubeDlWrapper("Resources/", "", "");
                var tokenSource = new CancellationTokenSource();
                string oldVersion = await wrapper.GetVersion(tokenSource.Token);
                Title = oldTitle + " (Updating Youtube Module...)";
                await wrapper.TryUpdate(tokenSource.Token);
                while (System.IO.File.Exists("Resources/youtube-dl.exe.new"))
                {
                    // Each 250 ms wait runs Pause on a worker thread, so the window thread stays
                    // responsive while polling.
                    await Task.Factory.StartNew<string>(() => Pause(250));
                }
                string newVersion = await wrapper.GetVersion(tokenSource.Token);
                if (!newVersion.Equals(oldVersion))
                {
                    System.Windows.MessageBox.Show("YouTube Module updated to version " + newVersion);
                }
                else
                {
                    System.Windows.MessageBox.Show("New version of Youtube Module is not available. Current version: " + newVersion);
                }
                Title = oldTitle;
            }
            catch (Exception exc)
            {
                Title = oldTitle;
                System.Windows.MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Blocks the calling thread; the returned string only lets it fit
        /// Task.Factory.StartNew&lt;string&gt;.
        /// </summary>
        public string Pause(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
            return "result";
        }

        private void onActivateClick(object sender, EventArgs args)
        {
            this.Show();
            ActivationWindow dialog = new ActivationWindow();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Ignores the popup and target sizes and returns one placement at the help button's
        /// bottom-left corner, in screen coordinates from PointToScreen.
        /// </summary>
        private CustomPopupPlacement[] GetPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var transform = help.PointToScreen(new Point(0, 0));
            transform.Y = transform.Y + help.ActualHeight;
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(transform, PopupPrimaryAxis.Horizontal)   
            };
        }

        /// <summary>
        /// Row play button handler; passing sender as object picks the (object, bool) overload,
        /// which reads the track from the button.
        /// </summary>
        private void onPlayClick(object sender, EventArgs args)
        {
            onPlayClick(sender, false);
        }

        /// <summary>
        /// Indexes outside the list, such as -1 from the search helpers, are ignored.
        /// </summary>
        private void onPlayClick(int index, bool pause = false)
        {
            if (index >= 0 && index < videoList.Items.Count)
            {
                var track = videoList.Items[index] as YTTrack;
                onPlayClick(track, pause);
            }
        }

        /// <summary>
        /// Selects the track's row and acts on its status. Play and Pause toggle the loaded chain
        /// without reloading. Done opens the file as a new chain, in the paused state when pause is
        /// true. A track still Waiting or downloading is ignored.
        /// </summary>
        private void onPlayClick(YTTrack track, bool pause = false)
        {
            var index = videoList.Items.IndexOf(track);
            videoList.SelectedIndex = index;
            if (track.status == YTTrack.Status.Play)
            {
                track.ShowPlayButton();
                track.status = YTTrack.Status.Pause;
                player.Pause();
                playIcon.Visibility = Visibility.Visible;
                pauseIcon.Visibility = Visibility.Hidden;
            }
            else if (track.status == YTTrack.Status.Pause)
            {
                track.ShowPauseButton();
                track.status = YTTrack.Status.Play;
                player.Play();
                playIcon.Visibility = Visibility.Hidden;
                pauseIcon.Visibility = Visibility.Visible;
            }
            else if (track.status == YTTrack.Status.Done)
            {
                // Sets any other Play or Pause track back to Done, so the newly opened track
                // becomes the only current one.
                MediaPlayer_StopAll();
                // After a delete the stream fields are already null, so this second teardown is
                // skipped.
                if (player != null && mainOutputStream != null)
                {
                    player.Stop();
                    player.Dispose();
                    try
                    {
                        mainOutputStream.Close();
                        mainOutputStream.Dispose();
                        volumeStream.Close();
                        volumeStream.Dispose();
                    }
                    catch (Exception exc)
                    {
                        System.Console.WriteLine("Failed to close stream");
                    }
                    mainOutputStream = null;
                    volumeStream = null;
                }

                var file = track.ActualPath;
                try
                {
                    // The reader is chosen by extension. Any other extension returns here with the
                    // old chain already released and the track still Done, so nothing plays.
                    switch (track.Extention)
                    {
                        case ".ogg":
                            mainOutputStream = new VorbisWaveReader(file);
                            break;
                        case ".m4a":
                            mainOutputStream = new MediaFoundationReader(file);
                            break;
                        case ".mp3":
                            mainOutputStream = new Mp3FileReader(file);
                            break;
                        default:
                            return;
                    }
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine("Failed to open file");
                    return;
                }
                
                volumeStream = new WaveChannel32(mainOutputStream);
                // The new chain takes the volume slider's current value, so a volume set while
                // nothing played applies here.
                volumeStream.Volume = (float)volumePB.Value;
                
                this.uiPB.Maximum = mainOutputStream.TotalTime.TotalSeconds;
                this.uiPB.SmallChange = 1;
                // The slider works in seconds. LargeChange is the smaller of 10 and a twentieth of
                // the length: 300 s gives min(10, 15) = 10, and 100 s gives 5.
                this.uiPB.LargeChange = Math.Min(10, mainOutputStream.TotalTime.TotalSeconds / 20);

                player = new WaveOutEvent();
                player.Init(volumeStream);

                track.ShowPauseButton();
                track.status = YTTrack.Status.Play;
                // With pause set, the chain is loaded but not started. Next, Previous and delete
                // use this to keep a paused state when moving to another track.
                if (!pause)
                {
                    track.ShowPauseButton();
                    track.status = YTTrack.Status.Play;
                    player.Play();
                    playIcon.Visibility = Visibility.Hidden;
                    pauseIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    track.ShowPlayButton();
                    track.status = YTTrack.Status.Pause;
                }
                this.uiPB.IsEnabled = true;

                // The timer is created only on the first playback and keeps ticking; later tracks
                // reuse it.
                if (timer == null)
                {
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(250);
                    timer.Tick += new EventHandler(this.AudioPlayer_CurrentStateChanged);
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Reads the track from the DataContext of the clicked row button.
        /// </summary>
        private void onPlayClick(object sender, bool pause = false)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            var track = b.DataContext as YTTrack;
            onPlayClick(track, pause);
        }

        #region Slider player interaction
        /// <summary>
        /// Timer tick: moves the slider to the current position, fills the elapsed and remaining
        /// time labels, and advances near the end. It does nothing while the user drags.
        /// </summary>
        private void AudioPlayer_CurrentStateChanged(object sender, EventArgs e)
        {
            if (this.mainOutputStream != null)
            {
                if (!dragStarted)
                {
                    // Marks the ValueChanged this assignment raises as coming from this timer
                    // rather than the user, so Slider_ValueChanged does not seek back to the
                    // position it just read. An unchanged value raises none, so the flag is
                    // cleared here.
                    timerUpdate = true;
                    uiPB.Value = mainOutputStream.CurrentTime.TotalSeconds;
                    timerUpdate = false;
                    // TimeSpan.ToString gives hh:mm:ss plus .fffffff when there is a fraction, so
                    // the text is cut at the last '.'; "00:01:23.4560000" has '.' at 8 and becomes
                    // "00:01:23". A '.' before index 6 (none, or the day separator) keeps the
                    // whole string.
                    var s = mainOutputStream.CurrentTime.ToString();
                    int x = s.LastIndexOf('.');
                    if (x < 6)
                    {
                        x = s.Length;
                    }
                    s = s.Substring(0, x);
                    l_CurrentPosition.Text = s;

                    // Current minus total is negative, so the remaining time shows with a leading
                    // '-', as in "-00:02:10".
                    s = (mainOutputStream.CurrentTime.Add(mainOutputStream.TotalTime.Negate())).ToString();
                    x = s.LastIndexOf('.');
                    if (x < 6)
                    {
                        x = s.Length;
                    }
                    s = s.Substring(0, x);
                    l_TimeLeft.Text = s;

                    // Within one second of the end, it moves to the next playable track and
                    // rewinds the newly loaded stream. With one playable track, GetNextAudio
                    // returns that same track, so onPlayClick pauses it and it is rewound to the
                    // start.
                    if (mainOutputStream.CurrentTime.TotalSeconds >= mainOutputStream.TotalTime.TotalSeconds - 1)
                    {
                        onNextClick(sender, e);
                        ChangeAudioPosition(0);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the current track. If none is playing or paused, GetNextAudio(-1) picks the
        /// first playable track from the top.
        /// </summary>
        private void onPlayPauseClick(object sender, EventArgs args)
        {
            int n = MediaPlayer_GetCurrentAudio();
            if (n < 0 || n >= videoList.Items.Count)
            {
                n = MediaPlayer_GetNextAudio(n);
            }
            if (n >= 0 && n < videoList.Items.Count)
            {
                onPlayClick(n);
            }
        }

        /// <summary>
        /// Moves to the next playable track with wraparound, keeping the paused state of the track
        /// being left.
        /// </summary>
        private void onNextClick(object sender, EventArgs args)
        {
            int n = MediaPlayer_GetCurrentAudio();
            var isWasPaused = false;
            if (n >= 0 && n < videoList.Items.Count)
            {
                isWasPaused = (videoList.Items[n] as YTTrack).status == YTTrack.Status.Pause;
            }
            n = MediaPlayer_GetNextAudio(n);
            if (n >= 0 && n < videoList.Items.Count)
            {
                onPlayClick(n, isWasPaused);
            }
        }

        /// <summary>
        /// Mirrors onNextClick, using the previous playable track with wraparound to the end.
        /// </summary>
        private void onPreviousClick(object sender, EventArgs args)
        {
            int n = MediaPlayer_GetCurrentAudio();
            var isWasPaused = false;
            if (n >= 0 && n < videoList.Items.Count)
            {
                isWasPaused = (videoList.Items[n] as YTTrack).status == YTTrack.Status.Pause;
            }
            n = MediaPlayer_GetPrevAudio(n);
            if (n >= 0 && n < videoList.Items.Count)
            {
                onPlayClick(n, isWasPaused);
            }
        }

        /// <summary>
        /// Changes only statuses and buttons; the caller must stop and release the player chain
        /// itself.
        /// </summary>
        private void MediaPlayer_StopAll()
        {
            foreach (YTTrack track in videoList.Items)
            {
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play)
                {
                    track.status = YTTrack.Status.Done;
                    track.ShowPlayButton();
                }
            }
        }

        /// <summary>
        /// Returns the index of the first Play or Pause track, or -1 if there is none.
        /// </summary>
        private int MediaPlayer_GetCurrentAudio()
        {
            int i = 0;
            for (; i < videoList.Items.Count; i++)
            {
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play)
                {
                    break;
                }
            }
            if (i == videoList.Items.Count) return -1;
            return i;
        }

        /// <summary>
        /// Searches after curAudio for a Done, Play or Pause track, then wraps to search from index
        /// 0, which can return curAudio itself; -1 means none. For [Done, Download, Play] with
        /// curAudio 2, the first pass finds nothing and the second returns 0.
        /// </summary>
        private int MediaPlayer_GetNextAudio(int curAudio)
        {
            int i = curAudio + 1;
            for (; i < videoList.Items.Count; i++)
            {
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Done)
                {
                    break;
                }
            }
            if (i < videoList.Items.Count)
            {
                return i;
            }
            i = 0;
            for (; i < videoList.Items.Count; i++)
            {
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Done)
                {
                    break;
                }
            }
            if (i < videoList.Items.Count)
            {
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Searches backwards from curAudio-1, then wraps to the last item; the second loop ends at
        /// -1 when nothing is playable. curAudio -1 skips the first pass and starts from the end.
        /// </summary>
        private int MediaPlayer_GetPrevAudio(int curAudio)
        {
            int i = curAudio - 1;
            for (; i >= 0; i--)
            {
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Done)
                {
                    break;
                }
            }
            if (i >= 0)
            {
                return i;
            }
            i = videoList.Items.Count - 1;
            for (; i >= 0; i--)
            {
                var track = videoList.Items[i] as YTTrack;
                if (track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Done)
                {
                    break;
                }
            }
            return i;
        }

        /// <summary>
        /// Counts playable tracks but stops once it passes 1, so it returns 0, 1 or 2.
        /// </summary>
        private int MediaPlayer_DoneCount()
        {
            int val = 0;
            foreach (YTTrack track in videoList.Items)
            {
                if (track.status == YTTrack.Status.Play
                    || track.status == YTTrack.Status.Pause
                    || track.status == YTTrack.Status.Done)
                {
                    val++;
                    if (val > 1)
                    {
                        return val;
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Depth-first search: each child is tested, then searched into before its next sibling.
        /// Returns the first descendant of the type, or null.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Thumb drag end: seeks to the slider value, then clears the drag flag so timer updates
        /// resume.
        /// </summary>
        private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ChangeAudioPosition(((Slider)sender).Value);
            this.dragStarted = false;
        }

        /// <summary>
        /// The mouse-event version of the drag end does the same seek and flag reset.
        /// </summary>
        private void Slider_DragCompleted(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ChangeAudioPosition(((Slider)sender).Value);
            this.dragStarted = false;
        }

        /// <summary>
        /// From here until the drag ends, ValueChanged does not seek and the timer leaves the
        /// slider alone.
        /// </summary>
        private void Slider_DragStarted(object sender, DragStartedEventArgs e)
        {
            this.dragStarted = true;
        }

        private void Slider_DragStarted(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.dragStarted = true;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A seek happens only for direct clicks on the track bar. During a drag the seek waits
            // for DragCompleted, and timer updates are ignored.
            if (!dragStarted && !timerUpdate)
            {
                ChangeAudioPosition(e.NewValue);
            }
            timerUpdate = false;
        }
        
        /// <summary>
        /// Turns a slider value in seconds into a byte position on the reader in proportion to its
        /// length. Maximum is the total seconds, so a 50 s seek in a 200 s file of 35,280,000 bytes
        /// gives round(50 * 35,280,000 / 200) = 8,820,000.
        /// </summary>
        private void ChangeAudioPosition(double newPosition)
        {
            System.Console.WriteLine("Value changed");
            if (this.mainOutputStream != null)
            {
                this.mainOutputStream.Position = (long)Math.Round(newPosition * this.mainOutputStream.Length / this.uiPB.Maximum);
            }
        }

        /// <summary>
        /// Enables or disables the play, next and previous buttons together; disabled controls are
        /// dimmed to half opacity.
        /// </summary>
        public void EnablePlayer(bool en)
        {
            if (en)
            {
                playerButtons.Opacity = 1;
            }
            else
            {
                playerButtons.Opacity = 0.5;
            }

            playPause.IsEnabled = en;
            playNext.IsEnabled = en;
            playPrevious.IsEnabled = en;
        }
        #endregion

        #region Volume interaction
        private void Volume_DragCompleted(object sender, DragCompletedEventArgs e)
        {

        }

        private void Volume_DragCompleted(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        private void Volume_DragStarted(object sender, DragStartedEventArgs e)
        {

        }

        private void Volume_DragStarted(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        /// <summary>
        /// Every slider change goes straight to the volume stream; with nothing loaded, onPlayClick
        /// applies the value later.
        /// </summary>
        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ChangeAudioVolume(e.NewValue);
        }

        /// <summary>
        /// Applies the volume only while both the stream and the player exist. The value is cast to
        /// float, and a failed assignment is written to the console.
        /// </summary>
        private void ChangeAudioVolume(double newVolume)
        {
            System.Console.WriteLine("Volume changed");
            if (this.mainOutputStream != null && this.player != null)
            {
                try
                {
                    this.volumeStream.Volume = (float)newVolume;
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine("Volume: " + exc.Message);
                }
            }
        }
        #endregion

    }
}
