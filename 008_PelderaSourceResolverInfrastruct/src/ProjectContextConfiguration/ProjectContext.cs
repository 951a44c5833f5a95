/*
 * Holds the state of one project scan: its root path, scan arguments, private dependency info and
 * a thread-safe store of values keyed by string. Stored values are read back through TryConvert,
 * which accepts either the value itself or a PipelineContextValue wrapper of the requested type.
 * Dispose runs only once, empties the store and disposes each stored value that is disposable.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    [PublicAPI]
    public sealed class ProjectContext : IProjectContext
    {
        // ReSharper disable once UnaccessedField.Local
        // Paired with Interlocked
        private int _isDisposedWhenNotZero;
        private readonly ConcurrentDictionary<string, object> _contextValues = new ConcurrentDictionary<string, object>();

        public ProjectContext(
            string rootProjectPath,
            ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo)
        {
            ProjectPath = rootProjectPath;
            ScanArguments = scanArguments;
            PrivateDependencyInfo = privateDependencyInfo;
            this.InitializeDiagnosticsScope<ScanMetadataCollectionScope>();
        }

        public string ProjectPath { get; }
        public ScanArguments ScanArguments { get; }
        public IPrivateDependencyInfo PrivateDependencyInfo { get; }

        public T GetOrAddContextValue<T>(
            string key,
            Func<T> valueFactory)
        {
            // Under contention, ConcurrentDictionary may call the factory more than once for the
            // same key, but only one result is stored and returned to all callers.
            var valueObj = _contextValues.GetOrAdd(key, _ =>
            {
                return valueFactory();
            });

            return TryConvert<T>(key, valueObj);
        }

        public T AddOrUpdateContextValue<T>(
            string key,
            Func<T> valueFactory,
            Func<T, T> updateFactory)
        {
            // The update delegate may likewise run more than once if another thread changes the
            // value meanwhile, so any side effects in it can repeat.
            var valueObj = _contextValues.AddOrUpdate(
                key,
                _ => valueFactory(),
                (keyParam, current) =>
                {
                    return updateFactory(TryConvert<T>(keyParam, current));
                });

            return TryConvert<T>(key, valueObj);
        }

        public T GetContextValue<T>(string key)
        {
            // A missing key throws KeyNotFoundException rather than returning a default.
            var contextValue = _contextValues[key];

            return TryConvert<T>(key, contextValue);
        }

        private static T TryConvert<T>(string key, object contextValue)
        {
            // A context value may be stored as a PipelineContextValue, if so we extract it
            var pipelineValue = contextValue as PipelineContextValue<T>;

            // The wrapper is checked first, so a PipelineContextValue<T> yields its inner value. A
            // value of any other type, including null, ends in an InvalidCastException.
            if (pipelineValue is { })
            {
                return pipelineValue.Value;
            }

            if (contextValue is T validValue)
            {
                return validValue;
            }

            // Else
            throw new InvalidCastException(
                $"Context value {contextValue} matching the {key} key cannot be converted into {typeof(T)} type");
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter",
            Justification = "Needed for Deconstruct")]
        public void Deconstruct(out string projectPath, out ScanArguments scanArguments)
        {
            projectPath = ProjectPath;
            scanArguments = ScanArguments;
        }

        public void Dispose()
        {
            // The compare-exchange lets only the first caller, on any thread, proceed; later calls
            // return at once.
            if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
            {
                // Already disposed
                return;
            }

            // Keys are copied to a list first, and each value is disposed only if this call
            // removed it.
            foreach (var key in _contextValues.Keys.ToList())
            {
                if (_contextValues.TryRemove(key, out var value) && value is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
