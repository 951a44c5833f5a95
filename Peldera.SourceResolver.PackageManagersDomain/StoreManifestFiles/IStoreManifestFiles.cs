/*
 * Stores manifest files, given as relative paths under a working directory, using the scan
 * arguments. Extra supported file patterns are optional and default to null.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

public interface IStoreManifestFiles
{
    Task Store(string workingDirectory, IScanArguments scanArguments,
        IEnumerable<string> manifestFilesRelativePaths, ScanFilePattern additionalSupportedFilePatterns = null);
}
