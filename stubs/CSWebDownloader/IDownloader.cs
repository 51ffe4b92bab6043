// Stand-in for the CSWebDownloader library, which no registry serves: the download contract that
// YTTrack uses, with only the members it calls. HttpDownloadClient beside this file does the work.
using System;
using System.Net;

namespace CSWebDownloader
{
    public enum DownloadStatus
    {
        Initialized,
        Downloading,
        Paused,
        Canceled,
        Completed,
        Failed
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public long ReceivedSize { get; set; }
        public long TotalSize { get; set; }
        /// <summary>Bytes per second since the download or the last resume started.</summary>
        public int DownloadSpeed { get; set; }
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        /// <summary>Null when the whole file was written, else what stopped it.</summary>
        public Exception Error { get; set; }
    }

    public interface IDownloader
    {
        IWebProxy Proxy { get; set; }
        string DownloadPath { get; set; }
        bool IsRangeSupported { get; }
        DownloadStatus Status { get; }

        event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        event EventHandler StatusChanged;

        void CheckUrl(out string lastModified);
        void BeginDownload();
        void Pause();
        void BeginResume();
        void Cancel();
    }
}
