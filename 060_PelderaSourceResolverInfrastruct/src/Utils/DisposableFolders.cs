using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class DisposableFolders : IDisposable
{
    private readonly Disposable _folderCleaner;

    public DisposableFolders(IReadOnlyList<string> paths, IExtendedLogger logger,
        IFileSystem fileSystem)
    {
        Paths = paths;
        _folderCleaner = new Disposable(() =>
        {
            foreach (var path in paths)
            {
                if (fileSystem.Directory.Exists(path))
                {
                    new DirectoryInfo(path).Delete(true);
                }
            }
        }, logger);
    }

    private IReadOnlyList<string> Paths { get; }

    public void Dispose()
    {
        _folderCleaner.Dispose();
    }

    public override string ToString() => Paths.ToString();
}
