/*
 * Holds one file to fetch: its file name, a local target folder and a remote URL. It also joins
 * the folder and name into a local path.
 */
using System;
using System.IO;

namespace AppUpdater.HttpDownloader
{
    public class DownloadItem
    {
        public DownloadItem(string FileName, string LocalTargetFolder, string RemoteUri)
        {
            _LocalFileName = FileName;
            _LocalTargetFolder = LocalTargetFolder;
            _RemoteFileUri = RemoteUri;
        }

        private String _LocalFileName;
        private String _LocalTargetFolder;
        private String _RemoteFileUri;
        private Guid _DownloadItemId = Guid.Empty;

        public Guid ItemId
        {
            get
            {
                // Assigned on first read and then kept, so every later read returns the same Guid;
                // Guid.Empty means "not yet assigned".
                if (_DownloadItemId == Guid.Empty)
                {
                    _DownloadItemId = Guid.NewGuid();
                }
                return _DownloadItemId;
            }
        }

        public string TargetFolder
        {
            get {   return _LocalTargetFolder;  }
        }

        public string FileName
        {
            get {   return _LocalFileName;  }
        }

        public string LocalFullyQualifiedPath
        {
            // Joins folder and name, e.g. folder C:\App and name Tool.exe give C:\App\Tool.exe.
            get { return Path.Combine(TargetFolder, FileName);  }
        }

        public string RemoteUrl
        {
            get { return _RemoteFileUri; }
        }
    }
}
