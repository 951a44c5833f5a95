/*
 * Builds a zip archive in memory from files on disk, naming each entry by its path relative to
 * rootDirectory.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Peldera.Infra
{
    public sealed class ZipWriter
    {
        public MemoryStream Compress(IReadOnlyCollection<string> files, string rootDirectory)
        {
            var stream = new MemoryStream();
            // With leaveOpen set to true, the MemoryStream stays usable after the archive is
            // disposed. Disposal writes the archive's central directory, so the stream is complete
            // only after this block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    using (Stream zipEntryStream =
                        archive.CreateEntry(
                            DirectoryUtils.GetRelativeFilePath(file, rootDirectory))
                            .Open())
                    {
                        zipEntryStream.Write(File.ReadAllBytes(file));
                        zipEntryStream.Flush();
                    }
                }
            }

            // Rewound so the caller reads the archive from the start.
            stream.Position = 0;
            return stream;
        }
    }
}
