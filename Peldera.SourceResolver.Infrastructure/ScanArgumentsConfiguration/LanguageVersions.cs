/*
 * Holds Java and Python language version strings, both empty by default.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public class LanguageVersions
{
    public string JavaLanguageVersion { get; set; } = string.Empty;
    public string PythonLanguageVersion { get; set; } = string.Empty;
}
