/*
 * Holds the Dockerfile name and the scan patterns for Dockerfiles and build-argument files; each
 * pattern property builds a new ScanFilePattern every time it is read.
 */
using ImageResolver.BusinessLogic.Pattern;

namespace ImageResolver.BusinessLogic;

public static class Constants
{
    public const string ContainerFileName = "Dockerfile";
    /// <summary>
    /// The trailing wildcard makes names such as "Dockerfile.dev" match as well as "Dockerfile".
    /// </summary>
    public static ScanFilePattern ContainerScanFilePattern => new($"{ContainerFileName}*");
    public static ScanFilePattern BuildArgumentConfigurationFilePattern => new($".env_cxsca-container-build-args,.env");
    public const string EnvBuildArgumentsConfigurationFileName = ".env_cxsca-container-build-args";
    public const string EnvFileName = ".env";

}
