/*
 * Collects diagnostic key-value metadata in a tree of named, timed scopes, built fresh or rebuilt
 * from JSON. The root is named "Main", and StartNewScope adds a child linked to its parent.
 * Disposing a child copies its values into the parent, prefixed with the child's name, and
 * unregisters the child. A scope's elapsed time is written as scopeMilliseconds whenever its
 * metadata is read.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
{
    private const string MainScopeName = "Main";
    private readonly ConcurrentDictionary<string, object> _scanMetadataCollection;
    private readonly ConcurrentDictionary<string, IScanMetadataCollectionScope> _childScopes =
        new ConcurrentDictionary<string, IScanMetadataCollectionScope>();

    private ScanMetadataCollectionScope? _parent;

    private System.Diagnostics.Stopwatch? _timer = new System.Diagnostics.Stopwatch();
    private long _lastScopeTime;

    public ScanMetadataCollectionScope() : this(MainScopeName, null, null)
    {
    }

    [JsonConstructor]
    public ScanMetadataCollectionScope(
        string scopeName,
        IReadOnlyDictionary<string, object>? collectedValues,
        IReadOnlyDictionary<string, IScanMetadataCollectionScope>? childScopes)
    {
        ScopeName = scopeName;
        _scanMetadataCollection =
            new ConcurrentDictionary<string, object>(collectedValues ?? Enumerable.Empty<KeyValuePair<string, object>>());


        if (childScopes != null)
        {
            foreach (var (_, scope) in childScopes)
            {
                AttachChild(scope as ScanMetadataCollectionScope);
            }
        }

        _timer.Start();
    }

    public string ScopeName { get; }

    public IReadOnlyDictionary<string, object> CollectedValues => GetCollectedMetadata();

    public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes => _childScopes.ToImmutableDictionary();

    /// <summary>
    /// Disposing Main drops its children without merging them, while any other scope merges into
    /// its parent first. Afterwards the values are cleared and the timer removed, so this scope's
    /// metadata has to be read before Dispose.
    /// </summary>
    public void Dispose()
    {
        if (ScopeName == MainScopeName)
        {
            _childScopes.Clear();
        }
        else
        {
            _parent?.MergeChild(this);
        }

        _scanMetadataCollection.Clear();
        _timer!.Stop();
        _timer = null;
    }

    private void MergeChild(ScanMetadataCollectionScope childScope)
    {
        foreach (var (childName, value) in childScope.GetCollectedMetadata())
        {
            // TryAdd keeps any value the parent already has. A child "fetch" with key "size"
            // becomes "fetch.size" in the parent, alongside "fetch.scopeMilliseconds".
            _scanMetadataCollection?.TryAdd($"{childScope.ScopeName}.{childName}", value);
        }

        _childScopes.TryRemove(childScope.ScopeName, out var _);
    }

    public IScanMetadataCollectionScope StartNewScope(string name)
    {
        Ensure.NotNullOrWhitespace(nameof(name), name);

        var scopeName = name;
        var res = new ScanMetadataCollectionScope(scopeName, null, null);
        // On a name clash the current millisecond is appended and the add is retried, so a second
        // "fetch" may become "fetch_347".
        while (!_childScopes.TryAdd(scopeName, res))
        {
            scopeName = $"{scopeName}_{DateTime.Now.Millisecond}";
            res = new ScanMetadataCollectionScope(scopeName, null, null);
        }

        res._parent = this;
        return res;
    }

    private void AttachChild(ScanMetadataCollectionScope childScope)
    {
        var childScopeName = childScope.ScopeName;
        while (!_childScopes.TryAdd(childScopeName, childScope))
        {
            childScopeName = $"{childScopeName}_{DateTime.Now.Millisecond}";
            // A clashing deserialized child is replaced by a new scope that has the same values
            // and children under the new name.
            childScope = new ScanMetadataCollectionScope(childScopeName, childScope._scanMetadataCollection, childScope._childScopes);
        }

        childScope._parent = this;
        _childScopes.TryAdd(childScope.ScopeName, childScope);
    }

    /// <summary>
    /// Stores the value's string form. Like the other Add methods, it returns false and changes
    /// nothing when the key already exists.
    /// </summary>
    public bool AddDiagnosticStringValue(string itemKey, object item) =>
        _scanMetadataCollection.TryAdd(itemKey, item.ToString());

    public bool AddDiagnosticBoolValue(string itemKey, bool item) =>
        _scanMetadataCollection.TryAdd(itemKey, item);

    public bool AddDiagnosticNumericValue(string itemKey, double item) =>
        _scanMetadataCollection.TryAdd(itemKey, item);

    public Dictionary<string, object> GetCollectedMetadata()
    {
        var scopeTime = _timer!.ElapsedMilliseconds;
        // scopeMilliseconds grows by the time since the previous read. Reads at 40 ms and then 100
        // ms store 40, then 40 + 100 - 40 = 100. A value of 500 loaded from JSON becomes 510 at a
        // first read at 10 ms.
        var previousScopeTime = Interlocked.Exchange(ref _lastScopeTime, scopeTime);
        _scanMetadataCollection.AddOrUpdate("scopeMilliseconds", scopeTime, (_, existingValue) => ((long) existingValue + scopeTime - previousScopeTime));

        return _scanMetadataCollection.ToDictionary(x => x.Key, x => x.Value);
    }
}
