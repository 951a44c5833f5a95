using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils;

/// <summary>
/// Deletes every listed folder that exists, once. A failed delete does not stop the others; the
/// errors are thrown together at the end and Disposable logs them.
/// </summary>
public sealed class DisposableFolders : IDisposable
{
    private readonly Disposable _folderCleaner;

    public DisposableFolders(ICollection<string> paths, IExtendedLogger logger)
    {
        Paths = paths;
        _folderCleaner = new Disposable(() =>
        {
            var errors = new List<Exception>();
            foreach (var path in paths)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        new DirectoryInfo(path).Delete(true);
                    }
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }

            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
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
        return string.Join(", ", Paths);
    }
}
