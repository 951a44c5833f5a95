/*
 * Keeps diagnostic scopes in an IScanContext under two keys, root and current, each boxed in a
 * PipelineContextValue. InitializeDiagnosticsScope must run first and points both keys at one new
 * root instance. CreateNewNestedScope starts a child of the current scope, wraps it in a
 * ScopeDecorator and makes it current; disposing that decorator makes its parent current again, so
 * nested using blocks behave as a stack.
 */
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.Diagnostics;

/// <summary>
/// Mutable holder for a value kept in the scan context; Value can be replaced in place.
/// </summary>
public sealed class PipelineContextValue<T>
{
    public PipelineContextValue(T value) => Value = value;

    public T Value { get; set; }

    /// <summary>
    /// Unwraps the holder with an explicit cast, e.g. (T)holder.
    /// </summary>
    public static explicit operator T(PipelineContextValue<T> @this) => @this.Value;
} 

/// <summary>
/// Provides extension methods for operations related to scan metadata collection.
/// </summary>
public static class ScanMetadataCollectionScopeExtensions
{
    /// <summary>
    /// Key of the root scope; only InitializeDiagnosticsScope writes it.
    /// </summary>
    private static readonly string ScanMetadataCollectionScopeKey = "IScanMetadataCollectionScope_INSTANCE";
    /// <summary>
    /// Key of the scope now collecting values; changed by CreateNewNestedScope and by
    /// ScopeDecorator.Dispose.
    /// </summary>
    private static readonly string CurrentScopeKey = "IScanMetadataCollectionScope_CURRENT_SCOPE";

    /// <summary>
    /// Extension method to initialize the diagnostic scope for metadata collection.
    /// </summary>
    public static void InitializeDiagnosticsScope<TScope>(this IScanContext @this) where TScope : IScanMetadataCollectionScope, new()
    {
        // A new TScope is built on every call, but GetOrAdd keeps existing entries, so a repeat
        // initialization leaves the earlier root and current scope in place and this instance
        // unused.
        var scanMetadataCollectionScope = new TScope();
        @this.GetOrAddContextValue(
            ScanMetadataCollectionScopeKey, 
            () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope)
        );
        @this.GetOrAddContextValue(
            CurrentScopeKey,
            () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope)
        );
    }

    /// <summary>
    /// Retrieves the root diagnostics scope for metadata collection.
    /// </summary>
    public static IScanMetadataCollectionScope GetRootDiagnosticsScope(this IScanContext @this) => 
        @this.GetContextValue<IScanMetadataCollectionScope>(ScanMetadataCollectionScopeKey);

    /// <summary>
    /// Creates a new nested scope for metadata collection.
    /// </summary>
    public static IScanMetadataCollectionScope CreateNewNestedScope(this IScanContext context, string scopeName)
    {
        // The add factory throws InvalidOperationException, so calling this before
        // InitializeDiagnosticsScope fails; otherwise the child comes from the current scope's
        // StartNewScope and the decorator records that scope as its parent.
        var pipelineContextValue = context.AddOrUpdateContextValue<PipelineContextValue<IScanMetadataCollectionScope>>(
            CurrentScopeKey, 
            () => throw new InvalidOperationException(),
            current => new PipelineContextValue<IScanMetadataCollectionScope>(
                new ScopeDecorator(current.Value.StartNewScope(scopeName), current.Value, context))
        );
        return pipelineContextValue.Value;
    }
    
    /// <summary>
    /// Retrieves the current diagnostics scope.
    /// </summary>
    public static IScanMetadataCollectionScope GetCurrentDiagnosticsScope(this IScanContext context) =>
        context.GetContextValue<IScanMetadataCollectionScope>(CurrentScopeKey);

    private sealed class ScopeDecorator : IScanMetadataCollectionScope
    {
        private readonly IScanMetadataCollectionScope _scanMetadataCollectionScopeImplementation;
        /// <summary>
        /// The scope that was current when this one was created; made current again on Dispose.
        /// </summary>
        private readonly IScanMetadataCollectionScope _parent;
        private readonly IScanContext _context;

        public ScopeDecorator(
            IScanMetadataCollectionScope scanMetadataCollectionScopeImplementation, 
            IScanMetadataCollectionScope parent, IScanContext context)
        {
            _scanMetadataCollectionScopeImplementation = scanMetadataCollectionScopeImplementation;
            _parent = parent;
            _context = context;
        }

        /// <summary>
        /// Restores the parent even if other scopes became current since, so disposing out of order
        /// sets current to this scope's parent; both factories write the parent, whether or not the
        /// key is still present.
        /// </summary>
        public void Dispose()
        {
            _scanMetadataCollectionScopeImplementation.Dispose();
            _context.AddOrUpdateContextValue<PipelineContextValue<IScanMetadataCollectionScope>>(
                CurrentScopeKey,
                () => new PipelineContextValue<IScanMetadataCollectionScope>(_parent),
                _ => new PipelineContextValue<IScanMetadataCollectionScope>(_parent));
        }

        public string ScopeName => _scanMetadataCollectionScopeImplementation.ScopeName;
        public IReadOnlyDictionary<string, object> CollectedValues => _scanMetadataCollectionScopeImplementation.CollectedValues;
        public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes => _scanMetadataCollectionScopeImplementation.ChildScopes;

        public IScanMetadataCollectionScope StartNewScope(string name) => _scanMetadataCollectionScopeImplementation.StartNewScope(name);

        public bool AddDiagnosticStringValue(string itemKey, object item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticStringValue(itemKey, item);

        public bool AddDiagnosticBoolValue(string itemKey, bool item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticBoolValue(itemKey, item);

        public bool AddDiagnosticNumericValue(string itemKey, double item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticNumericValue(itemKey, item);

        public Dictionary<string, object> GetCollectedMetadata() => _scanMetadataCollectionScopeImplementation.GetCollectedMetadata();
    }
}
