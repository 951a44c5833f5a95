/*
 * Records one metric describing what a resolution ran with: package manager, additional tool and
 * language, each with version details.
 */
namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public interface IExecutionEnvironmentCollector
{
    void CollectExecutionEnvironmentMetrics(string packageManager, string packageManagerVersion, string additionalTool, string additionalToolVersion, string language, string languageVersion, string languageVersionDefault, string languageVersionConfiguration, string languageVersionNumber);
}
