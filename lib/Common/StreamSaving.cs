using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Common
{
    /// <summary>Packs files into a zip stream for sending.</summary>
    public static class StreamSaving
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A zip of the files, each under its own file name (see the overload).</summary>
        public static Stream ZipFilesIntoStream(IEnumerable<string> sourcePaths)
        {
            return ZipFilesIntoStream(sourcePaths.Select(p => (p, Path.GetFileName(p))));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A zip of the files, each stored under the name paired with it, read while other
        /// programs may still write them (as with active logs). The zip is built in a temporary
        /// file that is deleted when the stream is closed; the stream is positioned at its start.
        /// Throws FileNotFoundException for a missing file.
        /// </summary>
        public static Stream ZipFilesIntoStream(IEnumerable<(string sourcePath, string nameInZip)> files)
        {
            string temporaryPath = Path.GetTempFileName();
            var zipStream = new FileStream(temporaryPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
            try
            {
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach ((string sourcePath, string nameInZip) in files)
                    {
                        ZipArchiveEntry entry = archive.CreateEntry(nameInZip, CompressionLevel.Optimal);
                        entry.LastWriteTime = File.GetLastWriteTime(sourcePath);
                        using (FileStream source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream target = entry.Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                }
                zipStream.Position = 0;
                return zipStream;
            }
            catch
            {
                zipStream.Dispose();
                throw;
            }
        }
    }
}
