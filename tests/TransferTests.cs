/*
 * Tests Downloader and FileAsyncCopy on real files in a fresh temporary folder that the
 * constructor creates and Dispose deletes with all its content. xUnit builds a new instance for
 * every test, so each test gets its own folder. The download tests fetch from a local HttpListener
 * started by Serve and judge the outcome by the ProgressChanged and Completed events.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LANRERO.ControllerInitialization.Model.Classes;
using Xunit;

namespace ControllerInitialization.Tests
{
    public class TransferTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly byte[] content = Enumerable.Range(0, 300 * 1024).Select(i => (byte)(i * 7)).ToArray();

        public TransferTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Serves the content at /image.zip on 127.0.0.1 and answers 404 to any other path.
        /// </summary>
        private HttpListener Serve(out string prefix)
        {
            // Port 0 lets the system pick a free port; the probe is stopped at once so that
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    if (context.Request.Url.AbsolutePath == "/image.zip")
                    {
                        // Setting the length first sends a Content-Length header, which gives the
                        // downloader the 307200-byte total checked in every progress report.
                        context.Response.ContentLength64 = content.Length;
                        await context.Response.OutputStream.WriteAsync(content);
                    }
                    else
                        context.Response.StatusCode = 404;
                    // Close sends the response, including a 404 without a body.
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void DownloadFile_WritesTheServedFileAndReportsProgressUpToTheTotal()
        {
            string fileName = Path.Combine(folder, "image.zip");
            long received = 0;
            AsyncCompletedEventArgs completed = null;
            var downloader = new Downloader();
            // received keeps the latest BytesReceived, which must reach 307200 by the end.
            downloader.ProgressChanged += (sender, e) => { Assert.Equal(content.Length, e.TotalBytesToReceive); received = e.BytesReceived; };
            downloader.Completed += (sender, e) => completed = e;

            // completed is read right after this, so DownloadFile must not return before Completed
            // fires.
            using (Serve(out string prefix))
                downloader.DownloadFile(prefix + "image.zip", fileName);

            Assert.Null(completed.Error);
            Assert.Equal(content.Length, received);
            Assert.Equal(content, File.ReadAllBytes(fileName));
        }

        [Fact]
        public void DownloadFile_ReportsAMissingFileInCompletedWithoutThrowing()
        {
            AsyncCompletedEventArgs completed = null;
            var downloader = new Downloader();
            downloader.Completed += (sender, e) => completed = e;

            using (Serve(out string prefix))
                downloader.DownloadFile(prefix + "missing.zip", Path.Combine(folder, "missing.zip"));

            Assert.NotNull(completed.Error);
        }

        [Fact]
        public async Task FileAsyncCopy_CopiesIntoAFolderThatDoesNotExistYet()
        {
            string source = Path.Combine(folder, "update.zip");
            // Neither Assemble nor Update exists yet, so FileAsyncCopy has to create both folders.
            string target = Path.Combine(folder, "Assemble", "Update", "update.zip");
            File.WriteAllBytes(source, content);
            var finished = new TaskCompletionSource<RunWorkerCompletedEventArgs>();
            var copy = new FileAsyncCopy(source, target);
            // Completed may fire on another thread; the TaskCompletionSource lets the test await
            // it.
            copy.Completed += (sender, e) => finished.SetResult(e);

            copy.StartAsync();

            // WaitAsync throws a TimeoutException after 30 seconds if Completed never fires, so
            // the test fails instead of hanging.
            Assert.Null((await finished.Task.WaitAsync(TimeSpan.FromSeconds(30))).Error);
            Assert.Equal(content, File.ReadAllBytes(target));
        }
    }
}
