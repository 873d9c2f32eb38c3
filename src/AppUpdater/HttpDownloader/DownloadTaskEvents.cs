/*
 * Defines the events a single DownloadTask raises and the data each carries. All argument classes
 * derive from TaskEventArgs, so every handler can reach the task itself. The progress variant adds
 * a total size and downloaded amount, and the error variant adds the exception. Started and
 * completed share plain TaskEventArgs. DownloadTaskState lists the states a task can take.
 */
using System;

namespace AppUpdater.HttpDownloader
{
    public delegate void DownloadTaskProgressEventHandler(object sender, DownloadTaskProgressEventArgs e);
    public delegate void DownloadTaskStartedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskCompletedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskErrorEventHandler(object sender, DownloadTaskErrorEventArgs e);

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(DownloadTask task)
        {
            // The task is stored as given; a null task is not rejected here.
            _Task = task;
        }

        private DownloadTask _Task;

        public DownloadTask Task
        {
            get { return _Task; }
        }
    }

    public class DownloadTaskProgressEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Size comes before the task here, while the error constructor takes the task first;
        /// downloaded is not checked against totalSize.
        /// </summary>
        public DownloadTaskProgressEventArgs(long totalSize, long downloaded, DownloadTask task)
            : base(task)
        {
            _TotalSize = totalSize;
            _Downloaded = downloaded;
        }

        private long _TotalSize;
        private long _Downloaded;

        public long TotalSize
        {
            get { return _TotalSize; }
        }

        public long Downloaded
        {
            get { return _Downloaded; }
        }
    }

    public class DownloadTaskErrorEventArgs : TaskEventArgs
    {
        public DownloadTaskErrorEventArgs(DownloadTask task, Exception exception)
            : base(task)
        {
            _Exception = exception;
        }

        private Exception _Exception;

        public Exception Exception
        {
            get { return _Exception; }
        }
    }

    public enum DownloadTaskState
    {
        /// <summary>
        /// None is the enum's default value, so a state field that is never set reads as None.
        /// </summary>
        None,
        InProgress,
        Completed,
        DownloadError,
        Cancelled
    }
}
