using System.ComponentModel;
using System.IO;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    /// <summary>
    /// Copies a file in chunks on a BackgroundWorker, whose ProgressChanged and Completed come on
    /// the thread that called StartAsync.
    /// </summary>
    public class FileAsyncCopy
    {
        private const int ChunkSize = 1024 * 1024;
        private readonly string source;
        private readonly string target;
        private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

        public event ProgressChangedEventHandler ProgressChanged
        {
            add { worker.ProgressChanged += value; }
            remove { worker.ProgressChanged -= value; }
        }

        public event RunWorkerCompletedEventHandler Completed
        {
            add { worker.RunWorkerCompleted += value; }
            remove { worker.RunWorkerCompleted -= value; }
        }

        public FileAsyncCopy(string source, string target)
        {
            this.source = source;
            this.target = target;
            worker.DoWork += Copy;
        }

        public void StartAsync()
        {
            worker.RunWorkerAsync();
        }

        private void Copy(object sender, DoWorkEventArgs e)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = File.Create(target))
            {
                byte[] buffer = new byte[ChunkSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    worker.ReportProgress(input.Length == 0 ? 100 : (int)(output.Length * 100 / input.Length));
                }
            }
        }
    }
}
