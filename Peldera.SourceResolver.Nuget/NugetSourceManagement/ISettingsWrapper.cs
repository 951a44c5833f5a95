/*
 * Declares a contract for loading NuGet settings from a specific configuration file.
 */
using NuGet.Configuration;

namespace Peldera.SourceResolver.Nuget.NugetSourceManagement;

public interface ISettingsWrapper
{
    ISettings LoadSpecificSettings(string rootDirectory, string configFileName);
}
