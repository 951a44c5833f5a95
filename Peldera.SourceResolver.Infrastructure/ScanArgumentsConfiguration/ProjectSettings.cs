/*
 * Per-project settings record; Empty gives all-false and empty-string defaults, and ToString
 * renders the record as JSON through Newtonsoft.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public record ProjectSettings(bool EnableExploitablePath, string PythonVersion, LanguageVersions LanguageVersions,
    string ObfuscatePackagesPattern)
{
    internal static ProjectSettings Empty() => new ProjectSettings(false, string.Empty, new LanguageVersions(), string.Empty);

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
