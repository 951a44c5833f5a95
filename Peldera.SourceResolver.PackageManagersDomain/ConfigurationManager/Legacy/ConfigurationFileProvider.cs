/*
 * Finds a named configuration file under a base directory. It looks first in the configuration
 * folder's subfolder named after the lowercased module type. Failing that, it looks directly in
 * the legacy .cxsca.configurations folder, which has no per-module subfolder. It returns null when
 * neither file exists.
 */
using System.IO.Abstractions;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Legacy
{
    public sealed class ConfigurationFileProvider : IConfigurationFileProvider
    {
        private readonly IFileSystem _fileSystem;

        public ConfigurationFileProvider(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public string GetConfigurationFilePath(string baseDirectory, string configurationFileName, ResolvingModuleType resolvingModuleType)
        {
            // Builds the relative folder, for example ConfigurationFolder/<module type in lower
            // case>, which is then combined under baseDirectory.
            var expectedRegistryLinkFilesFolder = _fileSystem.Path.Combine(
                ConfigurationsConstants.ConfigurationFolder,
                resolvingModuleType.ToString().ToLower());

            var expectedRegistryFilePath = GenerateExpectedFilePath(baseDirectory, expectedRegistryLinkFilesFolder, configurationFileName);

            // The current layout takes precedence, so the legacy folder is checked only when this
            // file is absent.
            if (_fileSystem.File.Exists(expectedRegistryFilePath))
                return expectedRegistryFilePath;

            var expectedLegacyRegistryLinkFilesFolder = ".cxsca.configurations";
            var expectedLegacyRegistryFilePath = GenerateExpectedFilePath(
                baseDirectory,
                expectedLegacyRegistryLinkFilesFolder,
                configurationFileName);

            if (!_fileSystem.File.Exists(expectedLegacyRegistryFilePath))
                return null;

            return expectedLegacyRegistryFilePath;
        }

        private string GenerateExpectedFilePath(string baseDirectory, string configurationFilesFolder, string configurationFileName)
        {
            return _fileSystem.Path.Combine(
                baseDirectory,
                configurationFilesFolder,
                configurationFileName);
        }
    }
}
