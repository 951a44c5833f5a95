using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;

/// <summary>
/// Keeps the files an analyzer found for the scan (the lock files the quick analyzers read), as IStoreManifestFiles does for manifests.
/// </summary>
public interface IStoreScanFiles
{
    Task Store(string workingDirectory, IScanArguments scanArguments,
        IEnumerable<string> relativeFilePaths, ScanFilePattern additionalSupportedFilePatterns = null);
}
