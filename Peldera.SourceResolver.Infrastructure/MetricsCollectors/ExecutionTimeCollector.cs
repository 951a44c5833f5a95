/*
 * Wraps asynchronous operations so their wall time is written as a timer metric, whether they
 * finish or throw. The public entry points differ only in the dimensions they add to a metric that
 * already holds the project, scan and tenant ids. All of them hand off to CollectExecutionTime,
 * which reads SourceResolverWatch before and after awaiting the operation. The Until variant runs
 * a list of alternatives through the package-manager entry point, so each alternative it tries
 * writes its own timer metric.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public sealed class ExecutionTimeCollector : IExecutionTimeCollector
{
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    
    public ExecutionTimeCollector(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
    {
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }
    
    public async Task<T> CollectExecutionTimeAsync<T>(Func<Task<T>> method, string metricName)
    {
        return await CollectExecutionTime(method, BuildMetric(metricName));
    }
    
    /// <summary>
    /// Adds ManifestFile and PackageManager to the three id dimensions before timing.
    /// </summary>
    public async Task<T> CollectExecutionTimeForManifestFileAsync<T>(Func<Task<T>> method, string metricName, string manifestFile, string packageManager)
    {
        var metric = BuildMetric(metricName);
        
        metric.Dimensions.Add("ManifestFile", manifestFile);
        metric.Dimensions.Add("PackageManager", packageManager);

        return await CollectExecutionTime(method, metric);
    }

    public async Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> method, string metricName, string manifestFile, string packageManager, bool fallback = false)
    {
        var metric = BuildMetric(metricName);

        metric.Dimensions.Add("ManifestFile", manifestFile);
        metric.Dimensions.Add("PackageManager", packageManager);
        // Flow is Normal unless fallback is true, which lets one metric name separate the two
        // paths.
        var elementFlow = fallback is false ? "Normal" : "Fallback";
        metric.Dimensions.Add("Flow", elementFlow);

        return await CollectExecutionTime(method, metric);
    }

    public async Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> method, string metricName, Dictionary<string, string>? dimensions)
    {
        var metric = BuildMetric(metricName);

        // A null map leaves just the three id dimensions.
        if (dimensions != null)
        {
            metric.Dimensions.AddRange(dimensions);
        }

        return await CollectExecutionTime(method, metric);
    }

    /// <summary>
    /// Runs the methods in order and returns the result of the first one that does not throw;
    /// when all of them throw, the last exception is rethrown.
    /// </summary>
    public async Task<T> CollectExecutionTimeForPackageManagerUntil<T>(IList<Func<Task<T>>> methods, string metricName, Dictionary<string, string>? dimensions)
    {
        // The loop has no exit condition and ends either by returning a result or by an exception
        // escaping the filter. With an empty list, methods[0] throws and the filter (0 < -1) is
        // false, so that exception reaches the caller.
        for (var i = 0; ; i++)
        {
            try
            {
                return await CollectExecutionTimeForPackageManagerAsync(methods[i], metricName, dimensions);
            }
            catch (Exception) when (i < methods.Count - 1)
            {
                // Only failures before the last method reach this point; i + 1 makes the count
                // one-based, so a failure of the first of three logs flow 1 of 3.
                _logger.Debug($"{metricName}: flow {i + 1} of {methods.Count} failed, trying the next one");
            }
        }
    }

    private IMetric BuildMetric(string metricName)
    {
        return new ExtendedMetric(metricName)
        {
            Dimensions = new Dictionary<string, string>
            {
                { "ProjectId", _scanArguments.ProjectId.ToString() },
                { "ScanId", _scanArguments.ScanId.ToString() },
                { "TenantId", _scanArguments.TenantId }
            },
            Measurements = new Dictionary<string, double> { }
        };
    }
    
    private async Task<T> CollectExecutionTime<T>(Func<Task<T>> method, IMetric metric)
    {
        var startTime = SourceResolverWatch.ElapsedMilliseconds;

        try
        {
            var result = await method();
            WriteExecutionTimeMetricInMilliseconds(metric, startTime);
            return result;
        }
        catch (Exception e)
        {
            // Timing is written on failure too, so slow failing calls still appear; the bare throw
            // then passes the original exception up with its stack trace.
            WriteExecutionTimeMetricInMilliseconds(metric, startTime);
            _logger.Debug("Unhandled exception!", e);
            
            throw;
        }
    }

    private void WriteExecutionTimeMetricInMilliseconds(IMetric metric, long startTime)
    {
        // Elapsed time is the difference of two watch readings, e.g. a start of 1200 and a reading
        // of 1450 give 250 ms.
        metric.Value = SourceResolverWatch.ElapsedMilliseconds - startTime;
        metric.Type = MetricType.Timer;
        _logger.WriteMetric(metric);
    }
}
