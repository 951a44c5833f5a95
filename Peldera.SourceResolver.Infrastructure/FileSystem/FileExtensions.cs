/*
 * File helpers over IFileSystem, so callers can run against the real disk or a mock. Reads return
 * an empty string for a missing file. Delete, restore, move and create-directory log failures as
 * warnings instead of throwing, while decompression logs and then rethrows. RestoreContentAsync
 * mirrors ReadFile: writing back an empty string, whether it came from a missing or an empty file,
 * deletes the file.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.IO.Abstractions;
using System.Text;
using ICSharpGzip = ICSharpCode.SharpZipLib.GZip;

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public static class FileExtensions
    {
        public static string ReadFile(this IFileSystem fileSystem, string filePath, IExtendedLogger logger)
        {
            // A null or empty path throws before any file access.
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            if (fileSystem.File.Exists(filePath))
            {
                return fileSystem.File.ReadAllText(filePath);
            }

            // A missing file is logged at Info and returned as an empty string, which looks the
            // same as an empty file.
            logger.Info($"The file {filePath} was not found!");
            return string.Empty;
        }

        public static async Task<string> ReadFileAsync(this IFileSystem fileSystem, string filePath, IExtendedLogger logger, CancellationToken cancellationToken)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            if (fileSystem.File.Exists(filePath))
            {
                return await fileSystem.File.ReadAllTextAsync(filePath, cancellationToken);
            }

            logger.Info($"The file {filePath} was not found!");
            return string.Empty;
        }

        public static void DeleteFile(this IFileSystem fileSystem, string filePath, IExtendedLogger logger)
        {
            try
            {
                // Deleting a missing file does not throw; other errors, such as a missing
                // directory or denied access, are logged and swallowed.
                fileSystem.File.Delete(filePath);
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to delete the file {filePath} due to an error", e);
            }
        }

        public static async Task RestoreContentAsync(this IFileSystem fileSystem, string filePath, string fileContent, IExtendedLogger logger, CancellationToken cancellationToken)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            try
            {
                // Empty content deletes the file instead of leaving a zero-length one.
                if (string.IsNullOrEmpty(fileContent))
                {
                    DeleteFile(fileSystem, filePath, logger);
                    return;
                }

                // CreateText creates the file or overwrites its existing content, writing UTF-8.
                await using var fileStream = fileSystem.File.CreateText(filePath);
                await fileStream.WriteAsync(fileContent);
                fileStream.Close();
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to restore original content to {filePath} due to an error", e);
            }
        }

        public static async Task RemoveBomEncode(this IFileSystem fileSystem, string filePath, CancellationToken cancellationToken = default)
        {
            // Reading detects and drops a byte order mark, and writing back with
            // UTF8Encoding(false) emits none, so the file ends as UTF-8 without a BOM; the whole
            // file is held in memory.
            var content = await fileSystem.File.ReadAllTextAsync(filePath, cancellationToken);
            await fileSystem.File.WriteAllTextAsync(filePath, content, new UTF8Encoding(false), cancellationToken);
        }

        public static async Task DecompressStream(this IFileSystem fileSystem, IExtendedLogger logger, Stream stream, string filePath)
        {
            Ensure.NotNull(nameof(stream), stream);
            
            try
            {
                await using var fileStream = fileSystem.File.Create(filePath);
                // Passing true lets SharpZipLib close both streams when it finishes, so the
                // caller's input stream is not usable afterwards; a failure partway can leave a
                // partly written file behind.
                ICSharpGzip.GZip.Decompress(stream, fileStream, true);
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to decompress stream to {filePath} due to an error", e);
                throw;
            }
        }

        public static async Task WriteFileAsync(this IFileSystem fileSystem, string filePath, string content, CancellationToken cancellationToken)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            // Overwrites any existing file; the directory must already exist, whereas WriteFile
            // and CopyTo create it.
            await fileSystem.File.WriteAllTextAsync(filePath, content, cancellationToken);
        }
        
        public static void CreateFile(this IFileSystem fileSystem, string filePath, IPermissionsManager? permissions = null, IUserContext? userContext = null)
        {
            // Creates missing parent directories, then creates or truncates the file to zero
            // length and closes it at once.
            var file = fileSystem.FileInfo.New(filePath);
            file.Directory?.Create();
            file.Create().Dispose();
        }

        public static void WriteFile(this IFileSystem fileSystem, string filePath, string fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            // Empty content is rejected here, while WriteFileAsync accepts it.
            Ensure.NotNullOrEmpty(nameof(fileContent), fileContent);

            // Creating the file first also creates the parent directories, which WriteAllText
            // alone would not do.
            CreateFile(fileSystem, filePath);
            fileSystem.File.WriteAllText(filePath, fileContent);
        }

        public static long FileSize(this IFileSystem fileSystem, string filePath)
        {
            // Length throws FileNotFoundException when the file is missing.
            return fileSystem.FileInfo.New(filePath).Length;
        }

        public static void MoveFile(this IFileSystem fileSystem, string originFilePath, string destFilePath, IExtendedLogger logger)
        {
            try
            {
                // Move throws if the destination already exists; that error and any other are
                // logged and swallowed, so the caller gets no signal.
                fileSystem.File.Move(originFilePath, destFilePath);
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to move the file from {originFilePath} to {destFilePath} due to an error", e);
            }
        }

        public static async Task CopyTo(this IFileSystem fileSystem, Stream stream, string dstPath, CancellationToken cancellationToken)
        {
            var fileInfo = fileSystem.FileInfo.New(dstPath);
            fileInfo.Directory?.Create();
            await using var fileStream = fileInfo.Create();
            // Copies from the stream's current position to its end and leaves the stream open for
            // the caller.
            await stream.CopyToAsync(fileStream, cancellationToken);
        }

        public static void CreateDirectory(this IFileSystem fileSystem, IExtendedLogger logger, string path)
        {
            try
            {
                // Creates any missing parent folders and does nothing if the folder already
                // exists; other failures are logged, not thrown.
                fileSystem.Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to create {path}", e);
            }
        }

        /// <summary>
        /// Checks wheater file 2 exists in the same location as file 1.
        /// </summary>
        public static bool DoesFileExistInSameFolder(this IFileSystem fileSystem, string file1FullPath, string file2Name)
        {
            // A null or root path has no directory name, so the empty fallback makes Combine
            // return file2Name alone, resolved against the current directory. Example:
            // /a/b/x.csproj with packages.lock.json checks /a/b/packages.lock.json.
            var file1DirectoryPath = fileSystem.Path.GetDirectoryName(file1FullPath) ?? string.Empty;
            var file2FullPath = fileSystem.Path.Combine(file1DirectoryPath, file2Name);
            return fileSystem.File.Exists(file2FullPath);
        }
    }
}
