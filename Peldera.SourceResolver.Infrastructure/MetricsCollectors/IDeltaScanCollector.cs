/*
 * Records metrics describing one delta scan from its DeltaScanInfo.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    public interface IDeltaScanCollector
    {
        void CollectDeltaScanMetrics(DeltaScanInfo deltaScanInfo);
    }
}
