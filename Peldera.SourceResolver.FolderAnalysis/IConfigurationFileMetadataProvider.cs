using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using System.Collections.ObjectModel;

namespace Peldera.SourceResolver.FolderAnalysis;

/// <summary>
/// Provides services for storing and retrieving configuration file metadata
/// </summary>
public interface IConfigurationFileMetadataProvider
{
    /// <summary>
    /// Registers metadata for a configuration file.
    /// </summary>
    /// <param name="destinationPath">The path of the configuration file</param>
    /// <param name="metadata">The metadata for the configuration file.</param>
    void RegisterMetadata(string destinationPath, FileMetadata metadata);

    /// <summary>
    /// Returns all registered file metadata.
    /// </summary>
    /// <returns>A read-only dictionary of all file metadata</returns>
    ReadOnlyDictionary<string, FileMetadata> GetAllMetadata();
}
