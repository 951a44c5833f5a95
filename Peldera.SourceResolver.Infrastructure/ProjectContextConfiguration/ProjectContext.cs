/*
 * Holds one project's scan state: the project path, temporary files path, scan arguments and
 * private dependency info, plus a concurrent key-value store. Typed get, get-or-add and
 * add-or-update methods read that store, and every read goes through TryConvert. Dispose runs at
 * most once and disposes any stored value that implements IDisposable.
 */
using System.Collections.Concurrent;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public sealed class ProjectContext : IProjectContext, IScanContext, IDisposable
{
    /// <summary>
    /// Values are kept as object, so each typed accessor must convert them back before returning
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _contextValues = new();

    /// <summary>
    /// Set to 1 by the first Dispose call through Interlocked, so any later call returns at once.
    /// </summary>
    private int _isDisposedWhenNotZero = 0;

    public ProjectContext(
        string rootProjectPath,
        string temporaryFilesPath,
        IScanArguments scanArguments,
        IPrivateDependencyInfo privateDependencyInfo)
    {
        ProjectPath = rootProjectPath;
        ScanArguments = scanArguments;
        TemporaryFilesPath = temporaryFilesPath;
        PrivateDependencyInfo = privateDependencyInfo;
        this.InitializeDiagnosticsScope<ScanMetadataCollectionScope>();
    }

    public string ProjectPath { get; }

    /// <summary>
    /// The path to raw data for snippet scan and R&D OSA DB. <br />
    /// Includes an internal execution ID to avoid conflicts with parallel executions.
    /// </summary>
    public string TemporaryFilesPath { get; }

    public IScanArguments ScanArguments { get; }

    public IPrivateDependencyInfo PrivateDependencyInfo { get; }

    /// <summary>
    /// Throws KeyNotFoundException when the key was never added, and InvalidCastException when the
    /// stored value has another type.
    /// </summary>
    public T GetContextValue<T>(string key)
    {
        return TryConvert<T>(key, _contextValues[key]);
    }

    /// <summary>
    /// Under contention the dictionary may run the factory more than once, so it should have no
    /// side effects.
    /// </summary>
    public T GetOrAddContextValue<T>(string key, Func<T> valueFactory)
    {
        return TryConvert<T>(key, _contextValues.GetOrAdd(key, _ => valueFactory()!));
    }

    /// <summary>
    /// The current value is converted to T before updateFactory sees it, so a stored value of
    /// another type throws inside the update.
    /// </summary>
    public T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory)
    {
        return TryConvert<T>(key,
             _contextValues.AddOrUpdate(key, _ => valueFactory()!, (keyParam, current) =>
                updateFactory(TryConvert<T>(keyParam, current))!));
    }

    private static T TryConvert<T>(string key, object contextValue)
    {
        // A context value may be stored as a PipelineContextValue, if so we extract it
        if (contextValue is PipelineContextValue<T> pipelineValue)
        {
            return pipelineValue.Value;
        }

        if (contextValue is T convertedContextValue)
        {
            return convertedContextValue;
        }

        throw new InvalidCastException(
            $"Context value {contextValue} matching the {key} key cannot be converted into {typeof(T)} type");
    }

    public void Deconstruct(out string projectPath, out IScanArguments scanArguments)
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

        foreach (var key in _contextValues.Keys.ToList())
        {
            if (_contextValues.TryRemove(key, out var value))
            {
                (value as IDisposable)?.Dispose();
            }
        }
    }
}
