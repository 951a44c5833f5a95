/*
 * Decorates another configuration manager and chooses between its transformations and a legacy
 * copy step. The choice depends on whether the project has a configuration folder and whether the
 * private registries link flag is on. On the legacy path, the decorated manager's execution
 * environments are intersected with those requested. The custom configuration file whose name
 * matches the package manager's file is picked from the supplied files. In each remaining
 * environment it is copied into the user's package manager directory through shell mkdir and cp
 * commands. The source file is then deleted. The three getters simply delegate, and user context
 * and feature flags are captured once at construction.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    public sealed class LegacyConfigurationFileManager : IConfigurationManager
    {
        private readonly IConfigurationManager _decorated;

        private readonly IFileSystem _fileSystem;

        private readonly ICommandExecutor _commandExecutor;

        private readonly IExtendedLogger _logger;

        private readonly IUserContext _userContext;
        private readonly IFeatureFlags _featureFlags;

        public LegacyConfigurationFileManager(
            IFeatureFlagsProvider featureFlagsProvider,
            IConfigurationManager decorated,
            IFileSystem fileSystem,
            IUserContextProvider userContextProvider,
            ICommandExecutor commandExecutor,
            IExtendedLogger logger)
        {
            _decorated = decorated;
            _fileSystem = fileSystem;
            _commandExecutor = commandExecutor;
            _logger = logger;

            _userContext = userContextProvider.GetUserContext();
            _featureFlags = featureFlagsProvider.GetFeatureFlags();
        }

        public async Task ApplyTransformations(string projectPath, IReadOnlyCollection<ExecutionEnvironment> allExecutionEnvironments, IReadOnlyCollection<string> allConfigurationFiles)
        {
            var xOneFolder = _fileSystem.Path.Combine(projectPath, ConfigurationsConstants.ConfigurationFolder);
            // Both conditions must hold to delegate; a missing folder or a disabled flag falls
            // through to the legacy copy.
            if (_fileSystem.Directory.Exists(xOneFolder) && _featureFlags.PrivateRegistriesLinkEnable)
            {
                await _decorated.ApplyTransformations(projectPath, allExecutionEnvironments, allConfigurationFiles);
                return;
            }

            _logger.Debug("Using legacy configuration manager.");

            var packageManagerExecutionEnvironments = GetPackageManagerExecutionEnvironments();
            // Intersect keeps only environments that appear in both collections and drops
            // duplicates, using ExecutionEnvironment's equality.
            var executionEnvironments = allExecutionEnvironments
                .Intersect(packageManagerExecutionEnvironments)
                .ToList();

            // With no matching environment nothing is copied or deleted.
            if (executionEnvironments.Count == 0)
            {
                _logger.Info($"No execution environments found for transformer {GetType().Name}.");
                return;
            }

            var packageManagerConfigurationFile = GetPackageManagerConfigurationFile();

            // Files are matched by file name only, ignoring case and directory, and the first
            // match wins.
            var configurationFilePath = allConfigurationFiles.FirstOrDefault(file => packageManagerConfigurationFile.Equals(_fileSystem.Path.GetFileName(file), System.StringComparison.InvariantCultureIgnoreCase));
            if (string.IsNullOrWhiteSpace(configurationFilePath))
            {
                _logger.Info($"No custom configuration file found to copy {GetType().Name}.");
                return;
            }

            var packageManagerDirectory = GetPackageManagerDirectory();

            // The destination path is computed once and reused unchanged in every execution
            // environment.
            var destinationDirectory = _fileSystem.Path.Combine(_userContext.GetUserFilePath(), packageManagerDirectory);
            var destinationFile = _fileSystem.Path.Combine(destinationDirectory, packageManagerConfigurationFile);

            foreach (var executionEnvironment in executionEnvironments)
            {
                // mkdir -p also succeeds when the directory already exists; a failure skips only
                // the copy for this environment and the loop continues.
                var createDirectoryCommand = new CommandRequest(string.Empty, $"mkdir -p {QuoteShellArgument(destinationDirectory)}", executionEnvironment);
                var createDirectoryResult = await _commandExecutor.ExecuteCommand(createDirectoryCommand, new CommandExecutionTimeout(CommandExecutionTimeoutType.Extended));
                if (createDirectoryResult.ExitCode != 0)
                {
                    _logger.Error("Could not create directory for configuration file.", null, new { destinationDirectory, executionEnvironment });
                    continue;
                }

                var copyFileCommand = new CommandRequest(string.Empty, $"cp {QuoteShellArgument(configurationFilePath)} {QuoteShellArgument(destinationFile)}", executionEnvironment);
                // A failed copy is logged and the loop moves to the next environment.
                var copyFileResult = await _commandExecutor.ExecuteCommand(copyFileCommand, new CommandExecutionTimeout(CommandExecutionTimeoutType.Extended));
                if (copyFileResult.ExitCode != 0)
                {
                    _logger.Error("Could not copy configuration file.", null, new { configurationFilePath, destinationFile });
                }
            }

            // Deletion happens after the loop whatever the command exit codes were, so the source
            // file is gone even if no copy succeeded.
            _fileSystem.File.Delete(configurationFilePath);
        }

        public string GetPackageManagerConfigurationFile()
        {
            return _decorated.GetPackageManagerConfigurationFile();
        }

        public string GetPackageManagerDirectory()
        {
            return _decorated.GetPackageManagerDirectory();
        }

        public IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments()
        {
            return _decorated.GetPackageManagerExecutionEnvironments();
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
        /// quote, reopen), so a'b becomes 'a'\''b' and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }
    }
}
