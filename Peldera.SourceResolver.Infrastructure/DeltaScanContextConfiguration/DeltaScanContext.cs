/*
 * Mutable holder that exposes a DeltaScanInfo through IDeltaScanContext, starting from an empty,
 * non-null instance.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;

namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration
{
    public sealed class DeltaScanContext : IDeltaScanContext
    {
        public DeltaScanInfo DeltaScanInfo { get; set; }
        public DeltaScanContext()
        {
            DeltaScanInfo = new DeltaScanInfo();
        }
    }
}
