/*
 * Runs one download on a background thread and reports it through instance events. Download and
 * BeginDownload both raise DownloadStarted, wrap the task in a private AsyncDownloader built from
 * a ConfigData, and start it on a new background thread. The worker streams the response into a
 * file inside the task's temporary folder and sends throttled progress back through
 * OnDownloadProgress. It records its outcome in the task and in its locked IsComplete and
 * Exception flags. Download polls those flags until the worker ends or the time limit passes, then
 * raises DownloadCompleted or DownloadError; each error is also kept in LastException.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;

namespace AppUpdater.HttpDownloader
{
    public sealed class Downloader : IDownloader
    {
        /// <summary>
        /// Holds the thread of the latest Download or BeginDownload call; each call replaces it,
        /// and the timeout path in Download aborts it.
        /// </summary>
        private Thread _downloaderThread;
        private ConfigData _configuration;

        public Downloader()
        {
            // Defaults are a 2048-byte read buffer and at most one progress report per 750 ms.
            _configuration = new ConfigData();
        }

        /// <summary>
        /// Downloads a task, BLOCKING the caller until the download is complete.
        /// </summary>
        public void Download(DownloadTask task, TimeSpan maxWaitTime)
        {
            // Cleared first so that, after this call, LastException reflects only this download;
            // OnDownloadError sets it again.
            _Exception = null;
            try
            {
                OnDownloadStarted(new TaskEventArgs(task));

                // The progress callback is this instance's OnDownloadProgress, so DownloadProgress
                // handlers run on the worker thread, not on the caller's.
                AsyncDownloader asyncDownloader = new AsyncDownloader(task, _configuration, new OnDownloadProgressEventHandler(OnDownloadProgress));
                CreateDownloaderThread(asyncDownloader);
                _downloaderThread.Start();

                // wait for the file to download...
                DateTime endTimeLimit = System.DateTime.Now + maxWaitTime;
                // Polls every 250 ms, so a 2-minute limit means at most about 480 checks.
                // IsComplete is read under the worker's lock, so the flag set at the end of
                // AsyncDownloader.Download is seen here.
                while (endTimeLimit > DateTime.Now && !asyncDownloader.IsComplete)
                {
                    Thread.Sleep(250);
                }

                // if timed out...
                if (!asyncDownloader.IsComplete)
                {
                    // Abort raises ThreadAbortException in the worker, whose catch block marks the
                    // task DownloadError without storing that exception.
                    _downloaderThread.Abort();
                    // This throw is caught just below, so the caller gets no exception; the
                    // timeout reaches it through DownloadError and LastException.
                    throw new Exception("Download surpassed time out of " + maxWaitTime);
                }

                // Worker failures do not cross threads as exceptions; the worker stores them in
                // Exception and they become a DownloadError here.
                if (asyncDownloader.Exception != null)
                {
                    OnDownloadError(new DownloadTaskErrorEventArgs(task, asyncDownloader.Exception));
                }
                else
                {
                     OnDownloadCompleted(new TaskEventArgs(task));
                }
            }
            catch (Exception exc1)
            {
                // Catches failures in the start-up steps and the timeout alike; OnDownloadError
                // copies the exception into LastException.
                OnDownloadError(new DownloadTaskErrorEventArgs(task, exc1));
            }
        }

        // starts a Task that downloads.
        public void BeginDownload(DownloadTask task)
        {
            // download in a background thread
            try
            {
                OnDownloadStarted(new TaskEventArgs(task));
                AsyncDownloader asyncDownloader = new AsyncDownloader(task, _configuration, new OnDownloadProgressEventHandler(OnDownloadProgress));
                CreateDownloaderThread(asyncDownloader);
                // Returns as soon as the worker starts; the outcome is left in task.State and
                // task.DownloadedImage, and progress arrives through DownloadProgress.
                _downloaderThread.Start();
            }
            catch (Exception exc1)
            {
                OnDownloadError(new DownloadTaskErrorEventArgs(task, exc1));
            }
        }

        void CreateDownloaderThread(AsyncDownloader downloader)
        {
            // The thread runs AsyncDownloader.Download; as a background thread it does not keep
            // the process alive once the foreground threads end.
            _downloaderThread = new Thread(downloader.Download);
            _downloaderThread.Name = "Downloader";
            _downloaderThread.IsBackground = true;
        }


        #region EVENTS
        public delegate void DownloadTotalSizeCalculationStartedEventHandler(object sender, TaskEventArgs e);
        public delegate void DownloadTotalSizeCalculationCompletedEventHandler(object sender, TaskEventArgs e);

        internal delegate void OnDownloadTotalSizeCalculationStartedEventHandler(TaskEventArgs e);
        internal delegate void OnDownloadTotalSizeCalculationCompletedEventHandler(TaskEventArgs e);
        internal delegate void OnDownloadProgressEventHandler(DownloadTaskProgressEventArgs e);

        /// <summary>
        /// Static, so these handlers are shared by every Downloader instance, unlike the four
        /// instance events below.
        /// </summary>
        public static event DownloadTotalSizeCalculationStartedEventHandler DownloadTotalSizeCalculationStarted;
        public static event DownloadTotalSizeCalculationCompletedEventHandler DownloadTotalSizeCalculationCompleted;
        public event DownloadTaskStartedEventHandler DownloadStarted;
        public event DownloadTaskProgressEventHandler DownloadProgress;
        public event DownloadTaskCompletedEventHandler DownloadCompleted;
        public event DownloadTaskErrorEventHandler DownloadError;

        /// <summary>
        /// Returned, after a BLOCKING Download, when there is an error. 
        /// </summary>
        Exception _Exception;
        /// <summary>
        /// Holds the exception from the last OnDownloadError call, or null after a blocking
        /// Download that succeeded.
        /// </summary>
        public Exception LastException
        {
            get
            {
                return _Exception;
            }
        }


        private void OnDownloadTotalSizeCalculationStarted(TaskEventArgs e)
        {
            if (DownloadTotalSizeCalculationStarted != null)
            {
                DownloadTotalSizeCalculationStarted(this, e);
            }
        }

        private void OnDownloadTotalSizeCalculationCompleted(TaskEventArgs e)
        {
            if (DownloadTotalSizeCalculationCompleted != null)
            {
                DownloadTotalSizeCalculationCompleted(this, e);
            }
        }

        private void OnDownloadStarted(TaskEventArgs e)
        {
            if (DownloadStarted != null)
            {
                DownloadStarted(this, e);
            }
        }


        private readonly object LOCK = new object();
        
        private void OnDownloadProgress(DownloadTaskProgressEventArgs e)
        {
            // Keeps handlers from running at the same time when more than one worker of this
            // Downloader reports progress.
            lock (LOCK) 
            {   
                if (DownloadProgress != null)
                { 
                    DownloadProgress(this, e);
                }
            }
        }

        private void OnDownloadCompleted(TaskEventArgs e)
        {
            if (DownloadCompleted != null)
            {
                DownloadCompleted(this, e);
            }
        }

        private void OnDownloadError(DownloadTaskErrorEventArgs e)
        {
            // Recorded before the handlers run, so a handler that reads LastException already sees
            // this error.
            _Exception = e.Exception;

            if (DownloadError != null)
            {
                DownloadError(this, e);
            }
        }

        #endregion

        #region DOWNLOAD TASK
        /// <summary>
        /// Does the actual transfer on the worker thread and exposes its outcome to the waiting
        /// thread through IsComplete and Exception.
        /// </summary>
        private class AsyncDownloader
        {
            private DownloadTask _task;
            private ConfigData _configuration;
            private DateTime _lastProgressReport;
            private OnDownloadProgressEventHandler _progressDelegate;
            private byte[] _buffer;
            private bool _isComplete;
            private Exception _exception;

            /// <summary>
            /// Guards IsComplete and Exception, which the worker writes and the polling loop in
            /// Download reads.
            /// </summary>
            private readonly object LOCK = new object();

            internal bool IsComplete
            {
                get
                {
                    lock (LOCK) 
                    { 
                        return _isComplete;  
                    }
                }
                set
                {
                    lock (LOCK) 
                    { 
                        _isComplete = value; 
                    }
                }
            }

            internal Exception Exception
            {
                get 
                { 
                    lock (LOCK) 
                    { 
                        return _exception; 
                    } 
                }
                set 
                { 
                    lock (LOCK) 
                    { 
                        _exception = value; 
                    } 
                }
            }

            internal AsyncDownloader(DownloadTask task, ConfigData configuration, OnDownloadProgressEventHandler progressDelegate)
            {
                _task = task;
                _configuration = configuration;
                _progressDelegate = progressDelegate;
                // The buffer size is read once here, so a later change to ConfigData does not
                // affect an AsyncDownloader already built.
                _buffer = new byte[_configuration.DownloadBufferSize];
                // MinValue makes the first chunk always pass the throttle check, since the elapsed
                // time is huge.
                _lastProgressReport = DateTime.MinValue;
            }

            internal void Download()
            {
                long totalDownloadSize = 0;
                long bytesDownloaded = 0;
                WebResponse response = null;
                try
                {
                    string remoteFilePath = _task.DownloadItem.RemoteUrl;

                    WebRequest request = WebRequest.Create(remoteFilePath);
                    response = request.GetResponse();
                    // Taken from the response and passed as the total in every progress report.
                    totalDownloadSize += response.ContentLength;

                    // The file goes inside the task's temporary folder, e.g.
                    // TEMP\~12345.tmp\App.exe, not into the item's TargetFolder.
                    string targetFilePath = Path.Combine(_task.LocalTempDownloadLocation, _task.DownloadItem.FileName);

                    int bytesRead = 0;

                    // Read and write then...
                    if (!System.IO.Directory.Exists(Path.GetDirectoryName(targetFilePath)))
                    {
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                    }

                    using (Stream downloadStream = response.GetResponseStream())
                    {
                        using (Stream targetFile = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write))
                        {
                            // Read returns 0 only at the end of the stream; each chunk of up to
                            // the buffer size is written before progress is considered.
                            while ((bytesRead = downloadStream.Read(_buffer, 0, _buffer.Length)) != 0)
                            {
                                bytesDownloaded += bytesRead;
                                targetFile.Write(_buffer, 0, bytesRead);

                                TimeSpan span = DateTime.Now - _lastProgressReport;

                                // A frequency of 0 reports every chunk. Otherwise a report goes
                                // out only when more than that many milliseconds have passed since
                                // the last one. With 750 ms and a chunk every 100 ms, the first
                                // chunk reports, then the chunk 800 ms later.
                                if (_configuration.DownloadProgressMaximumFrequency == 0 ||
                                    span.TotalMilliseconds > _configuration.DownloadProgressMaximumFrequency)
                                {
                                    _lastProgressReport = DateTime.Now;
                                    _progressDelegate(new DownloadTaskProgressEventArgs(totalDownloadSize, bytesDownloaded, _task));
                                }
                            }
                        }
                    }
                    response.Close();
                    // Set only after both streams are closed, so a Completed task points at a
                    // fully written file.
                    _task.DownloadedImage = targetFilePath;
                    _task.State = DownloadTaskState.Completed;
                }
                catch (Exception exc1)
                {
                    // A time-out aborts this thread; that is a failure too, not a cancel.
                    _task.State = DownloadTaskState.DownloadError;
                    if (response != null) response.Close();
                    // A ThreadAbortException comes from the timeout in Download, which reports its
                    // own error, so it is not stored here.
                    if (!(exc1 is ThreadAbortException))
                    {
                        Exception = exc1;
                    }
                }
                // Set last, so the waiting thread sees State and DownloadedImage already updated.
                // A ThreadAbortException is raised again when its catch block ends, so an aborted
                // run never reaches this line.
                IsComplete = true;
            }
        }
        #endregion
    }
    /// <summary>
    /// Bounds the read buffer size in bytes (1024 to 10240, default 2048). It also bounds the
    /// minimum interval in milliseconds between progress reports (0 to 5000, default 750, where 0
    /// turns throttling off). Each setter throws ArgumentException for a value outside its range.
    /// </summary>
    public class ConfigData
    {
        private const int DOWNLOAD_BUFFER_SIZE_MIN = 1024;
        private const int DOWNLOAD_BUFFER_SIZE_DEFAULT = 2048;
        private const int DOWNLOAD_BUFFER_SIZE_MAX = 1024 * 10;

        private const int DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN = 0;
        private const int DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_DEFAULT = 750;
        private const int DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX = 1000 * 5;

        private int _downloadBufferSize = DOWNLOAD_BUFFER_SIZE_DEFAULT;
        public int DownloadBufferSize
        {
            get
            {
                return _downloadBufferSize;
            }
            set
            {
                if (value < DOWNLOAD_BUFFER_SIZE_MIN || value > DOWNLOAD_BUFFER_SIZE_MAX)
                {
                    throw new ArgumentException(string.Format("DownloadBufferSize must be between {0} and {1}", DOWNLOAD_BUFFER_SIZE_MIN, DOWNLOAD_BUFFER_SIZE_MAX));
                }
                _downloadBufferSize = value;
            }
        }

        private int _downloadProgressMaximumFrequency = DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_DEFAULT;
        public int DownloadProgressMaximumFrequency
        {
            get
            {
                return _downloadProgressMaximumFrequency;
            }
            set
            {
                if (value < DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN || value > DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX)
                {
                    throw new ArgumentException(string.Format("DownloadProgressMaximumFrequency must be between {0} and {1}", DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN, DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX));
                }
                _downloadProgressMaximumFrequency = value;
            }
        }

    }
}
