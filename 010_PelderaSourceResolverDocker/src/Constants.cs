/*
 * Names the Docker-related file names and builds the scan patterns that pick out container files
 * and build-argument configuration files among the scanned paths.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Docker;

public static class Constants
{
    public const string ContainerFileName = "Dockerfile";
    public const string EnvFileName = ".env";

    public const string EnvBuildArgumentsConfigurationFileName = ".env_dormevia-container-build-args";

    /// <summary>
    /// Each read builds a new pattern from the container file name followed by a wildcard.
    /// </summary>
    public static ScanFilePattern ContainerScanFilePattern => new(ContainerFileName + "*");

    /// <summary>
    /// Both build-argument file names go into one comma-separated pattern string, and a new
    /// instance is built on each read.
    /// </summary>
    public static ScanFilePattern BuildArgumentConfigurationFilePattern =>
        new($"{EnvBuildArgumentsConfigurationFileName},{EnvFileName}");
}
