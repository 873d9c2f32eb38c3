/*
 * Wraps one DownloadItem with its own Guid, a settable state, the path of the finished file and a
 * temporary folder path under TEMP that is chosen on first use. Downloader's worker sets State and
 * DownloadedImage when a run ends.
 */
using System;
using System.IO;

namespace AppUpdater.HttpDownloader
{
    public class DownloadTask
    {
        public DownloadTask(DownloadItem item)
        {
            _Id = System.Guid.NewGuid();
            _Item = item;
        }

        private Guid _Id;
        private DownloadTaskState state = DownloadTaskState.None;
        private DownloadItem _Item;
        private object syncRoot = new Object();
        private IDownloader downloader = null;
        private string _LocalTempDownloadLocation = null;

        public object SyncRoot
        {
            get {   return syncRoot;    }
        }

        public string LocalTempDownloadLocation
        {
            get
            {
                // Chosen once and then cached. The name runs from ~10000.tmp to ~19999.tmp under
                // TEMP and is redrawn while a directory of that name exists. The downloader treats
                // this path as a folder and writes the file inside it.
                if (_LocalTempDownloadLocation == null)
                {
                    string TempDir = Environment.GetEnvironmentVariable("TEMP");
                    Random random = new Random();
                    do
                    {
                        int RandomInt = random.Next(10000)+10000;
                        _LocalTempDownloadLocation = Path.Combine(TempDir, String.Format("~{0}.tmp", RandomInt));
                    } while (System.IO.Directory.Exists(_LocalTempDownloadLocation));
                }
                return _LocalTempDownloadLocation;
            }
        }

        public Guid TaskId
        {
            get { return _Id; }
        }

        public DownloadTaskState State
        {
            get { return this.state; }
            set {   this.state = value; }
        }

        public DownloadItem DownloadItem
        {
            get {   return _Item;  }
        }

        /// <summary>
        /// Set to the full path of the written file only after a download succeeds; null until
        /// then.
        /// </summary>
        string _DownloadedImage;
        public string DownloadedImage
        {
           get { return _DownloadedImage; }
           set { _DownloadedImage = value; }
        }

        internal IDownloader Downloader
        {
            get { return this.downloader; }
            set { this.downloader = value; }
        }
    }
}
