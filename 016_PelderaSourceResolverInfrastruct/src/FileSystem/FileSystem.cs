/*
 * Wraps file, directory, gzip and tar operations behind IFileSystem, logging through the injected
 * logger. Error handling differs by method: reads of a missing file log and return an empty
 * string; directory creation and file delete, move and restore log failures and carry on;
 * decompression logs and rethrows; the remaining calls let exceptions through. Write methods first
 * create missing parent directories via CreateFile, which makes only the directory.
 */
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using SharpCompress.Archives.Tar;

namespace Peldera.SourceResolver.Infrastructure.FileSystem;

public sealed class FileSystem : IFileSystem
{
    private readonly IExtendedLogger _logger;

    public FileSystem(IExtendedLogger logger) => _logger = logger;

    public string ReadFile(string filePath)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);

        if (!File.Exists(filePath))
        {
            _logger.Info($"The file {filePath} was not found!");
            // Callers cannot tell a missing file from an empty one; both yield an empty string.
            return string.Empty;
        }

        using var reader = new StreamReader(filePath);
        return reader.ReadToEnd();
    }

    public async Task<string> ReadFileAsync(string filePath)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);

        // Same existence check as ReadFile, routed through FileExists.
        if (!FileExists(filePath))
        {
            _logger.Info($"The file {filePath} was not found!");
            return string.Empty;
        }

        using var fileStream = new StreamReader(filePath);
        return await fileStream.ReadToEndAsync();
    }

    public void WriteFile(string filePath, string fileContent)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);
        // Empty content is rejected, so this method cannot truncate a file to nothing;
        // RestoreContent deletes the file in that case instead.
        Ensure.NotNullOrEmpty(nameof(fileContent), fileContent);
        
        // Ensures the parent directory exists; File.WriteAllText then creates or overwrites the
        // file.
        CreateFile(filePath);
        
        File.WriteAllText(filePath, fileContent);
    }

    public async Task WriteFileAsync(string filePath, string content)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);
        Ensure.NotNullOrEmpty(nameof(content), content);

        CreateFile(filePath);
        
        await using var writer = new StreamWriter(filePath);

        await writer.WriteAsync(content);
    }

    public async Task<IEnumerable<string>> ReadAllLinesAsync(string filePath)
    {
        return await File.ReadAllLinesAsync(filePath);
    }

    public Task WriteLinesAsync(string filePath, IEnumerable<string> content)
    {
        return File.WriteAllLinesAsync(filePath, content);
    }
    
    public async Task RemoveBomEncode(string filePath)
    {
        // ReadAllTextAsync drops a leading byte order mark while decoding, and UTF8Encoding(false)
        // writes the text back without one; the whole file is held in memory meanwhile.
        var content = await File.ReadAllTextAsync(filePath);

        await File.WriteAllTextAsync(filePath, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// An existing destination file is truncated, so its previous content is fully replaced.
    /// </summary>
    public void CopyTo(Stream stream, string dstPath)
    {
        var fileInfo = new FileInfo(dstPath);
        fileInfo.Directory?.Create();
        
        using var destStream = fileInfo.Create();
        stream.CopyTo(destStream);
    }

    public string ReadStream(Stream stream)
    {
        // Disposing the reader also disposes the passed stream, so the caller cannot reuse it.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> GetDirectories(string path)
    {
        Ensure.NotNullOrWhitespace(nameof(path), path);
        
        return Directory.GetDirectories(path);
    }

    public void DeleteSubDirectories(string path, bool recursive = false)
    {
        // With recursive false a non-empty subdirectory fails to delete; each failure is logged
        // and the loop goes on with the rest.
        var directories = Directory.GetDirectories(path);

        foreach (var directory in directories)
        {
            try
            {
                Directory.Delete(directory, recursive);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to delete {directory}", e);
            }
        }
    }

    public void CreateDirectory(string path)
    {
        try
        {
           Directory.CreateDirectory(path); 
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to create {path}", e);
        }
    }

    public void CreateFile(string pluginsFilePath)
    {
        // Only the parent directory is created; no file is written here.
        var fileInfo = new FileInfo(pluginsFilePath);

        fileInfo.Directory?.Create();
    }

    public bool FileExists(string path) => File.Exists(path);

    public void DeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to delete the file {filePath} due to an error", e);
        }
    }

    public void MoveFile(string originFilePath, string destFilePath)
    {
        try
        {
            File.Move(originFilePath, destFilePath);
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to move the file from {originFilePath} to {destFilePath} due to an error", e);
        }
    }

    /// <summary>
    /// Failures are logged and rethrown; a partial or empty output file may remain;
    /// isStreamOwner closes the input stream.
    /// </summary>
    public async Task DecompressStream(Stream stream, string filePath)
    {
        Ensure.NotNull(nameof(stream), stream);

        try
        {
            await using var writeStream = File.Create(filePath);
            GZip.Decompress(stream, writeStream, isStreamOwner: true);
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to decompress stream to {filePath} due to an error", e);
            throw;
        }
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions)
    {
        return Directory.EnumerateFiles(path, searchPattern, searchOptions);
    }

    public void RestoreContent(string filePath, string fileContent)
    {
        Ensure.NotNullOrEmpty(nameof(filePath), filePath);
        
        try
        {
            // Null or empty content deletes the file; otherwise CreateText truncates and rewrites
            // it.
            if (string.IsNullOrEmpty(fileContent))
            {
                DeleteFile(filePath);
            }
            else
            {
                using var stream = File.CreateText(filePath);
                stream.Write(fileContent);
                stream.Close();
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to restore original content to {filePath} due to an error", e);
        }
    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException when the file does not exist.
    /// </summary>
    public long FileSize(string filePath) => new FileInfo(filePath).Length;

    public string GetFileFromTar(string tarPath, string relativeFilePath)
    {
        if (!TarArchive.IsTarFile(tarPath))
        {
            _logger.Warning($"{tarPath} is not a tar file.");
            return string.Empty;
        }

        // Strips every leading '.', '/' and '\\', so "./a/b.txt" and "/a/b.txt" both become
        // "a/b.txt", which must then equal an entry's ToString text exactly, case included.
        relativeFilePath = relativeFilePath.TrimStart('.','/','\\');

        // The archive stays open until the method returns, after the matched entry has been read.
        using var tar = TarArchive.Open(tarPath);

        var entry = tar.Entries.FirstOrDefault(x => !x.IsDirectory && x.ToString().Equals(relativeFilePath));

        if (entry is not null)
        {
           // A link entry is followed by looking up its target in the same archive; the recursive
           // call strips the target's leading separators the same way.
           return string.IsNullOrEmpty(entry.LinkTarget) ? 
                ReadFile(entry.OpenEntryStream()) : 
                GetFileFromTar(tarPath, entry.LinkTarget);
        }
        
        _logger.Debug($"{relativeFilePath} was not found in {tarPath}.");
        
        return string.Empty;
    }

    /// <summary>
    /// Disposes the entry stream after reading it to the end.
    /// </summary>
    private static string ReadFile(Stream fileStream)
    {
        using var reader = new StreamReader(fileStream);
        return reader.ReadToEnd();
    }
}
