/*
 * File names that identify CocoaPods projects, plus the names of proxy environment variables.
 */
namespace Peldera.SourceResolver.CocoaPods;

public static class Constants
{
    public const string ManifestFileName = "Podfile";
    public const string LockFileName = "Podfile.lock";
    public static readonly IEnumerable<string> ProxyEnvVarsNames = new List<string> {"https_proxy", "all_proxy"};
}
