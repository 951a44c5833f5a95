/*
 * Reads settings-file lines, then finds a module's custom build-file name in them, or null.
 */
namespace Peldera.SourceResolver.Gradle;

public interface IGradleSettingsFileReader
{
    Task<IEnumerable<string>> ReadSettingsFileContent(string path);

    string? GetModuleCustomBuildFileName(IEnumerable<string> settingsFileContent, string moduleName);
}
