/*
 * Collects diagnostic values in a tree of named scopes, each timing itself with a stopwatch
 * started at construction. Callers open child scopes with StartNewScope and add values with
 * first-write-wins semantics. Disposing a child folds its values into the parent under keys
 * prefixed with the child's name. Disposing the main scope drops its children instead. Every
 * disposed scope then clears its own values and releases its timer.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
    {
        private const string MainScopeName = "Main";
        private readonly ConcurrentDictionary<string, object> _scanMetadataCollection;
        private readonly ConcurrentDictionary<string, IScanMetadataCollectionScope> _childScopes = new();
        private Stopwatch _timer = new Stopwatch();
        private long _reportedMilliseconds;

        private ScanMetadataCollectionScope _parent;

        public ScanMetadataCollectionScope()
            : this(scopeName: MainScopeName, collectedValues: null, childScopes: null)
        {
        }

        [JsonConstructor]
        public ScanMetadataCollectionScope(
            string scopeName,
            IReadOnlyDictionary<string, object> collectedValues,
            IReadOnlyDictionary<string, IScanMetadataCollectionScope> childScopes)
        {
            ScopeName = scopeName;
            // A deserialized scope keeps its saved values, including any saved scopeMilliseconds,
            // which later reads keep increasing.
            _scanMetadataCollection = new ConcurrentDictionary<string, object>(collectedValues ?? Enumerable.Empty<KeyValuePair<string, object>>());

            if (childScopes != null)
            {
                foreach (var (key, value) in childScopes)
                {
                    AttachChild(value as ScanMetadataCollectionScope);
                }
            }

            _timer.Start();
        }

        public string ScopeName { get; }

        public IReadOnlyDictionary<string, object> CollectedValues => GetCollectedMetadata();

        public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes => ImmutableDictionary<string, IScanMetadataCollectionScope>.Empty.AddRange(_childScopes);

        /// <summary>
        /// Dispose children before reading their values from the parent. After this call the scope
        /// must not be read, because GetCollectedMetadata needs the timer.
        /// </summary>
        public void Dispose()
        {
            if (ScopeName != MainScopeName)
            {
                _parent?.MergeChild(this);
            }
            else
            {
                _childScopes.Clear();
            }

            _scanMetadataCollection.Clear();
            _timer.Stop();
            _timer = null;
        }

        private void MergeChild(ScanMetadataCollectionScope childScope)
        {
            foreach (var (key, value) in childScope.GetCollectedMetadata())
            {
                // A child named Restore with key count becomes Restore.count. TryAdd keeps any
                // value the parent already holds under that key.
                _scanMetadataCollection?.TryAdd($"{childScope.ScopeName}.{key}", value);
            }

            _childScopes.TryRemove(childScope.ScopeName, out _);
        }

        public IScanMetadataCollectionScope StartNewScope(string name)
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);

            var scopeName = name;
            ScanMetadataCollectionScope scope;
            // A new scope, with its own started timer, is built on every attempt. A taken name
            // gets the current millisecond appended, so Build can become Build_417, and
            // Build_417_418 if that is taken too.
            while (!_childScopes.TryAdd(scopeName, scope = new ScanMetadataCollectionScope(scopeName: scopeName, collectedValues: null, childScopes: null)))
            {
                scopeName = $"{scopeName}_{System.DateTime.Now.Millisecond}";
            }

            scope._parent = this;

            return scope;
        }

        private void AttachChild(ScanMetadataCollectionScope childScope)
        {
            var safeChildScopeName = childScope.ScopeName;

            while (!_childScopes.TryAdd(safeChildScopeName, childScope))
            {
                safeChildScopeName = $"{safeChildScopeName}_{System.DateTime.Now.Millisecond}";
                // On a name clash the child is rebuilt under the new name with its values and
                // children. The stored instance is therefore the copy, not the original.
                childScope = new ScanMetadataCollectionScope(safeChildScopeName, childScope._scanMetadataCollection, childScope?._childScopes);
            }

            childScope._parent = this;
            _childScopes.TryAdd(childScope.ScopeName, childScope);
        }

        public bool AddDiagnosticStringValue(string itemKey, object item)
        {
            // Stores the text form of the item. Like the other adders, it returns false and keeps
            // the old value when the key already exists.
            return _scanMetadataCollection.TryAdd(itemKey, item.ToString());
        }

        public bool AddDiagnosticBoolValue(string itemKey, bool item)
        {
            return _scanMetadataCollection.TryAdd(itemKey, item);
        }

        public bool AddDiagnosticNumericValue(string itemKey, double item)
        {
            return _scanMetadataCollection.TryAdd(itemKey, item);
        }

        public Dictionary<string, object> GetCollectedMetadata()
        {
            var scopeTime = _timer.ElapsedMilliseconds;
            // Only the time since the last read is added. Reads at 120 ms and at 300 ms store 120,
            // then 120 + 180 = 300.
            var addedTime = scopeTime - Interlocked.Exchange(ref _reportedMilliseconds, scopeTime);
            _scanMetadataCollection.AddOrUpdate("scopeMilliseconds", scopeTime, (string _, object existingValue) => (long)existingValue + addedTime);
            return _scanMetadataCollection.ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
