/*
 * Exercises the Downloader against a local TestServer: a full download with its started, progress
 * and completed events, errors for a 404 and for a reply held back past the time-out, and the
 * non-blocking BeginDownload. Each test serves the same byte array, checks the file written under
 * the task's temporary folder, and deletes that folder afterwards. The server's Gate is what lets
 * a test delay the reply until a time-out or a state check has happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using AppUpdater;
using AppUpdater.HttpDownloader;
using Xunit;

namespace WordSearchGenerator.Tests
{
    public class DownloaderTests
    {
        /// <summary>
        /// 10,000 bytes built from a fixed formula, so the expected file content and the expected
        /// TotalSize of 10000 are known in advance.
        /// </summary>
        static readonly byte[] Image = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();

        static DownloadTask NewTask(string url)
        {
            // Only the URL differs between the tasks these tests build.
            return new DownloadTask(new DownloadItem("image.exe", "unused", url));
        }

        [Fact]
        public void Download_WritesTheServedFile_AndRaisesItsEvents()
        {
            using (TestServer server = new TestServer("/image.exe", Image))
            {
                DownloadTask task = NewTask(server.Url + "image.exe");
                Downloader downloader = new Downloader();
                List<string> events = new List<string>();
                List<DownloadTaskProgressEventArgs> progress = new List<DownloadTaskProgressEventArgs>();
                // Started and completed are recorded only for this task, while any error is
                // recorded with its exception text, so a failure shows up in the event list
                // assertion rather than being lost.
                downloader.DownloadStarted += (s, e) => { if (e.Task == task) events.Add("started"); };
                downloader.DownloadProgress += (s, e) => progress.Add(e);
                downloader.DownloadCompleted += (s, e) => { if (e.Task == task) events.Add("completed"); };
                downloader.DownloadError += (s, e) => events.Add("error " + e.Exception);

                // The assertions after this call read the result at once, so Download is expected
                // to block until the task ends or the 20-second limit passes.
                downloader.Download(task, TimeSpan.FromSeconds(20));

                string target = Path.Combine(task.LocalTempDownloadLocation, "image.exe");
                Assert.Equal(new[] { "started", "completed" }, events);
                Assert.Equal(DownloadTaskState.Completed, task.State);
                Assert.Equal(target, task.DownloadedImage);
                Assert.Equal(Image, File.ReadAllBytes(target));
                Assert.NotEmpty(progress);
                Assert.All(progress, e => Assert.Same(task, e.Task));
                // TotalSize should equal the Content-Length the test server sets from the body
                // length.
                Assert.All(progress, e => Assert.Equal(Image.Length, e.TotalSize));
                Assert.InRange(progress[0].Downloaded, 1, Image.Length);
                // Checks that the updater's MD5 helper agrees with the framework's MD5 of the
                // served bytes.
                Assert.Equal(MD5.Create().ComputeHash(Image), new SimpleAppUpdater().ComputeMd5Hash(target));
                Directory.Delete(task.LocalTempDownloadLocation, true);
            }
        }

        [Fact]
        public void Download_ReportsAMissingFileAndATimeOutAsErrors()
        {
            using (TestServer server = new TestServer("/image.exe", Image))
            {
                Downloader downloader = new Downloader();
                List<Exception> errors = new List<Exception>();
                downloader.DownloadError += (s, e) => errors.Add(e.Exception);
                // A completion is recorded as a null entry, so Assert.Single below fails if the
                // missing file also raised DownloadCompleted.
                downloader.DownloadCompleted += (s, e) => errors.Add(null);

                DownloadTask missing = NewTask(server.Url + "other.exe");
                downloader.Download(missing, TimeSpan.FromSeconds(20));

                // other.exe is not the served path, so the server answers 404 and the download
                // fails with a WebException.
                Assert.Equal(DownloadTaskState.DownloadError, missing.State);
                Assert.IsAssignableFrom<System.Net.WebException>(Assert.Single(errors));
                Assert.Same(errors[0], downloader.LastException);

                // With the gate reset the server accepts the connection but holds the reply, so
                // the one-second limit passes first. The gate stays reset until Dispose sets it
                // and lets the held request finish.
                server.Gate.Reset();
                downloader.Download(NewTask(server.Url + "image.exe"), TimeSpan.FromSeconds(1));

                // LastException follows the newest error, now the time-out rather than the 404.
                Assert.Equal(2, errors.Count);
                Assert.Contains("surpassed time out", errors[1].Message);
                Assert.Same(errors[1], downloader.LastException);
            }
        }

        [Fact]
        public void BeginDownload_ReturnsAtOnce_AndTheTaskCompletesLater()
        {
            using (TestServer server = new TestServer("/image.exe", Image))
            {
                DownloadTask task = NewTask(server.Url + "image.exe");
                // Holding the reply keeps the task from completing before the state check below.
                server.Gate.Reset();

                new Downloader().BeginDownload(task);

                Assert.NotEqual(DownloadTaskState.Completed, task.State);
                server.Gate.Set();
                // Polls for up to 200 × 50 ms, about ten seconds, for the background download to
                // finish.
                for (int i = 0; i < 200 && task.State != DownloadTaskState.Completed; i++)
                    Thread.Sleep(50);
                Assert.Equal(DownloadTaskState.Completed, task.State);
                Assert.Equal(Image, File.ReadAllBytes(task.DownloadedImage));
                Directory.Delete(task.LocalTempDownloadLocation, true);
            }
        }
    }
}
