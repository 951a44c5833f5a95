/*
 * Holds the Swift manifest and lock file names, and the key of the proxy environment variable.
 */
namespace Peldera.SourceResolver.SwiftPm
{
    public static class Constants
    {
        public const string ManifestFileName = "Package.swift";
        public const string ResolvedManifestFileName = "Package.resolved";
        public const string ProxyEnvVarName = "https_proxy";
    }
}
