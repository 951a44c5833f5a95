using Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

namespace Peldera.SourceResolver.Unity.DependencyResolution;

/// <summary> Client for reading Unity UPM files (manifest, lock and transitive packages). </summary>
public interface IUnityPackageManagerClient
{
    /// <summary> Resolves the lock file and returns its dependencies keyed by package name. </summary>
    Task<IDictionary<string, PackageLockDependencyEntry>> ResolveLock(string baseDirectory, string relativeFilePath);

    /// <summary> Resolves dependencies declared directly in the manifest.json file. </summary>
    Task<IDictionary<string, string>> Resolve(string baseDirectory, string relativeFilePath);

    /// <summary> Resolves dependencies declared by a transitive package.json. </summary>
    Task<IDictionary<string, string>> ResolveTransitive(string baseDirectory, string packagesDirectory);
}
