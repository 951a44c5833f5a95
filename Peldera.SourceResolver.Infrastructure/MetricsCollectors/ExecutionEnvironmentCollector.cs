/*
 * Sends one ExecutionEnvironment count metric describing the tools a scan ran with. The tenant,
 * project and scan id come from scan arguments read once in the constructor. Each of the nine
 * environment strings becomes a dimension only when it is non-empty, so absent values are left out
 * of the metric rather than sent as empty strings.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public sealed class ExecutionEnvironmentCollector : IExecutionEnvironmentCollector
{
    private readonly IExtendedLogger _logger;

    private readonly IScanArguments _scanArguments;

    public ExecutionEnvironmentCollector(IExtendedLogger logger, IScanArgumentsProvider scanArgumentsProvider)
    {
        _logger = logger;
        // The scan arguments are fetched once here and reused by every later call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public void CollectExecutionEnvironmentMetrics(
        string packageManager, 
        string packageManagerVersion, 
        string additionalTool,
        string additionalToolVersion, 
        string language, 
        string languageVersion, 
        string languageVersionDefault, 
        string languageVersionConfiguration,
        string languageVersionNumber)
    {
        // The builder is kept in a variable so the conditional dimensions below can be added to it
        // one at a time; the return values of those calls are discarded, so each one counts on
        // adding to this same builder.
        var metric = _logger.BuildMetric("ExecutionEnvironment")
            .WithDimension("tenant", _scanArguments.TenantId)
            .WithDimension("project", _scanArguments.ProjectId.ToString())
            .WithDimension("scan_id", _scanArguments.ScanId.ToString());
        
        // Null and empty both skip the dimension, while a whitespace-only string is still added.
        if (!string.IsNullOrEmpty(packageManager))
        {
            metric.WithDimension("package_manager", packageManager);
        }

        if (!string.IsNullOrEmpty(packageManagerVersion))
        {
            metric.WithDimension("package_manager_version", packageManagerVersion);
        }
    
        if (!string.IsNullOrEmpty(additionalTool))
        {
            metric.WithDimension("additional_tool", additionalTool);
        }

        if (!string.IsNullOrEmpty(additionalToolVersion))
        {
            metric.WithDimension("additional_tool_version", additionalToolVersion);
        }

        if (!string.IsNullOrEmpty(language))
        {
            metric.WithDimension("language", language);
        }

        if (!string.IsNullOrEmpty(languageVersion))
        {
            metric.WithDimension("language_version", languageVersion);
        }

        if (!string.IsNullOrEmpty(languageVersionDefault))
        {
            metric.WithDimension("language_version_default", languageVersionDefault);
        }

        if (!string.IsNullOrEmpty(languageVersionConfiguration))
        {
            metric.WithDimension("language_version_configuration", languageVersionConfiguration);
        }

        if (!string.IsNullOrEmpty(languageVersionNumber))
        {
            metric.WithDimension("language_version_number", languageVersionNumber);
        }

        // Sent with a count of 1 after all optional dimensions are in place; each call sends a
        // separate metric.
        metric.WithCountValue(1).Send();
    }
}
