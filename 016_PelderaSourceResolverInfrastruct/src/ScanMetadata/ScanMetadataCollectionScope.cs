/*
 * Collects diagnostic values in a tree of named scopes, each with its own stopwatch. StartNewScope
 * creates a child under a unique name. Disposing a child copies its values into its parent,
 * prefixed with the child's name, and removes it from the parent's children, while disposing the
 * scope named Main only drops its children. Each key can be written once, and every read of the
 * values also records the scope's elapsed milliseconds. The JSON constructor rebuilds the tree
 * from serialized values and children.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
{
    /// <summary>
    /// Dispose treats a scope with this name as the root.
    /// </summary>
    private const string MainScopeName = "Main";

    private readonly ConcurrentDictionary<string, IScanMetadataCollectionScope> _childScopes =
        new();

    private readonly ConcurrentDictionary<string, object> _scanMetadataCollection;
    /// <summary>
    /// Started in the constructor and set to null in Dispose, so GetCollectedMetadata cannot be
    /// used on a disposed scope.
    /// </summary>
    private Stopwatch _timer = new();
    /// <summary>
    /// Set by StartNewScope or AttachChild; it is null for the root and for unattached scopes, and
    /// in that case Dispose merges nothing.
    /// </summary>
    private ScanMetadataCollectionScope _parent;
    /// <summary>
    /// Holds the elapsed time at the previous metadata read, so the next read adds only the time
    /// since then.
    /// </summary>
    private long _lastScopeTime;

    public ScanMetadataCollectionScope() : this(MainScopeName, null, null)
    {
    }

    [JsonConstructor]
    public ScanMetadataCollectionScope(string scopeName, IReadOnlyDictionary<string, object> collectedValues,
        IReadOnlyDictionary<string, IScanMetadataCollectionScope> childScopes)
    {
        ScopeName = scopeName;
        // Copies the given values, or starts empty when none are given.
        _scanMetadataCollection = new ConcurrentDictionary<string, object>(collectedValues ??
                                                                           Enumerable
                                                                               .Empty<KeyValuePair<string, object>>());
        if (childScopes != null)
        {
            foreach (var (_, childScope) in childScopes)
            {
                // Each child is re-attached so that its parent link points here; the dictionary
                // keys are ignored and the child's own ScopeName is used instead.
                AttachChild(childScope as ScanMetadataCollectionScope);
            }
        }

        // Timing starts at construction, and this includes deserialized scopes, whose elapsed time
        // therefore restarts from zero.
        _timer.Start();
    }

    public string ScopeName { get; }

    public IReadOnlyDictionary<string, object> CollectedValues => GetCollectedMetadata();

    /// <summary>
    /// Returns a snapshot, so scopes added later do not appear in it.
    /// </summary>
    public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes =>
        ImmutableDictionary<string, IScanMetadataCollectionScope>.Empty.AddRange(_childScopes);

    public void Dispose()
    {
        // The root merges nowhere, so it only forgets its children; values of children that were
        // not disposed first are lost.
        if (ScopeName == MainScopeName)
        {
            _childScopes.Clear();
        }
        else
        {
            // The merge reads the child's stopwatch, so it must run before the stopwatch is
            // stopped and nulled below.
            _parent?.MergeChild(this);
        }

        _scanMetadataCollection.Clear();
        _timer.Stop();
        _timer = null;
    }

    private void MergeChild(ScanMetadataCollectionScope childScope)
    {
        // Reading the child's metadata stamps its final scopeMilliseconds, which arrives in the
        // parent as parse.scopeMilliseconds for a child named parse.
        foreach (var (key, metadata) in childScope.GetCollectedMetadata())
        {
            // TryAdd keeps any value already stored under the prefixed key.
            _scanMetadataCollection?.TryAdd($"{childScope.ScopeName}.{key}", metadata);
        }

        // Removes the child under its ScopeName, which matches the key used when it was added,
        // including any suffix added for a clash.
        _childScopes.TryRemove(childScope.ScopeName, out var _);
    }

    public IScanMetadataCollectionScope StartNewScope(string name)
    {
        Ensure.NotNullOrWhitespace(nameof(name), name);
        var scopeName = name;
        var scope = new ScanMetadataCollectionScope(scopeName, null, null);
        // On a name clash, the current time's millisecond is appended and the scope is rebuilt
        // under the new name, retrying until the add succeeds. Example: a second scope named
        // resolve may become resolve_412.
        while (!_childScopes.TryAdd(scopeName, scope))
        {
            scopeName = $"{scopeName}_{DateTime.Now.Millisecond}";
            scope = new ScanMetadataCollectionScope(scopeName, null, null);
        }

        // With the parent link set, disposing the returned scope merges it into this one.
        scope._parent = this;
        return scope;
    }

    private void AttachChild(ScanMetadataCollectionScope childScope)
    {
        var scopeName = childScope.ScopeName;
        // A clashing deserialized child is rebuilt under a suffixed name, with its values and its
        // own children carried into the new object.
        while (!_childScopes.TryAdd(scopeName, childScope))
        {
            scopeName = $"{scopeName}_{DateTime.Now.Millisecond}";
            childScope = new ScanMetadataCollectionScope(scopeName, childScope._scanMetadataCollection,
                childScope._childScopes);
        }

        childScope._parent = this;
        _childScopes.TryAdd(childScope.ScopeName, childScope);
    }

    /// <summary>
    /// Stores the item's text form, and a null item throws; like the other Add methods, it returns
    /// false without overwriting when the key already exists.
    /// </summary>
    public bool AddDiagnosticStringValue(string itemKey, object item)
    {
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

    /// <summary>
    /// Each call refreshes the scopeMilliseconds entry before copying, so both the returned
    /// dictionary and any parent merge include the time up to this read.
    /// </summary>
    public Dictionary<string, object> GetCollectedMetadata()
    {
        var scopeTime = _timer.ElapsedMilliseconds;
        // Atomically records this read's time and returns the previous one.
        var previousScopeTime = Interlocked.Exchange(ref _lastScopeTime, scopeTime);
        // Only the time elapsed since the previous read is added to any stored value. Example:
        // reads at 100 ms and then 150 ms store 150.
        _scanMetadataCollection.AddOrUpdate("scopeMilliseconds", scopeTime,
            (_, existingValue) => (long)existingValue + (scopeTime - previousScopeTime));
        // A plain copy, which later additions to the scope do not change.
        return _scanMetadataCollection.ToDictionary(x => x.Key, x => x.Value);
    }
}
