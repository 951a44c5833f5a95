/*
 * Turns one DeltaScanInfo into metrics sent through the extended logger. For each package-manager
 * entry it sends a count metric and an elapsed-time metric, then it sends the same pair once more
 * for the scan as a whole. Every metric carries the tenant, project and scan id together with the
 * potential-delta, delta, reference-scan and fixed-versions values rendered with ToString, so
 * counts and timings can be sliced by the same dimensions. Nothing is kept between calls; the
 * collector holds only the logger.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.DeltaScan;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public sealed class DeltaScanCollector : IDeltaScanCollector
{
    private readonly IExtendedLogger _logger;

    public DeltaScanCollector(IExtendedLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The per-manager metrics are sent before the scan-wide ones; an empty
    /// PackageManagersDeltaScanInfoDetails skips the loop and still sends the two scan-wide
    /// metrics.
    /// </summary>
    public void CollectDeltaScanMetrics(DeltaScanInfo deltaScanInfo)
    {
        // Each entry is deconstructed into its key, sent as the package_manager dimension, and the
        // details that fill the remaining dimensions.
        foreach (var (packageManager, deltaScanInfoDetails) in deltaScanInfo.PackageManagersDeltaScanInfoDetails)
        {
            // A count of 1 per manager entry, so summing the metric over any dimension counts how
            // many entries had that value.
            _logger.BuildMetric("DeltaScanPackageManager")
                .WithDimension("tenant", deltaScanInfo.TenantId)
                .WithDimension("project", deltaScanInfo.ProjectId)
                .WithDimension("scan_id", deltaScanInfo.ScanId)
                .WithDimension("package_manager", packageManager)
                .WithDimension("potential_delta_scan", deltaScanInfoDetails.PotentialDeltaScan.ToString())
                .WithDimension("delta_scan", deltaScanInfoDetails.DeltaScan.ToString())
                .WithDimension("reference_scan_id", deltaScanInfoDetails.ReferenceScanId.ToString())
                .WithDimension("fixed_packages_versions", deltaScanInfoDetails.FixedPackagesVersions.ToString())
                .WithCountValue(1)
                .Send();

            // Same dimensions as the count above, with the reference-scan elapsed time sent as a
            // milliseconds value.
            _logger.BuildMetric("DeltaScanPackageManagerElapsedTime")
                .WithDimension("tenant", deltaScanInfo.TenantId)
                .WithDimension("project", deltaScanInfo.ProjectId)
                .WithDimension("scan_id", deltaScanInfo.ScanId)
                .WithDimension("package_manager", packageManager)
                .WithDimension("potential_delta_scan", deltaScanInfoDetails.PotentialDeltaScan.ToString())
                .WithDimension("delta_scan", deltaScanInfoDetails.DeltaScan.ToString())
                .WithDimension("reference_scan_id", deltaScanInfoDetails.ReferenceScanId.ToString())
                .WithDimension("fixed_packages_versions", deltaScanInfoDetails.FixedPackagesVersions.ToString())
                .WithMillisecondsValue(deltaScanInfoDetails.ReferenceScanElapsedTime)
                .Send();
        }

        // The scan-wide pair reads DeltaScanInfoDetails instead of a per-manager entry and has no
        // package_manager dimension.
        _logger.BuildMetric("DeltaScan")
            .WithDimension("tenant", deltaScanInfo.TenantId)
            .WithDimension("project", deltaScanInfo.ProjectId)
            .WithDimension("scan_id", deltaScanInfo.ScanId)
            .WithDimension("potential_delta_scan", deltaScanInfo.DeltaScanInfoDetails.PotentialDeltaScan.ToString())
            .WithDimension("delta_scan", deltaScanInfo.DeltaScanInfoDetails.DeltaScan.ToString())
            .WithDimension("reference_scan_id", deltaScanInfo.DeltaScanInfoDetails.ReferenceScanId.ToString())
            .WithDimension("fixed_packages_versions", deltaScanInfo.DeltaScanInfoDetails.FixedPackagesVersions.ToString())
            .WithCountValue(1)
            .Send();

        _logger.BuildMetric("DeltaScanElapsedTime")
            .WithDimension("tenant", deltaScanInfo.TenantId)
            .WithDimension("project", deltaScanInfo.ProjectId)
            .WithDimension("scan_id", deltaScanInfo.ScanId)
            .WithDimension("potential_delta_scan", deltaScanInfo.DeltaScanInfoDetails.PotentialDeltaScan.ToString())
            .WithDimension("delta_scan", deltaScanInfo.DeltaScanInfoDetails.DeltaScan.ToString())
            .WithDimension("reference_scan_id", deltaScanInfo.DeltaScanInfoDetails.ReferenceScanId.ToString())
            .WithDimension("fixed_packages_versions", deltaScanInfo.DeltaScanInfoDetails.FixedPackagesVersions.ToString())
            .WithMillisecondsValue(deltaScanInfo.DeltaScanInfoDetails.ReferenceScanElapsedTime)
            .Send();
    }
}
