/*
 * Reads a tar archive, optionally gzip-compressed, from a caller's stream and copies the entries
 * whose names pass a predicate into memory streams. Entries are walked forward once, so a second
 * call continues from where the first one ended. Every returned stream is tracked and disposed
 * together with the reader, so callers must finish with the streams before disposing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Peldera.Infra
{
    public sealed class TarReader : IDisposable
    {
        private readonly TarInputStream _archive;
        private readonly GZipInputStream _gzipStream;
        /// <summary>
        /// Memory copies of matched entries; this reader owns them and disposes them in Dispose.
        /// </summary>
        private readonly List<MemoryStream> _openEntries;

        public TarReader(Stream stream, bool gzFormat = false)
        {
            Ensure.NotNull(nameof(stream), stream);

            _openEntries = new List<MemoryStream>();

            if (gzFormat)
            {
                _gzipStream =
                    new GZipInputStream(stream);
                _archive =
                    new TarInputStream(_gzipStream);
            }
            else
            {
                _archive =
                    new TarInputStream(stream);
            }
        }

        public void Dispose()
        {
            _archive?.Dispose();
            _gzipStream?.Dispose();
            _openEntries?.ForEach(entry => entry?.Dispose());
        }

        /// <summary>
        /// Given a compiled expression, will return all of the entries' streams which the expression matches
        /// Will throw an <see cref="InvalidDataException"/> in case the stream provided is in an invalid format
        /// </summary>
        public IReadOnlyCollection<(string fileName, MemoryStream stream)> ReadMatchedFilesAsStream(Func<string, bool> expression)
        {
            var entriesStreams = new List<(string name, MemoryStream stream)>();

            try
            {
                var currentEntry = _archive.GetNextEntry();

                // Stops at the end of the archive or at an entry with a blank name.
                while (currentEntry != null && !currentEntry.Name.IsNullOrWhitespace())
                {
                    // The predicate receives the entry name as stored in the archive, such as
                    // "dir/file.txt".
                    if (expression(currentEntry.Name))
                    {
                        MemoryStream entryStream = GetEntryStream(currentEntry);
                        entriesStreams.Add((currentEntry.Name, entryStream));
                    }

                    currentEntry = _archive.GetNextEntry();
                }
            }
            catch (TarException ex)
            {
                // Tar format errors surface as InvalidDataException, and entries matched before
                // the error are not returned.
                throw new InvalidDataException("Could not enumerate the entries", ex);
            }

            return entriesStreams;
        }

        private MemoryStream GetEntryStream(TarEntry entry)
        {
            var memoryStream = new MemoryStream();
            _openEntries.Add(memoryStream);

            // Copies only the current entry's data, so each memory stream holds just one file.
            _archive.CopyTo(memoryStream);

            // Rewound so the caller reads from the first byte.
            memoryStream.Position = 0;

            return memoryStream;
        }
    }
}
