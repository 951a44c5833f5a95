/*
 * Keeps one delta-scan context per asynchronous flow through AsyncLocal, so concurrent scans that
 * share this provider see separate contexts.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration
{
    [ExcludeFromCodeCoverage]
    public sealed class DeltaScanContextProvider : IDeltaScanContextProvider
    {
        private readonly AsyncLocal<IDeltaScanContext> _deltaScanContext;
        public DeltaScanContextProvider()
        {
            _deltaScanContext = new AsyncLocal<IDeltaScanContext>();
        }
        /// <summary>
        /// Returns null when neither setter ran in this flow or a parent flow; the null-forgiving
        /// operator only silences the compiler.
        /// </summary>
        public IDeltaScanContext GetDeltaScanContext() => _deltaScanContext.Value!;

        public void SetDeltaScanContext(IDeltaScanContext deltaScanContext) => _deltaScanContext.Value = deltaScanContext;
        /// <summary>
        /// Run this before work branches into child tasks, because a value set inside a child flow
        /// does not reach the caller.
        /// </summary>
        public void InitializeDeltaScanContext() => _deltaScanContext.Value = new DeltaScanContext();
    }
}
