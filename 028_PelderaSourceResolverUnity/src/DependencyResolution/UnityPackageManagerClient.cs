using System.Text.Json;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Unity.DependencyResolution.Models;
using Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

namespace Peldera.SourceResolver.Unity.DependencyResolution;

/// <summary> Reads Unity UPM manifest, lock and transitive package files from disk. </summary>
public sealed class UnityPackageManagerClient : IUnityPackageManagerClient
{
    private readonly IFileSystem _fileSystem;

    /// <summary> Initializes a new instance of the <see cref="UnityPackageManagerClient"/> class. </summary>
    public UnityPackageManagerClient(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary> Resolves dependencies declared directly in the manifest.json file. </summary>
    public Task<IDictionary<string, string>> Resolve(string baseDirectory, string relativeFilePath)
    {
        return ResolveManifest(baseDirectory, relativeFilePath);
    }

    /// <summary> Resolves dependencies declared by transitive package.json files (for example: com.unity.2d.animation). </summary>
    public async Task<IDictionary<string, string>> ResolveTransitive(string baseDirectory, string relativeFileName)
    {
        var result = new Dictionary<string, string>();
        var fileName = Path.Combine(baseDirectory, relativeFileName);
        if (!_fileSystem.FileExists(fileName))
        {
            return result;
        }

        await using var content = _fileSystem.OpenRead(fileName);

        var transitiveManifest = await JsonSerializer.DeserializeAsync<PackageModel>(content);
        return transitiveManifest?.Dependencies ?? result;
    }

    private async Task<IDictionary<string, string>> ResolveManifest(string baseDirectory, string relativeFilePath)
    {
        var fileName = Path.Combine(baseDirectory, relativeFilePath);
        IDictionary<string, string> packages = new Dictionary<string, string>();

        if (!_fileSystem.FileExists(fileName))
        {
            return packages;
        }

        await using var fileReader = _fileSystem.OpenRead(fileName);
        var deserialized = await JsonSerializer.DeserializeAsync<UnityDependencies>(fileReader);

        return deserialized?.Dependencies ?? packages;
    }

    /// <summary> Resolves dependencies from packages-lock.json keyed by package name. </summary>
    public async Task<IDictionary<string, PackageLockDependencyEntry>> ResolveLock(string baseDirectory,
        string relativeFilePath)
    {
        await using var readStream = _fileSystem.OpenRead(Path.Combine(baseDirectory, relativeFilePath));
        var content = await JsonSerializer.DeserializeAsync<PackageLock>(readStream);

        return content?.Dependencies ?? new Dictionary<string, PackageLockDependencyEntry>();
    }
}
