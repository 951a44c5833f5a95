/*
 * Ties a directory path to cleanup: Create makes the directory, and disposing deletes it with all
 * its contents. Deletion goes through a Disposable, so it runs at most once and failures are
 * logged. On Windows a failed delete is retried after every file's attributes are reset to Normal,
 * which clears read-only flags that can block removal.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class DisposableFolder : IDisposable
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly Disposable _folderCleaner;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public DisposableFolder(
        string path,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider,
        IFileSystem? fileSystem = null)
    {
        _folderCleaner = new Disposable(DisposeFolder, logger);
        _operatingSystemProvider = operatingSystemProvider;
        // Falls back to the real file system when none is given; Create and the existence checks
        // use this instance.
        _fileSystem = fileSystem ?? new System.IO.Abstractions.FileSystem();
        _logger = logger;
        Path = path;
    }

    /// <summary>
    /// Returns the same instance so construction and creation can be chained; creating a directory
    /// that already exists is not an error.
    /// </summary>
    public DisposableFolder Create()
    {
        _fileSystem.Directory.CreateDirectory(Path);
        return this;
    }

    public string Path { get; }

    public void Dispose()
    {
        // When the folder is missing the cleaner is not run, so it stays armed and a later Dispose
        // can still delete the folder.
        if (_fileSystem.Directory.Exists(Path))
        {
            _folderCleaner.Dispose();
        }
    }

    private void DisposeFolder()
    {
        // The delete works through DirectoryInfo on the real disk rather than through the injected
        // file system.
        var dirInfo = new DirectoryInfo(Path);
        try
        {
            dirInfo.Delete(true);
        }
        catch (Exception e)
        {
            // Retried only on Windows and only while the directory still exists; in every other
            // case the failure is just logged.
            if (_fileSystem.Directory.Exists(Path) && _operatingSystemProvider.IsWindows())
            {
                ChangeFileAttributes(dirInfo);
                // An exception from this second delete leaves the method and is caught and logged
                // by the wrapping Disposable.
                dirInfo.Delete(true);
            }
            else
            {
                _logger.Warning("Failed to delete " + Path, e);
            }
        }
    }

    /// <summary>
    /// Depth-first walk: resets each file in this directory, then recurses into each subdirectory.
    /// An error ends the work at that level only and is logged with the root Path, not the
    /// subdirectory's.
    /// </summary>
    private void ChangeFileAttributes(DirectoryInfo dirInfo)
    {
        try
        {
            var fileInfos = dirInfo.GetFiles();
            var dirInfos = dirInfo.GetDirectories();

            foreach (var fileInfo in fileInfos)
            {
                fileInfo.Attributes = FileAttributes.Normal;
            }

            foreach (var directoryInfo in dirInfos)
            {
                ChangeFileAttributes(directoryInfo);
            }
        }
        catch (Exception e)
        {
            _logger.Warning("Failed to change file attributes in " + Path, e);
        }
    }

    public override string ToString() => Path;
}
