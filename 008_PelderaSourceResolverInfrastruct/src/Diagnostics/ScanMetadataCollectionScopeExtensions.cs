/*
 * Keeps a root diagnostics scope and a current scope in the scan context, and lets code open
 * nested scopes that restore the previous current scope when disposed. InitializeDiagnosticsScope
 * stores one new scope under both keys. CreateNewNestedScope asks the current scope for a child,
 * wraps it in ScopeDecorator and makes that wrapper the current scope. Disposing the wrapper puts
 * its parent back. Nested scopes therefore behave as a stack and should be disposed in reverse
 * order of creation.
 */
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.Diagnostics;

public static class ScanMetadataCollectionScopeExtensions
{
    /// <summary>
    /// Two separate keys are used: the root entry is only read after initialization, while the
    /// current-scope entry is replaced as scopes open and close.
    /// </summary>
    private static readonly string ScanMetadataCollectionScopeKey = $"{nameof(IScanMetadataCollectionScope)}_INSTANCE";
    private static readonly string CurrentScopeKey = $"{nameof(IScanMetadataCollectionScope)}_CURRENT_SCOPE";

    public static void InitializeDiagnosticsScope<TScope>(this IScanContext @this) where TScope : IScanMetadataCollectionScope, new()
    {
        TScope scanMetadataCollectionScope = new TScope();
        @this.GetOrAddContextValue(ScanMetadataCollectionScopeKey, () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope));
        // The same instance goes under both keys, so before any nesting the current scope is the
        // root itself.
        @this.GetOrAddContextValue(CurrentScopeKey, () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope));
    }

    public static IScanMetadataCollectionScope GetRootDiagnosticsScope(this IScanContext @this)
    {
        return @this.GetContextValue<IScanMetadataCollectionScope>(ScanMetadataCollectionScopeKey);
    }

    public static IScanMetadataCollectionScope CreateNewNestedScope(this IScanContext context, string scopeName)
    {
        // The add branch throws, so calling this before InitializeDiagnosticsScope fails with
        // InvalidOperationException. Otherwise the current scope's child is wrapped with the
        // current scope as its parent, and the wrapper is both stored and returned. Example: from
        // root R, nesting A and then B makes DA (parent R) current, then DB (parent DA). Disposing
        // DB restores DA, and disposing DA restores R.
        return context.AddOrUpdateContextValue(CurrentScopeKey,
            () => throw new InvalidOperationException(),
            current => new PipelineContextValue<IScanMetadataCollectionScope>(new ScopeDecorator(current.Value.StartNewScope(scopeName), current.Value, context))).Value;
    }

    public static IScanMetadataCollectionScope GetCurrentDiagnosticsScope(this IScanContext context)
    {
        return context.GetContextValue<IScanMetadataCollectionScope>(CurrentScopeKey);
    }

    /// <summary>
    /// Forwards every member to the wrapped child scope; only Dispose adds behaviour.
    /// </summary>
    private sealed class ScopeDecorator : IScanMetadataCollectionScope
    {
        private readonly IScanMetadataCollectionScope _scanMetadataCollectionScopeImplementation;
        private readonly IScanMetadataCollectionScope _parent;
        private readonly IScanContext _context;

        public ScopeDecorator(IScanMetadataCollectionScope scanMetadataCollectionScopeImplementation, IScanMetadataCollectionScope parent, IScanContext context)
        {
            _scanMetadataCollectionScopeImplementation = scanMetadataCollectionScopeImplementation;
            _parent = parent;
            _context = context;
        }

        public void Dispose()
        {
            _scanMetadataCollectionScopeImplementation.Dispose();
            // Runs after the child is disposed and sets the current scope to this wrapper's
            // parent, whether or not the key is still present.
            _context.AddOrUpdateContextValue(CurrentScopeKey,
                () => new PipelineContextValue<IScanMetadataCollectionScope>(_parent),
                _ => new PipelineContextValue<IScanMetadataCollectionScope>(_parent));
        }

        public string ScopeName => _scanMetadataCollectionScopeImplementation.ScopeName;
        public IReadOnlyDictionary<string, object> CollectedValues => _scanMetadataCollectionScopeImplementation.CollectedValues;
        public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes=> _scanMetadataCollectionScopeImplementation.ChildScopes;
        public IScanMetadataCollectionScope StartNewScope(string name) => _scanMetadataCollectionScopeImplementation.StartNewScope(name);
        public bool AddDiagnosticStringValue(string itemKey, object item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticStringValue(itemKey, item);
        public bool AddDiagnosticBoolValue(string itemKey, bool item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticBoolValue(itemKey, item);
        public bool AddDiagnosticNumericValue(string itemKey, double item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticNumericValue(itemKey, item);
        public Dictionary<string, object> GetCollectedMetadata() => _scanMetadataCollectionScopeImplementation.GetCollectedMetadata();

    }
}
