using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    public class DownloadHelperProgressChangedEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }

    /// <summary>
    /// Downloads one file over HTTP(S). The outcome is told only by Completed, never by an
    /// exception.
    /// </summary>
    public class Downloader
    {
        private static readonly HttpClient Client = new HttpClient();

        public event EventHandler<DownloadHelperProgressChangedEventArgs> ProgressChanged;
        public event AsyncCompletedEventHandler Completed;

        public void DownloadFile(string url, string fileName)
        {
            Exception error = null;
            try
            {
                using (HttpResponseMessage response = Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (Stream source = response.Content.ReadAsStream())
                    using (Stream target = File.Create(fileName))
                    {
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            target.Write(buffer, 0, read);
                            received += read;
                            ProgressChanged?.Invoke(this, new DownloadHelperProgressChangedEventArgs { BytesReceived = received, TotalBytesToReceive = total });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Completed?.Invoke(this, new AsyncCompletedEventArgs(error, false, null));
        }
    }
}
