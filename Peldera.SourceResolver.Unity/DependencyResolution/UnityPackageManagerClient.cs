/*
 * Reads Unity package JSON through IFileSystem and deserializes it with System.Text.Json into the
 * model classes. The manifest and package.json readers return an empty map when the file is
 * missing or the JSON yields no dependencies object. The lock reader opens its file without an
 * existence check, so the resolver calls it only when the options say a lock file exists.
 */
using System.IO.Abstractions;
using System.Text.Json;
using Peldera.SourceResolver.Unity.DependencyResolution.Models;
using Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;


namespace Peldera.SourceResolver.Unity.DependencyResolution;

public sealed class UnityPackageManagerClient : IUnityPackageManagerClient
{
    private readonly IFileSystem _fileSystem;

    public UnityPackageManagerClient(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }
    
    public Task<IDictionary<string, string>> Resolve(string baseDirectory, string relativeFilePath)
    {
        return ResolveManifest(baseDirectory, relativeFilePath);
    }

    public async Task<IDictionary<string, string>> ResolveTransitive(string baseDirectory,
        string relativeFileName)
    {
        var result = new Dictionary<string, string>();
        var packageModelPath = _fileSystem.Path.Combine(baseDirectory, relativeFileName);

        if (!_fileSystem.File.Exists(packageModelPath))
        {
            return result;
        }
        
        await using var content = _fileSystem.File.OpenRead(packageModelPath);
        var packageModel = await JsonSerializer.DeserializeAsync<PackageModel>(content);
        // If the JSON is the literal null, or sets "dependencies" to null, the caller still gets
        // an empty map rather than null.
        return packageModel?.Dependencies ?? result;
    }

    private async Task<IDictionary<string, string>> ResolveManifest(string baseDirectory, string relativeFilePath)
    {
        var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        IDictionary<string, string> packages = new Dictionary<string, string>();

        if (!_fileSystem.File.Exists(manifestFilePath))
        {
            return packages;
        }

        await using var fileReader = _fileSystem.File.OpenRead(manifestFilePath);
        var unityDependencies = await JsonSerializer.DeserializeAsync<UnityDependencies>(fileReader);
        // Same fallback as ResolveTransitive, so ProcessManifest can always enumerate the result.
        return unityDependencies?.Dependencies ?? packages;
    }
    
    public async Task<IDictionary<string, PackageLockDependencyEntry>> ResolveLock(string baseDirectory,
        string relativeFilePath)
    {
        // Path.Combine returns the second path when it is rooted, so the absolute lock path built
        // by the analyzer passes through unchanged.
        await using var fileReader = _fileSystem.File.OpenRead(_fileSystem.Path.Combine(baseDirectory, relativeFilePath));
        var packageLock = await JsonSerializer.DeserializeAsync<PackageLock>(fileReader);
        return packageLock?.Dependencies ?? new Dictionary<string, PackageLockDependencyEntry>();
    }
}
