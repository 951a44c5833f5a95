/*
 * Wraps file and directory operations used during a scan, adding argument checks, logging and the
 * scan-wide cancellation token to the async calls. Reads of missing files return an empty string
 * after an info log rather than throwing. Deleting, moving, creating directories and restoring
 * content log their failures as warnings and continue, while gzip decompression logs and rethrows.
 * It can also read a single file out of a tar archive, following link entries by recursion.
 */
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using SharpCompress.Archives.Tar;

namespace Peldera.SourceResolver.Infrastructure.FileSystem;

public sealed class FileSystem : IFileSystem
{
    private readonly IExtendedLogger _logger;
    private readonly CancellationToken _scanCancellationToken;

    public FileSystem(ICancellationTokenProvider cancellationTokenProvider, IExtendedLogger logger)
    {
        _logger = logger;
        _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public string ReadFile(string filePath)
    {
        Ensure.NotNullOrEmpty(nameof (filePath), filePath);

        // A missing file is not an error here: callers get an empty string, which looks the same
        // as an empty file.
        if (File.Exists(filePath))
        {
            return File.ReadAllText(filePath);
        }

        _logger.Info($"The file {filePath} was not found!");
        return string.Empty;
    }

    public async Task<string> ReadFileAsync(string filePath)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);
        if (FileExists(filePath))
        {
            return await File.ReadAllTextAsync(filePath, _scanCancellationToken);
        }

        _logger.Info($"The file {filePath} was not found!");
        return string.Empty;
    }

    public void WriteFile(string filePath, string fileContent)
    {
        Ensure.NotNullOrEmpty(nameof (filePath), filePath);
        // Empty content is rejected here, unlike WriteFileAsync, which accepts it. Both create the
        // parent directory before writing.
        Ensure.NotNullOrEmpty(nameof (fileContent), fileContent);

        CreateFile(filePath);
        File.WriteAllText(filePath, fileContent);
    }

    public async Task WriteFileAsync(string filePath, string content)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);
          CreateFile(filePath);
          await File.WriteAllTextAsync(filePath, content, _scanCancellationToken);
      }

    public async Task<IEnumerable<string>> ReadAllLinesAsync(string filePath)
        => await File.ReadAllLinesAsync(filePath, _scanCancellationToken);

    public Task WriteLinesAsync(string filePath, IEnumerable<string> content)
        => File.WriteAllLinesAsync(filePath, content, _scanCancellationToken);

    /// <summary>
    /// ReadAllTextAsync detects and drops a leading byte order mark, and rewriting with
    /// UTF8Encoding(false) saves the text as UTF-8 without one.
    /// </summary>
    public async Task RemoveBomEncode(string filePath)
    {
        string content = await File.ReadAllTextAsync(filePath, _scanCancellationToken);

        await File.WriteAllTextAsync(filePath, content, new UTF8Encoding(false), _scanCancellationToken);
    }

    /// <summary>
    /// Creates missing parent directories, then copies from the stream's current position into a
    /// new or truncated file at dstPath.
    /// </summary>
    public void CopyTo(Stream stream, string dstPath)
    {
        FileInfo finfo = new FileInfo(dstPath);
        finfo.Directory?.Create();

        using (FileStream fstream = finfo.Create())
        {
            stream.CopyTo(fstream);
        }
    }

    /// <summary>
    /// Disposing the reader also closes the stream passed in, so callers can't read from it
    /// afterwards.
    /// </summary>
    public string ReadStream(Stream stream)
    {
        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> GetDirectories(string path)
    {
        Ensure.NotNullOrWhitespace(nameof (path), path);
        return Directory.GetDirectories(path);
    }

    /// <summary>
    /// Only immediate subdirectories are removed, and files directly in path stay. With recursive
    /// false, a non-empty subdirectory fails, is logged, and the loop moves on to the rest.
    /// </summary>
    public void DeleteSubDirectories(string path, bool recursive = false)
    {
        foreach (string dir in Directory.GetDirectories(path))
        {
            try
            {
                Directory.Delete(dir, recursive);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to delete {dir}", ex);
            }
        }
    }

    /// <summary>
    /// Errors are only logged, so callers can't assume the directory exists afterwards.
    /// </summary>
    public void CreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to create {path}", ex);
        }
    }

    /// <summary>
    /// Ensures only that the parent directory exists. The file itself appears when a write method
    /// writes to the path.
    /// </summary>
    public void CreateFile(string filePath)
    {
        FileInfo finfo = new FileInfo(filePath);
        finfo.Directory?.Create();
    }

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>
    /// File.Delete treats a missing file as success; any other failure is logged and swallowed.
    /// </summary>
    public void DeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to delete the file {filePath} due to an error", ex);
        }
    }

    /// <summary>
    /// Because File.Move is called without overwrite, an existing destination makes it fail, and
    /// that failure is only logged.
    /// </summary>
    public void MoveFile(string originFilePath, string destFilePath)
    {
        try
        {
            File.Move(originFilePath, destFilePath);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to move the file from {originFilePath} to {destFilePath} due to an error", ex);
        }
    }

    public async Task DecompressStream(Stream stream, string filePath)
    {
        Ensure.NotNull(nameof (stream), stream);
        try
        {
            // File.Create makes or truncates the target before decompression starts, so a failure
            // can leave a partial file behind.
            await using FileStream fileStream = File.Create(filePath);
            GZip.Decompress(stream, fileStream, true);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to decompress stream to {filePath} due to an error", ex);
            throw;
        }
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions)
        => Directory.EnumerateFiles(path, searchPattern, searchOptions);

    /// <summary>
    /// Null or empty content is handled by deleting the file; otherwise the file is overwritten
    /// with the content. Errors are logged and swallowed.
    /// </summary>
    public void RestoreContent(string filePath , string fileContent)
    {
        Ensure.NotNullOrEmpty(nameof (filePath), filePath);

        try
        {
            if (string.IsNullOrEmpty(fileContent))
            {
                DeleteFile(filePath);
            }
            else
            {
                using StreamWriter streamWriter = File.CreateText(filePath);
                streamWriter.Write(fileContent);
                streamWriter.Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to restore original content to " + filePath + " due to an error", ex);
        }
    }

    /// <summary>
    /// FileInfo.Length throws when the file doesn't exist, unlike the read methods, which return
    /// empty.
    /// </summary>
    public long FileSize(string filePath)
    {
        FileInfo info = new FileInfo(filePath);
        return info.Length;
    }

    public string GetFileFromTar(string tarPath, string relativeFilePath)
    {
        if (!TarArchive.IsTarFile(tarPath))
        {
            _logger.Warning($"{tarPath} is not a tar file.");
            return string.Empty;
        }

        // Strips leading dots and slashes so the path can match entry names, e.g.
        // "./app/config.json" becomes "app/config.json".
        relativeFilePath = relativeFilePath.TrimStart('.', '/', '\\');

        using TarArchive archive = TarArchive.Open(tarPath);
        // Directory entries are skipped, and each entry's string form must equal the trimmed path
        // exactly, including case.
        TarArchiveEntry? tarArchiveEntry = archive.Entries.FirstOrDefault(x => !x.IsDirectory && x.ToString().Equals(relativeFilePath));
        if (tarArchiveEntry is not null)
        {
            // A link entry is resolved by looking up its LinkTarget as a new path in the same
            // archive, which reopens the archive and trims that path again.
            return string.IsNullOrEmpty(tarArchiveEntry.LinkTarget)
                ? ReadFile(tarArchiveEntry.OpenEntryStream())
                : GetFileFromTar(tarPath, tarArchiveEntry.LinkTarget);
        }

        _logger.Debug($"{relativeFilePath} was not found in {tarPath}.");
        return string.Empty;
    }

    public FileStream OpenRead(string filePath) => File.OpenRead(filePath);

    /// <summary>
    /// Reads a tar entry stream to the end and disposes it.
    /// </summary>
    private static string ReadFile(Stream fileStream)
    {
        using StreamReader reader = new StreamReader(fileStream);
        return reader.ReadToEnd();
    }
}
