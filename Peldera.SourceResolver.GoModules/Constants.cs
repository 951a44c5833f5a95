/*
 * Fixed names for the Go manifest and lock files, and for the proxy variable set on Go commands.
 */
namespace Peldera.SourceResolver.GoModules;

public static class Constants
{
    public const string ManifestFileName = "go.mod";
    public const string LockFileName = "go.sum";
    public const string ProxyEnvVarName = "https_proxy";
}
