/*
 * Read-only access to a zip archive over a caller's stream. It lists entry paths, filters them
 * with a case-insensitive regex, and opens one entry by its exact full name as a stream or a
 * string. A missing entry gives None rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public sealed class ZipReader : IArchiveReader
    {
        private readonly ZipArchive _archive;

        public ZipReader(Stream archiveStream)
        {
            Ensure.NotNull(nameof(archiveStream), archiveStream);

            _archive = new ZipArchive(archiveStream);
        }

        public IReadOnlyCollection<string> GetFilePaths() =>
            _archive.Entries.Select(a => a.FullName).ToList();

        public IReadOnlyCollection<string> GetFilePathsByPattern(string regexPattern) =>
            GetFilePaths()
                .Where(a => Regex.IsMatch(a, regexPattern, RegexOptions.IgnoreCase))
                .ToList();

        public async Task<Maybe<string>> ReadFileAsStringAsync(string fullFilename)
        {
            Maybe<Stream> readFile = ReadFileAsStream(fullFilename);
            return await readFile.MapAsync(
                async _ =>
                    await _.ToStringAsync());
        }

        public Maybe<Stream> ReadFileAsStream(string fullFilename)
        {
            Ensure.NotNullOrWhitespace(nameof(fullFilename), fullFilename);

            Maybe<ZipArchiveEntry> fileEntry = _archive.GetEntry(fullFilename).ToMaybe();
            // The entry stream reads from the archive, so it must be consumed before this reader
            // is disposed.
            return fileEntry.Map(a => a.Open());
        }

        public void Dispose()
        {
            // A ZipArchive created without leaveOpen also disposes the caller's stream.
            _archive?.Dispose();
        }
    }
}
