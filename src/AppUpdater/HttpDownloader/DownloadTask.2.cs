namespace AppUpdater.HttpDownloader
{
    public delegate void DownloadTaskProgressEventHandler(object sender, DownloadTaskProgressEventArgs e);
    public delegate void DownloadTaskStartedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskCompletedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskErrorEventHandler(object sender, DownloadTaskErrorEventArgs e);
    /// <summary>
    /// Lifecycle of a single download task; None is the state before it starts.
    /// </summary>
    public enum DownloadTaskState
    {
        None,
        InProgress,
        Completed,
        /// <summary>
        /// A failure state, kept separate from Cancelled, which marks a stop that was asked for.
        /// </summary>
        DownloadError,
        Cancelled
    }
}
