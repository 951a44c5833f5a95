namespace Peldera.SourceResolver.Infrastructure.Diagnostics;

/// <summary>
/// Represents a scope for collecting scan metadata.
/// </summary>
public interface IScanMetadataCollectionScope : IDisposable
{
    string ScopeName { get; }
    IReadOnlyDictionary<string, object> CollectedValues { get; }
    IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes { get; }

    /// <summary>
    /// Returns a child scope; disposing it ends that child's collection.
    /// </summary>
    IScanMetadataCollectionScope StartNewScope(string name);

    bool AddDiagnosticStringValue(string itemKey, object item);

    bool AddDiagnosticBoolValue(string itemKey, bool item);

    bool AddDiagnosticNumericValue(string itemKey, double item);

    /// <summary>
    /// Serialization of internal collected metadata state at given scope to <code>Dictionary string object</code>
    /// instance. We need this instance because some loggers (e.g. Azure based) aren't capable of serializing
    /// runtime classes.
    /// This method is called at the actual point of logging and serializes all metadata collected at this scope
    /// and its all subordinated child scopes to single container.
    /// </summary>
    Dictionary<string, object> GetCollectedMetadata();
}
