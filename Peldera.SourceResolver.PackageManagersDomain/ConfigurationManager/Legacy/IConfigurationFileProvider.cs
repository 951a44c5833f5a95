/*
 * Returns a configuration file's path for a base directory, file name and module type.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Legacy;

public interface IConfigurationFileProvider
{
    string GetConfigurationFilePath(string baseDirectory, string configurationFileName,
        ResolvingModuleType resolvingModuleType);
}
