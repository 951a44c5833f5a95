/*
 * Records counts and result statuses as metrics, either overall or tagged with a manifest file and
 * its package manager.
 */
namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public interface IResultsDataCollector
{
    void CollectSimpleCounter(string metricName, int value);

    void CollectCounterForManifestFile(string metricName, string manifestFile, int value,
        string packageManager);

    void CollectResultStatusForManifestFile(string metricName, string manifestFile, string status,
        string message, string packageManager);
}
