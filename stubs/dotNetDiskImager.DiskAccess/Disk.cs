// Plain stand-in for dotNetDiskImager.DiskAccess, raw access to the SD card (a device), which no
// registry serves. It lets ExecuteControl run: the drive's root folder stands for the card, and
// an image is written to it as one file, which verifying reads back and compares.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace dotNetDiskImager.DiskAccess
{
    [Flags]
    public enum DiskOperation
    {
        None = 0,
        Write = 1,
        Verifying = 2
    }

    public class OperationProgressChangedEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public DiskOperation DiskOperation { get; set; }
    }

    public class OperationFinishedEventArgs : EventArgs
    {
        public bool Done { get; set; }
        public DiskOperation DiskOperation { get; set; }
        public Exception Exception { get; set; }
    }

    public class InitOperationResult
    {
        public bool Result { get; set; }
    }

    public abstract class Disk : IDisposable
    {
        private const int ChunkSize = 1024 * 1024;
        private readonly char[] drives;
        private string imageFile;

        public event EventHandler<OperationProgressChangedEventArgs> OperationProgressChanged;
        public event EventHandler<OperationFinishedEventArgs> OperationFinished;

        protected Disk(char[] drives)
        {
            this.drives = drives;
        }

        /// <summary>
        /// The image's content, length and name: a plain file for DiskRaw, the entry in a zip for
        /// DiskZip.
        /// </summary>
        protected abstract Stream OpenImage(string imageFile, out long length, out string name);

        public static bool IsDriveReadOnly(string root)
        {
            try
            {
                string probe = Path.Combine(root, Path.GetRandomFileName());
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static string GetModelFromDrive(char letter)
        {
            return new DriveInfo(letter + @":\").VolumeLabel;
        }

        public static char[] GetLogicalDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).Select(d => d.Name[0]).ToArray();
        }

        public Task WipeFileSystemAndPartitions()
        {
            return Task.Run(() =>
            {
                foreach (DirectoryInfo root in drives.Select(Root))
                {
                    foreach (DirectoryInfo dir in root.GetDirectories())
                        dir.Delete(true);
                    foreach (FileInfo file in root.GetFiles())
                        file.Delete();
                }
            });
        }

        public InitOperationResult InitWriteImageToDevice(string imageFile)
        {
            this.imageFile = imageFile;
            try
            {
                using (OpenImage(imageFile, out _, out _))
                {
                    return new InitOperationResult { Result = true };
                }
            }
            catch (Exception)
            {
                return new InitOperationResult { Result = false };
            }
        }

        public void BeginWriteImageToDevice(bool verify, bool cropData)
        {
            DiskOperation operation = verify ? DiskOperation.Write | DiskOperation.Verifying : DiskOperation.Write;
            new Thread(() =>
            {
                try
                {
                    foreach (DirectoryInfo root in drives.Select(Root))
                    {
                        long length;
                        string target;
                        using (Stream image = OpenImage(imageFile, out length, out target))
                        using (Stream card = File.Create(target = Path.Combine(root.FullName, target)))
                        {
                            Transfer(image, length, card, operation);
                        }
                        OperationFinished?.Invoke(this, new OperationFinishedEventArgs { Done = !verify, DiskOperation = operation });
                        if (verify)
                        {
                            using (Stream image = OpenImage(imageFile, out length, out _))
                            using (Stream card = File.OpenRead(target))
                            {
                                Transfer(image, length, card, DiskOperation.Verifying);
                            }
                            OperationFinished?.Invoke(this, new OperationFinishedEventArgs { Done = true, DiskOperation = DiskOperation.Verifying });
                        }
                    }
                }
                catch (Exception ex)
                {
                    OperationFinished?.Invoke(this, new OperationFinishedEventArgs { DiskOperation = operation, Exception = ex });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes the image to the card, or while verifying compares the card with the image,
        /// reporting progress in percent of the image after each chunk.
        /// </summary>
        private void Transfer(Stream image, long length, Stream card, DiskOperation operation)
        {
            byte[] buffer = new byte[ChunkSize];
            byte[] written = new byte[ChunkSize];
            long done = 0;
            int read;
            while ((read = image.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (operation == DiskOperation.Verifying)
                {
                    if (card.ReadAtLeast(written, read, false) != read || !buffer.AsSpan(0, read).SequenceEqual(written.AsSpan(0, read)))
                        throw new IOException("Das Image auf der SD Karte weicht von der Datei ab.");
                }
                else
                    card.Write(buffer, 0, read);
                done += read;
                OperationProgressChanged?.Invoke(this, new OperationProgressChangedEventArgs { Progress = length > 0 ? (int)(done * 100 / length) : 0, DiskOperation = operation });
            }
        }

        private static DirectoryInfo Root(char drive)
        {
            return new DirectoryInfo(drive + @":\");
        }

        public virtual void Dispose()
        {
        }
    }

    public class DiskRaw : Disk
    {
        public DiskRaw(char[] drives) : base(drives)
        {
        }

        protected override Stream OpenImage(string imageFile, out long length, out string name)
        {
            FileStream image = File.OpenRead(imageFile);
            length = image.Length;
            name = Path.GetFileName(imageFile);
            return image;
        }
    }

    public class DiskZip : Disk
    {
        private ZipArchive zip;

        public DiskZip(char[] drives) : base(drives)
        {
        }

        protected override Stream OpenImage(string imageFile, out long length, out string name)
        {
            if (zip == null)
                zip = ZipFile.OpenRead(imageFile);
            ZipArchiveEntry entry = zip.Entries[0];
            length = entry.Length;
            name = entry.Name;
            return entry.Open();
        }

        public override void Dispose()
        {
            zip?.Dispose();
            zip = null;
        }
    }
}
