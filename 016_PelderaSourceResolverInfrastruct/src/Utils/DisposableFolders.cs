using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils;

/// <summary>
/// Deletes every listed folder that exists, once. The first failed delete ends the loop, so later
/// paths are left in place; Disposable logs the error.
/// </summary>
public sealed class DisposableFolders : IDisposable
{
    private readonly Disposable _folderCleaner;

    public DisposableFolders(ICollection<string> paths, IExtendedLogger logger)
    {
        Paths = paths;
        _folderCleaner = new Disposable(() =>
        {
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    new DirectoryInfo(path).Delete(true);
                }
            }
        }, logger);
    }

    private ICollection<string> Paths { get; }

    public void Dispose()
    {
        _folderCleaner.Dispose();
    }

    public override string ToString()
    {
        // Prints the collection's type name, not the paths.
        return Paths.ToString();
    }
}
