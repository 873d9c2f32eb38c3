/*
 * Contract with two ways to run a DownloadTask: Download takes a maximum wait time, and
 * BeginDownload takes none.
 */
using System;

namespace AppUpdater.HttpDownloader
{
    public interface IDownloader
    {
        void Download(DownloadTask task, TimeSpan maxWaitTime);

        void BeginDownload(DownloadTask task);
    }
}
