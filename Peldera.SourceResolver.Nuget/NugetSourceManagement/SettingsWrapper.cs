/*
 * Thin instance wrapper over NuGet's static Settings.LoadSpecificSettings, so SourceCleaner can
 * receive it through ISettingsWrapper.
 */
using NuGet.Configuration;

namespace Peldera.SourceResolver.Nuget.NugetSourceManagement;

public sealed class SettingsWrapper : ISettingsWrapper
{
    public ISettings LoadSpecificSettings(string rootDirectory, string configFileName)
    {
        return Settings.LoadSpecificSettings(rootDirectory, configFileName);
    }
}
