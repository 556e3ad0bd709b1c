// Stand-in for Rebex ZIP's ZipArchive, which no registry here serves: only what FLoad calls, on
// System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Rebex.IO
{
    /// <summary>
    /// Rebex's TransferMethod also has Move, but this stub has only Copy, and ExtractAll ignores
    /// the argument.
    /// </summary>
    public enum TransferMethod
    {
        Copy
    }

    /// <summary>
    /// Rebex offers further choices here, such as skipping or throwing on existing files, but this
    /// stub has only OverwriteAll.
    /// </summary>
    public enum ActionOnExistingFiles
    {
        OverwriteAll
    }
}

namespace Rebex.IO.Compression
{
    public enum ArchiveOperationStep
    {
        ItemDone
    }

    public class ZipProgressChangedEventArgs : EventArgs
    {
        public ArchiveOperationStep OperationStep { get; set; }
        public int FilesProcessed { get; set; }
        public int FilesTotal { get; set; }
        public string ExternalItemPath { get; set; }
        public long CurrentFileLength { get; set; }
    }

    /// <summary>
    /// Creates the zip or opens it. Paths take '\' as well as '/' as a separator.
    /// </summary>
    public class ZipArchive : IDisposable
    {
        private readonly System.IO.Compression.ZipArchive archive;

        public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged;

        public ZipArchive(string path)
        {
            archive = ZipFile.Open(path, File.Exists(path) ? ZipArchiveMode.Update : ZipArchiveMode.Create);
        }

        /// <summary>
        /// Adds the files that match the pattern's file name, for example dir\*.dat, under targetFolder.
        /// </summary>
        public void Add(string sourcePattern, string targetFolder)
        {
            string pattern = Normalize(sourcePattern);
            string folder = Normalize(targetFolder).Trim('/');
            string[] files = Directory.GetFiles(Path.GetDirectoryName(pattern), Path.GetFileName(pattern));
            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]);
                archive.CreateEntryFromFile(files[i], folder.Length == 0 ? name : folder + "/" + name);
                OnItemDone(i, files.Length, files[i], new FileInfo(files[i]).Length);
            }
        }

        public void ExtractAll(string folder, TransferMethod method, ActionOnExistingFiles action)
        {
            int total = archive.Entries.Count;
            for (int i = 0; i < total; i++)
            {
                ZipArchiveEntry entry = archive.Entries[i];
                string target = Path.Combine(Normalize(folder), Normalize(entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                entry.ExtractToFile(target, action == ActionOnExistingFiles.OverwriteAll);
                OnItemDone(i, total, target, new FileInfo(target).Length);
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }

        private void OnItemDone(int processed, int total, string path, long length)
        {
            ProgressChanged?.Invoke(this, new ZipProgressChangedEventArgs
            {
                OperationStep = ArchiveOperationStep.ItemDone,
                FilesProcessed = processed,
                FilesTotal = total,
                ExternalItemPath = path,
                CurrentFileLength = length
            });
        }

        private static string Normalize(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
