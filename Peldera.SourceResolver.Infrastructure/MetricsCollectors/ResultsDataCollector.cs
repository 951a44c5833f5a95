/*
 * Writes count and event metrics about dependency-resolution results, each tagged with the
 * project, scan and tenant ids read once from the scan arguments. Per-manifest metrics also carry
 * the manifest path and package manager. Status metrics go further: they fold the raw status into
 * a small set with an error text and cut the manifest path down to a file name, so many projects
 * share one value.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public sealed class ResultsDataCollector : IResultsDataCollector
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    
    public ResultsDataCollector(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger, IFileSystem fileSystem)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public void CollectSimpleCounter(string metricName, int value)
    {
        _logger.WriteMetric(new ExtendedMetric(metricName)
        {
            Value = value,
            Type = MetricType.Count,
            Dimensions = new Dictionary<string, string>
            {
                { "ProjectId", _scanArguments.ProjectId.ToString() },
                { "ScanId", _scanArguments.ScanId.ToString() },
                { "TenantId", _scanArguments.TenantId }
            }
        });
    }

    /// <summary>
    /// The value is passed through: 0 or more gives a Count metric, and a negative value gives an
    /// Event.
    /// </summary>
    public void CollectCounterForManifestFile(string metricName, string manifestFile, int value, string packageManager)
    {
        _logger.WriteMetric(BuildMetric(metricName, manifestFile, packageManager, value));
    }

    public void CollectResultStatusForManifestFile(string metricName, string manifestFile, string status,
        string message, string packageManager)
    {
        var (normalizedStatus, problemMsg) = NormalizeResolutionResult(status, message);
        
        // Built with the default value of -1, so the status metric is an Event rather than a
        // Count.
        var metric = BuildMetric(metricName, manifestFile, packageManager);
            
        metric.Dimensions.Add("DependencyResolverStatus", normalizedStatus);
        metric.Dimensions.Add("Error", problemMsg);
        metric.Dimensions.Add("PackageManagerFile", ExtractPackageManagerFile(manifestFile));
            
        _logger.WriteMetric(metric);
    }
    
    /// <summary>
    /// The value decides the type: 0 or more gives Count, while the default -1 marks an Event whose
    /// value is not a count.
    /// </summary>
    private ExtendedMetric BuildMetric(string metricName, string manifestFile, string packageManager, int value = -1)
    {
        return new ExtendedMetric(metricName)
        {
            Value = value,
            Type = value >= 0 ? MetricType.Count : MetricType.Event,
            Dimensions = new Dictionary<string, string>
            {
                { "ProjectId", _scanArguments.ProjectId.ToString() },
                { "PackageManager", packageManager },
                { "ScanId", _scanArguments.ScanId.ToString() },
                { "TenantId", _scanArguments.TenantId },
                { "ManifestFile", manifestFile }
            }
        };
    }
    
    private static Tuple<string, string> NormalizeResolutionResult(string status, string? message)
    {
        // A null or empty status is reported as a failure with a fixed error text.
        if (status.IsNullOrEmpty())
        {
            return new Tuple<string, string>("FailedToResolve", "DependencyResolutionResult is Null");
        }

        var error = string.Empty;
        // Four statuses pass through with an empty error. FailedToResolve keeps its status and
        // takes the message, or Unknown when the message is null. Any other status becomes the
        // error, e.g. Timeout yields (FailedToResolve, Timeout).
        if (status is not ("FullResults" or "PartialResults" or "UserExcluded" or "ShouldNotBeResolved"))
        {
            if (status == "FailedToResolve")
            {
                error = message ?? "Unknown";
            }
            else
            {
                error = status;
                status = "FailedToResolve";
            }
        }
        
        return new Tuple<string, string>(status, error);
    }
            
    /// <summary>
    /// All .csproj files collapse to the single value .csproj.
    /// </summary>
    private string ExtractPackageManagerFile(string packageManagerFile)
    {
        try
        {
            packageManagerFile = _fileSystem.Path.Combine(packageManagerFile);
            if (packageManagerFile.EndsWith(".csproj", StringComparison.InvariantCultureIgnoreCase))
            {
                return ".csproj";
            }

            // Backslashes are turned into the platform separator first, so a Windows-style path
            // such as src\App\packages.config yields packages.config on any OS.
            return _fileSystem.Path.GetFileName(packageManagerFile.Replace('\\', _fileSystem.Path.DirectorySeparatorChar));
        }
        catch
        {
            // If a path helper fails, the path itself is used as the dimension.
            return packageManagerFile;
        }
    }
}
