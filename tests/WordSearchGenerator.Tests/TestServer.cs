/*
 * Serves one fixed body over HTTP on a loopback port for the downloader and updater tests. A
 * background thread answers requests one at a time until Dispose closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WordSearchGenerator.Tests
{
    /// <summary>
    /// An HTTP server on a free loopback port: one body at one path, 404 elsewhere. While Gate
    /// is reset it holds its answers back.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Starts set, so replies go out at once until a test resets it.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        public TestServer(string path, byte[] body)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        // The request is already accepted here, so while Gate is reset the client
                        // stays connected with no reply.
                        Gate.Wait();
                        if (context.Request.Url.AbsolutePath == path)
                        {
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        // Closing the response ends this request and lets the loop accept the next
                        // one.
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener was closed
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped so the caller
            // can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Setting the gate first frees a thread blocked in Wait, before Close makes GetContext
            // throw and ends the loop.
            Gate.Set();
            _listener.Close();
        }
    }
}
