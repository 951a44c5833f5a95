/*
 * Reads Unity package JSON under a base directory: the lock file as full entries, and the project
 * manifest or a package's package.json as name-to-version maps.
 */
using Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

namespace Peldera.SourceResolver.Unity.DependencyResolution;

public interface IUnityPackageManagerClient
{
    public Task<IDictionary<string, PackageLockDependencyEntry>> ResolveLock(string baseDirectory, string relativeFilePath);
    public Task<IDictionary<string, string>> Resolve(string baseDirectory, string relativeFilePath);
    
    public Task<IDictionary<string, string>> ResolveTransitive(string baseDirectory, string relativeFileName);
}
