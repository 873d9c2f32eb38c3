/*
 * Declares handler delegates for download progress, start, completion, detected pending downloads
 * and errors, each with its own argument class.
 */
namespace AppUpdater.HttpDownloader
{
    public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);
    public delegate void DownloadStartedEventHandler(object sender, DownloadStartedEventArgs e);
    public delegate void DownloadCompletedEventHandler(object sender, DownloadItemEventArgs e);
    public delegate void PendingDownloadsDetectedEventHandler(object sender, PendingDownloadsDetectedEventArgs e);
    public delegate void DownloadErrorEventHandler(object sender, DownloadItemErrorEventArgs e);

    /// <summary>
    /// These argument classes are empty subclasses of EventArgs, so handlers get nothing beyond the
    /// sender.
    /// </summary>
    public class DownloadProgressEventArgs : System.EventArgs { }
    public class DownloadStartedEventArgs : System.EventArgs { }
    public class DownloadItemEventArgs : System.EventArgs { }
    public class PendingDownloadsDetectedEventArgs : System.EventArgs { }
    public class DownloadItemErrorEventArgs : System.EventArgs { }
}
