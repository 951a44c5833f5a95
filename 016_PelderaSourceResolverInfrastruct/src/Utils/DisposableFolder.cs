/*
 * Wraps a folder path whose folder, with all its contents, is deleted on Dispose. Create makes the
 * folder and returns the same object so calls can be chained. Deletion runs through a Disposable,
 * so it happens at most once and errors are logged. On Windows, a failed delete is retried after
 * resetting file attributes.
 */
using System;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class DisposableFolder : IDisposable
{
    private readonly Disposable _folderCleaner;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public DisposableFolder(string path, IExtendedLogger logger, IOperatingSystemProvider operatingSystemProvider)
    {
        Path = path;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
        _folderCleaner = new Disposable(DisposeFolder, logger);
    }

    public DisposableFolder Create()
    {
        Directory.CreateDirectory(Path);
        return this;
    }

    public string Path { get; }

    public void Dispose()
    {
        // If the folder is missing, the cleaner is not run, so a later Dispose can still delete
        // the folder once it exists.
        if (Directory.Exists(Path))
        {
            _folderCleaner.Dispose();
        }
    }

    private void DisposeFolder()
    {
        var dirInfo = new DirectoryInfo(Path);

        try
        {
            dirInfo.Delete(true);
        }
        catch (Exception e)
        {
            // On Windows, file attributes are reset to Normal throughout the tree and the delete
            // is tried once more; a second failure propagates to the Disposable, which logs it.
            if (Directory.Exists(Path) && _operatingSystemProvider.IsWindows())
            {
                ChangeFileAttributes(dirInfo);
                dirInfo.Delete(true);
            }
            else
            {
                _logger.Error("Failed to delete " + Path, e);
            }
        }
    }

    /// <summary>
    /// Only file attributes are changed, not directory ones; errors are logged and swallowed, so
    /// the caller's retry still runs on a partly updated tree.
    /// </summary>
    private void ChangeFileAttributes(DirectoryInfo dirInfo)
    {
        try
        {
            var files = dirInfo.GetFiles();
            var directories = dirInfo.GetDirectories();

            foreach (var file in files)
            {
                file.Attributes = FileAttributes.Normal;
            }

            foreach (var subDirInfo in directories)
            {
                ChangeFileAttributes(subDirInfo);
            }
        }
        catch (Exception e)
        {
            _logger.Error("Failed to change file attributes in " + Path, e);
        }
    }

    public override string ToString()
    {
        return Path;
    }
}
