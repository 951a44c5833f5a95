/*
 * Keeps temporary folders for later cleanup. AddFolder creates a DisposableFolder for a path at
 * once and stores it, and DisposeAll disposes each stored folder. DisposeAll does not clear the
 * list, so a later call disposes the same folders again.
 */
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
        IExtendedLogger logger)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }

    public void AddFolder(string path)
    {
        // Create runs when the folder is registered, before the folder is kept for DisposeAll.
        var folder = new DisposableFolder(path, _logger, _operatingSystemProvider).Create();
        _disposableFolders.Add(folder);
    }

    public void DisposeAll()
    {
        foreach (var disposableFolder in _disposableFolders)
        {
            disposableFolder.Dispose();
        }
    }
}
