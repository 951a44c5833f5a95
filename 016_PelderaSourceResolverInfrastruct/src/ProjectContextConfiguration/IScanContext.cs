namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

/// <summary>
/// Abstraction over the scan context. It stores values of the pipeline execution context by key
/// for the project being scanned.
/// </summary>
public interface IScanContext
{
    string ProjectPath { get; }
    /// <summary>
    /// Values are keyed by string; the diagnostics scopes store PipelineContextValue wrappers under
    /// fixed keys.
    /// </summary>
    T GetOrAddContextValue<T>(string key, Func<T> valueFactory);
    T? GetContextValue<T>(string key);
    /// <summary>
    /// The value factory runs when the key is absent and the update factory when it is present; the
    /// result is stored and returned.
    /// </summary>
    T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory);
}
