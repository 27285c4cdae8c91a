// Stand-in for SevenZipSharp (namespace SevenZip), which no registry here serves; the extraction is handed on to SharpCompress.
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public static class SevenZipBase
    {
        /// <summary>
        /// Remembered only: SharpCompress needs no native 7z library.
        /// </summary>
        public static string LibraryPath { get; private set; }

        public static void SetLibraryPath(string libraryPath) => LibraryPath = libraryPath;
    }

    public class ProgressEventArgs(byte percentDone) : EventArgs
    {
        public byte PercentDone { get; } = percentDone;
    }

    public class SevenZipExtractor(string archiveFullName) : IDisposable
    {
        public event EventHandler<ProgressEventArgs> Extracting;

        public void ExtractArchive(string directory)
        {
            using var archive = ArchiveFactory.OpenArchive(archiveFullName);
            System.IO.Directory.CreateDirectory(directory);
            var entries = archive.Entries.Where(e => !e.IsDirectory).ToList();
            long total = Math.Max(1, entries.Sum(e => e.Size));
            long done = 0;
            foreach (var entry in entries)
            {
                entry.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                done += entry.Size;
                Extracting?.Invoke(this, new ProgressEventArgs((byte)(100 * done / total)));
            }
        }

        /// <summary>
        /// Empty here because each extraction opens and closes its own archive, while the real
        /// extractor releases the archive it holds open.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
