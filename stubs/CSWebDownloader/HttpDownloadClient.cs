// Stand-in for the CSWebDownloader library, which no registry serves: downloads one address over
// HTTP into DownloadPath on a background thread, and resumes a paused download with a Range request.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace CSWebDownloader
{
    public class HttpDownloadClient : IDownloader
    {
        private readonly string url;
        private long totalSize;
        private Thread worker;
        private volatile bool stopRequested;

        public HttpDownloadClient(string url)
        {
            this.url = url;
            Status = DownloadStatus.Initialized;
        }

        public IWebProxy Proxy { get; set; }
        public string DownloadPath { get; set; }
        public bool IsRangeSupported { get; private set; }
        public DownloadStatus Status { get; private set; }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        public event EventHandler StatusChanged;

        /// <summary>
        /// Asks the server for the size, Last-Modified and byte-range support; throws when the
        /// address can't be reached.
        /// </summary>
        public void CheckUrl(out string lastModified)
        {
            using (var response = (HttpWebResponse)CreateRequest("HEAD").GetResponse())
            {
                totalSize = response.ContentLength;
                IsRangeSupported = "bytes".Equals(response.Headers[HttpResponseHeader.AcceptRanges], StringComparison.OrdinalIgnoreCase);
                lastModified = response.Headers[HttpResponseHeader.LastModified] ?? string.Empty;
            }
        }

        public void BeginDownload()
        {
            Start(0);
        }

        /// <summary>Goes on from the end of what the paused download wrote.</summary>
        public void BeginResume()
        {
            worker?.Join();
            Start(new FileInfo(DownloadPath).Length);
        }

        /// <summary>Stops after the block being written; what was written stays.</summary>
        public void Pause()
        {
            stopRequested = true;
            SetStatus(DownloadStatus.Paused);
        }

        public void Cancel()
        {
            stopRequested = true;
            SetStatus(DownloadStatus.Canceled);
        }

        private void Start(long offset)
        {
            stopRequested = false;
            SetStatus(DownloadStatus.Downloading);
            worker = new Thread(() => Download(offset)) { IsBackground = true };
            worker.Start();
        }

        private HttpWebRequest CreateRequest(string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }
            return request;
        }

        private void Download(long offset)
        {
            Exception error = null;
            try
            {
                var request = CreateRequest("GET");
                if (offset > 0)
                {
                    request.AddRange(offset);
                }
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(DownloadPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    if (response.ContentLength > 0)
                    {
                        totalSize = offset + response.ContentLength;
                    }
                    var buffer = new byte[64 * 1024];
                    var started = DateTime.Now;
                    long received = offset;
                    int read;
                    while (!stopRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        double seconds = Math.Max((DateTime.Now - started).TotalSeconds, 0.001);
                        DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs
                        {
                            ReceivedSize = received,
                            TotalSize = totalSize,
                            DownloadSpeed = (int)((received - offset) / seconds)
                        });
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            // A pause or cancel ends the thread quietly; only a finished or failed download reports.
            if (stopRequested)
            {
                return;
            }
            SetStatus(error == null ? DownloadStatus.Completed : DownloadStatus.Failed);
            DownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs { Error = error });
        }

        private void SetStatus(DownloadStatus status)
        {
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
