/*
 * Contract for gathering manifest files during a scan and reading them back.
 */
namespace Peldera.SourceResolver.ScaResolver.ManifestFiles;

public interface IManifestFilesContextProvider
{
    void AddManifest(ManifestFile manifestFile);

    IReadOnlyCollection<ManifestFile> GetManifests();
}
