/*
 * Deletes a list of directories, with their contents, on the first dispose. Each path is tried in
 * turn, a missing one is skipped, and one failure does not stop the rest. All failures are
 * gathered into an AggregateException, which the wrapping Disposable catches and logs.
 */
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
        // The delete closure captures the list and file system, so the paths are read when Dispose
        // runs, not at construction.
        _folderCleaner = new Disposable(() =>
        {
            var errors = new List<Exception>();
            foreach (var path in paths)
            {
                try
                {
                    if (fileSystem.Directory.Exists(path))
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
                // Thrown only so the collected errors reach the wrapping Disposable's warning log.
                throw new AggregateException(errors);
            }
        }, logger);
    }

    private IReadOnlyList<string> Paths { get; }

    public void Dispose()
    {
        _folderCleaner.Dispose();
    }

    /// <summary>
    /// Lists the paths separated by commas, for example "/tmp/a, /tmp/b".
    /// </summary>
    public override string ToString() => string.Join(", ", Paths);
}
