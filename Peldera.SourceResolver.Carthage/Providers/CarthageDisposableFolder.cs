/*
 * Keeps the folders created through DisposableFolder so they can be disposed together later. Each
 * AddFolder call creates its folder at once, and DisposeAll disposes every folder recorded so far.
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Carthage.Providers;

public sealed class CarthageDisposableFolder : ICarthageDisposableFolder
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IExtendedLogger _logger;

    private IList<DisposableFolder> _disposableFolders = new List<DisposableFolder>();

    public CarthageDisposableFolder(
        IOperatingSystemProvider operatingSystemProvider,
        IExtendedLogger logger
        )
    {
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }

    public void AddFolder(string path)
    {
        var disposableFolder = new DisposableFolder(path, _logger, _operatingSystemProvider).Create();
        _disposableFolders.Add(disposableFolder);
    }

    public void DisposeAll()
    {
        // The list is not cleared afterwards, so a second DisposeAll call calls Dispose on the
        // same folders again.
        foreach (var disposableFolder in _disposableFolders)
        {
            disposableFolder.Dispose();
        }
    }
}
