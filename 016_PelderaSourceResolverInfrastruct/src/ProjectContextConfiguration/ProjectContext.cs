/*
 * Holds per-project state: the root path, the scan arguments, and a thread-safe store of arbitrary
 * values by key. Values are created lazily through factories and read back typed through
 * TryConvert, which also unwraps PipelineContextValue wrappers. The constructor opens a
 * diagnostics scope on the new context. Dispose runs only once; it removes each stored value and
 * disposes those that are IDisposable.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public sealed class ProjectContext : IProjectContext
{
    private readonly ConcurrentDictionary<string, object> _contextValues = new ConcurrentDictionary<string, object>();

    /// <summary>
    /// 0 means live. Dispose atomically sets it to 1, so a second or concurrent call returns early.
    /// </summary>
    private int _isDisposedWhenNotZero;

    public ProjectContext(string rootProjectPath, ScanArguments scanArguments)
    {
        ProjectPath = rootProjectPath;
        ScanArguments = scanArguments;

        this.InitializeDiagnosticsScope<ScanMetadataCollectionScope>();
    }

    public string ProjectPath { get; }

    public ScanArguments ScanArguments { get; }

    public T GetOrAddContextValue<T>(string key, [InstantHandle] Func<T> valueFactory)
    {
        // Under contention valueFactory may run more than once, but every caller gets back the
        // single value that was stored.
        return TryConvert<T>(key, _contextValues.GetOrAdd(key, _ => valueFactory()));
    }

    public T AddOrUpdateContextValue<T>(string key, [InstantHandle] Func<T> valueFactory, [InstantHandle] Func<T, T> updateFactory)
    {
        return TryConvert<T>(key, _contextValues.AddOrUpdate(
            key,
            _ => valueFactory(),
            (keyParam, current) => updateFactory(TryConvert<T>(keyParam, current))
        ));
    }

    public T GetContextValue<T>(string key)
    {
        // A missing key throws KeyNotFoundException here rather than returning a default.
        object contextValue = _contextValues[key];
        return TryConvert<T>(key, contextValue);
    }

    /// <summary>
    /// A PipelineContextValue&lt;T&gt; is unwrapped before the plain type check. Any other mismatch
    /// throws InvalidCastException naming the key and the target type.
    /// </summary>
    private static T TryConvert<T>(string key, object contextValue) =>
        contextValue switch
        {
            PipelineContextValue<T> context => context.Value,
            T result => result,
            _ => throw new InvalidCastException(
                $"Context value {contextValue} matching the {key} key cannot be converted into {typeof(T)} type")
        };

    public void Deconstruct(out string projectPath, out ScanArguments scanArguments)
    {
        projectPath = ProjectPath;
        scanArguments = ScanArguments;
    }

    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
        {
            return;
        }

        foreach (string key in _contextValues.Keys)
        {
            if (_contextValues.TryRemove(key, out object? removedValue) && removedValue is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
