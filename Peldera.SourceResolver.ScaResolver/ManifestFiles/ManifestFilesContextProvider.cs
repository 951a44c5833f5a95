/*
 * Keeps collected manifests in a list held by an AsyncLocal, so asynchronous flows that inherit
 * the constructing context share that one list.
 */
namespace Peldera.SourceResolver.ScaResolver.ManifestFiles;

internal sealed class ManifestFilesContextProvider : IManifestFilesContextProvider
{
    /// <summary>
    /// The list is assigned once, in the context that builds this object; AddManifest mutates that
    /// same list rather than replacing it.
    /// </summary>
    private readonly AsyncLocal<List<ManifestFile>> _manifestFiles = new() {Value = []};

    public void AddManifest(ManifestFile manifestFile)
    {
        _manifestFiles.Value.Add(manifestFile);
    }

    public IReadOnlyCollection<ManifestFile> GetManifests()
    {
        return _manifestFiles.Value;
    }
}
