/*
 * Holds the Composer logic shared by concrete Composer services, which supply the executable path,
 * the install step and the installation check. ResolveDependencies strips the BOM from
 * composer.json, then runs three install-then-show passes in the manifest's directory: a
 * dependency tree, a full flat list and a no-dev flat list. Each top-level tree entry is then
 * passed to IComposerDependenciesProvider together with both lists and the shared resolution
 * service that receives the results. A non-zero exit from a show command throws
 * BuildDependenciesHierarchyException; empty or non-JSON output yields an empty result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Services
{
    public abstract class ComposerBaseService: IComposerService
    {
        /// <summary>
        /// These two are used only by the production pass. They match the inline install and update
        /// strings of the other two passes except for --no-dev.
        /// </summary>
        private const string ComposerCommandToInstallNoDev = "install --no-dev --no-scripts --no-autoloader --ignore-platform-reqs -n";
        private const string ComposerCommandToUpdateNoDev = "update --no-dev --no-scripts --ignore-platform-reqs -n";
        private const string ComposerCommandToListDependenciesTree = "show --tree --format json";
        private const string ComposerCommandToListDependencies = "show --format json";
        /// <summary>
        /// Matches a Composer RuntimeException message followed, with no dash in between, by a
        /// --mirror option. Group 1 captures the quoted mirror value without its quotes.
        /// </summary>
        private const string PrivateArtifactoryError = "\\[RuntimeException\\][^-]*--mirror ['\"](.*?)['\"]";

        private readonly IComposerCommandExecutor _composerCommandExecutor;
        private readonly IComposerDependenciesProvider _composerDependenciesProvider;
        private readonly IFileSystem _fileSystem;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IExtendedLogger _logger;

        protected ComposerBaseService(
            IComposerCommandExecutor composerCommandExecutor,
            IComposerDependenciesProvider composerDependenciesProvider,
            IFileSystem fileSystem,
            IJsonFileParser jsonFileParser,
            IExtendedLogger logger)
        {
            _composerCommandExecutor = composerCommandExecutor;
            _composerDependenciesProvider = composerDependenciesProvider;
            _fileSystem = fileSystem;
            _jsonFileParser = jsonFileParser;
            _logger = logger;
        }

        /// <summary>
        /// Calling this base version throws, so ComposerDependencyResolver's IsInstalled call only
        /// works with services that override it.
        /// </summary>
        public virtual Task<bool> IsInstalled()
        {
            throw new NotImplementedException("IsInstalled should implemented on concrete implementation.");
        }

        protected abstract string ComposerPath { get; }

        /// <summary>
        /// Receives an install command and an update command; whether and how the update command is
        /// used is left to the concrete service.
        /// </summary>
        protected abstract Task InstallDependencies(string workingDirectory, string commandToInstall, string commandToUpdate);

        public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath)
        {
            // GetDirectoryName returns null for a root path. That null becomes an empty string,
            // which Ensure.NotNullOrWhitespace in the generation steps rejects.
            var workingDirectory = Path.GetDirectoryName(fullFilePath) ?? string.Empty;

            // The BOM is removed from composer.json in that directory, whatever the file name in
            // fullFilePath, before Composer reads the file.
            var file = Path.Combine(workingDirectory, "composer.json");
            await _fileSystem.RemoveBomEncode(file);

            // The passes run one after another in the same directory. Each installs before it
            // queries, so every show command sees the packages of its own install.
            var composerDependencyTree = await GenerateDependencyTree(workingDirectory, ComposerPath);
            var composerAllList = await GenerateAllDependencyList(workingDirectory, ComposerPath);
            var composerProductionList = await GenerateProductionDependencyList(workingDirectory, ComposerPath);

            // One dictionary is shared by all top-level dependencies, so whatever the provider
            // records for earlier entries is still there for later ones.
            var processed = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();
            foreach (var dep in composerDependencyTree.Dependencies)
            {
                _composerDependenciesProvider.ResolveDependency(dep, composerAllList, composerProductionList, dependencyResolutionService, processed);
            }
        }

        private async Task<ComposerTreeResult> GenerateDependencyTree(string workingDirectory, string composerPath)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);

            // Installs including dev packages before asking for the tree. The install string
            // passed on is used only in the log line when the tree output is empty.
            await InstallDependencies(workingDirectory, "install --no-scripts --no-autoloader --ignore-platform-reqs -n", "update --no-scripts --ignore-platform-reqs -n");
            return await GetDependenciesTree(composerPath, workingDirectory, "install --no-scripts --no-autoloader --ignore-platform-reqs -n");
        }

        private async Task<ComposerListResult> GenerateAllDependencyList(string workingDirectory, string composerPath)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);

            await InstallDependencies(workingDirectory, "install --no-scripts --no-autoloader --ignore-platform-reqs -n", "update --no-scripts --ignore-platform-reqs -n");
            return await GetDependenciesList(composerPath, workingDirectory, "install --no-scripts --no-autoloader --ignore-platform-reqs -n");
        }

        private async Task<ComposerListResult> GenerateProductionDependencyList(string workingDirectory, string composerPath)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);

            // The no-dev install makes the following show list contain only production packages.
            await InstallDependencies(workingDirectory, ComposerCommandToInstallNoDev, ComposerCommandToUpdateNoDev);
            return await GetDependenciesList(composerPath, workingDirectory, ComposerCommandToInstallNoDev);
        }

        private async Task<ComposerTreeResult> GetDependenciesTree(string composerPath, string workingDirectory, string commandUsed)
        {
            var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, composerPath, ComposerCommandToListDependenciesTree);

            if (processOutput.ExitCode != 0)
            {
                throw new BuildDependenciesHierarchyException(
                    "Failed getting composer tree",
                    PackageManagersDomain.ResolvingModuleType.Composer,
                    ComposerCommandToListDependenciesTree,
                    processOutput.Error,
                    processOutput.Output);
            }

            // Output is parsed only after exit code 0.
            return ParseDependenciesTreeOutput(composerPath, processOutput.Output, commandUsed);
        }

        /// <summary>
        /// Builds, but does not throw, an exception for a failed install. If the error text has a
        /// RuntimeException line with a quoted --mirror value, the result is
        /// PrivateArtifactoryInaccessibleException listing that value after "Can't access
        /// address:". Otherwise the result is InstallDependenciesFailureException. Both keep the
        /// command, stderr and stdout.
        /// </summary>
        protected static Exception ParseInstallCommandError(CommandResult processOutput, string command)
        {
            var responseMatches = Regex.Match(processOutput.Error, PrivateArtifactoryError);

            if (!responseMatches.Success)
            {
                return new InstallDependenciesFailureException("Failed to install Composer dependencies",
                    PackageManagersDomain.ResolvingModuleType.Composer, command, processOutput.Error, processOutput.Output);
            }

            // Regex.Match returns only the first match, and group 1 is not repeated, so this
            // yields one line even if the error names several mirrors.
            var unreachableArtifacts = responseMatches.Groups[1].Captures.Select(x => $"Can't access address: {x.Value}");
            return new PrivateArtifactoryInaccessibleException(
                $"Failed to install Composer dependencies {Environment.NewLine}{string.Join(Environment.NewLine, unreachableArtifacts)}",
                PackageManagersDomain.ResolvingModuleType.Composer, command, processOutput.Error, processOutput.Output);
        }

        private ComposerTreeResult ParseDependenciesTreeOutput(string composerPath, string output, string commandUsed)
        {
            // Empty or non-JSON-object output is treated as nothing installed: an info line is
            // logged and an empty list returned, so later steps iterate over nothing instead of
            // failing.
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerTreeResult>(output);
            }

            _logger.Info($"'{composerPath} {commandUsed}' command did not install any dependencies.");

            return new ComposerTreeResult
            {
                Dependencies = new List<ComposerDependency>()
            };
        }

        private async Task<ComposerListResult> GetDependenciesList(string composerPath, string workingDirectory, string commandUsed)
        {
            var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, composerPath, ComposerCommandToListDependencies);

            if (processOutput.ExitCode != 0)
            {
                throw new BuildDependenciesHierarchyException(
                    "Failed getting composer dependencies list",
                    PackageManagersDomain.ResolvingModuleType.Composer,
                    ComposerCommandToListDependencies,
                    processOutput.Error,
                    processOutput.Output);
            }

            return ParseDependenciesListOutput(composerPath, processOutput.Output, commandUsed);
        }

        /// <summary>
        /// Same handling as ParseDependenciesTreeOutput, but for the flat list result used by both
        /// list passes.
        /// </summary>
        private ComposerListResult ParseDependenciesListOutput(string composerPath, string output, string commandUsed)
        {
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerListResult>(output);
            }

            _logger.Info($"'{composerPath} {commandUsed}' command did not install any dependencies.");

            return new ComposerListResult
            {
                Dependencies = new List<ComposerDependency>()
            };
        }
    }
}
