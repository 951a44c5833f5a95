/*
 * Defines the Dockerfile and build-argument file names and builds scan patterns from them; each
 * pattern property returns a new ScanFilePattern on every access.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Docker;

public static class Constants
{
    public const string
        ContainerFileName = "Dockerfile",
        EnvBuildArgumentsConfigurationFileName = ".env_cxsca-container-build-args",
        EnvFileName = ".env";

    public static ScanFilePattern ContainerScanFilePattern => new($"{ContainerFileName}*");
    
    public static ScanFilePattern BuildArgumentConfigurationFilePattern => new($"{EnvBuildArgumentsConfigurationFileName},{EnvFileName}");
}
