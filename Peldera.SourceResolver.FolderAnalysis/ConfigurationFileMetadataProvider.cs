using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using System.Collections.ObjectModel;

namespace Peldera.SourceResolver.FolderAnalysis;

/// <summary>
/// Provides storage and retrieval of metadata for package versions
/// extracted from configuration files such as .nuspec, .csproj, or .dcproj.
/// </summary>
public sealed class ConfigurationFileMetadataProvider : IConfigurationFileMetadataProvider
{
    private readonly Dictionary<string, FileMetadata> _metadata = [];

    /// <summary>
    /// Registers metadata extracted from a configuration file, making it available for further processing.
    /// </summary>
    /// <param name="destinationPath">The path of the configuration file</param>
    /// <param name="metadata">The metadata extracted from the configuration file.</param>
    public void RegisterMetadata(string destinationPath, FileMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(destinationPath);
        ArgumentNullException.ThrowIfNull(metadata);

        _metadata.TryAdd(destinationPath, metadata);
    }

    /// <summary>
    /// Retrieves all registered metadata as a read-only dictionary.
    /// </summary>
    /// <returns>A read-only dictionary containing all registered metadata, keyed by destination path.</returns>
    public ReadOnlyDictionary<string, FileMetadata> GetAllMetadata()
    {
        return _metadata.AsReadOnly();
    }
}
