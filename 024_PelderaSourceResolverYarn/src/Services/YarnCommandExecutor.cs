/*
 * Runs yarn command lines through the shared command executor. It covers a whole-project install,
 * a version check, a cache clean, a registry lookup, and per-package installs for the root
 * manifest and for each workspace manifest. Per-package installs issue one yarn add per
 * dependency, in sequence. Each dependency that is rejected before running, or whose command exits
 * non-zero, is returned as a MissingPackage with its declared version and dev flag. Names,
 * versions and workspace names are checked against a package-name pattern and a set of rejected
 * characters before going into a command. Extra yarn arguments from the scan arguments are
 * inserted into install and add commands.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class YarnCommandExecutor : IYarnCommandExecutor
    {
        /// <summary>
        /// The --production variant leaves dev dependencies out of the whole-project install. Both
        /// forms are non-interactive, so yarn does not wait for input.
        /// </summary>
        private const string InstallCommandNoDevDependenciesParameter = "install --production --non-interactive";
        private const string InstallCommandParameter = "install --non-interactive";
        private const string AddCommandParameter = "add --non-interactive";

        private static readonly Regex PackageNameRegex =
            new Regex("^(@[a-z0-9-~][a-z0-9-._~]*/)?[a-z0-9-~][a-z0-9-._~]*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Characters rejected in values placed inside double quotes in a command: the quote
        /// itself, characters that shells or the Windows command prompt can treat specially within
        /// quotes, and line breaks.
        /// </summary>
        private static readonly char[] UnsafeQuotedCharacters = { '"', '`', '$', '\\', '%', '!', '\r', '\n' };

        private readonly ICommandExecutor _commandExecutor;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        public YarnCommandExecutor(
            ICommandExecutor commandExecutor,
            IExtendedLogger logger,
            IJsonFileParser jsonFileParser,
            IScanArgumentsProvider scanArgumentsProvider)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _commandExecutor = commandExecutor;
            _jsonFileParser = jsonFileParser;
            _logger = logger;
        }

        public async Task InstallYarnDependencies(string dirPath, bool ignoreDevDependencies)
        {
            // A missing entry leaves additionalArgs null, which concatenates as empty and gives
            // "install --non-interactive " with a trailing space.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var additionalArgs);
            var buildArgs = (ignoreDevDependencies ? InstallCommandNoDevDependenciesParameter : InstallCommandParameter) +
                " " + additionalArgs;
            var result = await ExecuteYarnCommand(dirPath, BuildYarnCommand(buildArgs));
            // A failed whole-project install is fatal: the exception carries the yarn command and
            // its error and output text.
            if (result.ExitCode != 0)
            {
                _logger.Warning($"Failed to build project using yarn");
                throw new BuildDependenciesHierarchyException(
                    "Failed build project using yarn",
                    ResolvingModuleType.Yarn,
                    $"yarn {buildArgs}",
                    result.Error,
                    result.Output);
            }
        }

        public Task<bool> IsInstalled()
        {
            var commandRequest = new CommandRequest("yarn --version");
            // Only whether yarn --version succeeds is checked, not the version it prints.
            return _commandExecutor.IsCommandSuccessfullyExecuted(commandRequest);
        }

        public async Task CleanYarnCache(string workingDirectory)
        {
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, "yarn cache clean"));
            // A failed cache clean is only logged at info level and does not stop the caller.
            if (result.ExitCode != 0)
            {
                _logger.Info("Failed to clean yarn cache.");
            }
        }

        public async Task<string> GetRegistryInUse(string dirPath)
        {
            var command = "yarn config get registry";
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command));
            if (result.ExitCode == 0)
            {
                // Output is lowercased. On failure an empty string is returned instead of
                // throwing.
                return result.Output.ToLower();
            }

            _logger.Warning($"Failed to execute Yarn command `{command}` in {nameof(dirPath)}={dirPath}");
            return string.Empty;
        }

        public async Task<IEnumerable<MissingPackage>> InstallMainFileDependencies(
            string workingDirectory,
            string fileContent,
            bool ignoreDevDependencies,
            bool useDefaultRegistry)
        {
            // Empty content gives an empty manifest. A null manifest or a missing section passes
            // null, which InstallDependencies treats as nothing to install.
            var jsonManifest = ParsePackageJsonFile(fileContent);
            var failedToInstall = new List<MissingPackage>();

            var failed = await InstallMainDependencies(
                workingDirectory,
                jsonManifest?.Dependencies,
                useDefaultRegistry);
            failedToInstall.AddRange(failed);

            // Production dependencies are attempted first. Dev dependencies are attempted only
            // when they are not ignored, and any that fail are flagged as dev.
            if (ignoreDevDependencies)
            {
                return failedToInstall;
            }

            failed = await InstallMainDependencies(
                workingDirectory,
                jsonManifest?.DevDependencies,
                useDefaultRegistry,
                true);
            failedToInstall.AddRange(failed);

            return failedToInstall;
        }

        /// <summary>
        /// Returns, for each workspace manifest path, the packages that could not be added to that
        /// workspace.
        /// </summary>
        public async Task<IDictionary<string, IEnumerable<MissingPackage>>> InstallWorkspacesFilesDependencies(
            string workingDirectory,
            IDictionary<string, string> workspacesFiles,
            bool ignoreDevDependencies,
            bool useDefaultRegistry)
        {
            var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();

            foreach (var (path, fileContent) in workspacesFiles)
            {
                var failedToInstallWorkspace = new List<MissingPackage>();
                var jsonManifest = ParsePackageJsonFile(fileContent);

                // The workspace is named by the package name in its manifest; the folder name, e.g.
                // "/repo/packages/web/package.json" gives "web", is used only when no name is declared.
                var workspace = string.IsNullOrEmpty(jsonManifest.Name)
                    ? Path.GetFileName(Path.GetDirectoryName(path))
                    : jsonManifest.Name;

                // Each workspace gets its own failure list, stored under its manifest path even
                // when empty. The paths are unique because they come from dictionary keys.
                var failed = await InstallWorkspaceDependencies(
                    workingDirectory,
                    workspace,
                    jsonManifest.Dependencies,
                    useDefaultRegistry);
                failedToInstallWorkspace.AddRange(failed);

                if (!ignoreDevDependencies)
                {
                    failed = await InstallWorkspaceDependencies(
                        workingDirectory,
                        workspace,
                        jsonManifest.DevDependencies,
                        useDefaultRegistry,
                        isDev: true);
                    failedToInstallWorkspace.AddRange(failed);
                }

                failedToInstall.Add(path, failedToInstallWorkspace);
            }

            return failedToInstall;
        }

        private PackageJsonDto ParsePackageJsonFile(string fileContent)
        {
            if (string.IsNullOrEmpty(fileContent))
            {
                return new PackageJsonDto();
            }

            return _jsonFileParser.ParseString<PackageJsonDto>(fileContent);
        }

        /// <summary>
        /// Prefixes the arguments with the yarn executable name; used for the whole-project
        /// install.
        /// </summary>
        private static string BuildYarnCommand(string args) => "yarn " + args;

        /// <summary>
        /// Builds one add command. For example, "yarn add --non-interactive -W --dev", extra args
        /// "--verbose", lodash and ^4.17.0 give: yarn add --non-interactive -W --dev --verbose
        /// lodash@"^4.17.0". The version is quoted so ranges containing spaces or '&gt;' stay one
        /// argument.
        /// </summary>
        private string BuildYarnCommand(
            string installCommand,
            string dependencyName,
            string dependencyVersion)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var additionalArgs);
            return $"{installCommand} {additionalArgs} {dependencyName}@\"{dependencyVersion}\"";
        }

        /// <summary>
        /// Null counts as acceptable; otherwise any character from UnsafeQuotedCharacters rejects
        /// the value.
        /// </summary>
        private static bool IsSafeQuotedValue(string value) =>
            value is null || value.IndexOfAny(UnsafeQuotedCharacters) < 0;

        private Task<List<MissingPackage>> InstallMainDependencies(
            string workingDirectory,
            IDictionary<string, string> dependencies,
            bool useDefaultRegistry,
            bool isDev = false)
        {
            // -W lets yarn add packages at the root of a workspaces project.
            var installCommand = $"yarn add --non-interactive -W";
            return InstallDependencies(workingDirectory, installCommand, dependencies, useDefaultRegistry, isDev);
        }

        private Task<List<MissingPackage>> InstallWorkspaceDependencies(
            string workingDirectory,
            string workspace,
            IDictionary<string, string> dependencies,
            bool useDefaultRegistry,
            bool isDev = false)
        {
            // The workspace name is quoted into the command, so a rejected name skips every
            // dependency in the list and reports each one as missing.
            if (!IsSafeQuotedValue(workspace))
            {
                _logger.Warning($"Skipping yarn workspace with unsupported characters in its name: {workspace}");
                return Task.FromResult(
                    dependencies?.Select(d => new MissingPackage(d.Key, d.Value, isDev)).ToList()
                    ?? new List<MissingPackage>());
            }

            var installCommand = $"yarn workspace \"{workspace}\" add --non-interactive";
            return InstallDependencies(workingDirectory, installCommand, dependencies, useDefaultRegistry, isDev);
        }

        private async Task<List<MissingPackage>> InstallDependencies(
            string workingDirectory,
            string installCommand,
            IDictionary<string, string> dependencies,
            bool useDefaultRegistry,
            bool isDev = false)
        {
            var failedToInstall = new List<MissingPackage>();

            if (dependencies is null)
            {
                return failedToInstall;
            }

            // Flags are appended in a fixed order, --dev and then the default registry override,
            // before the per-dependency name and version are added.
            if (isDev)
            {
                installCommand += " --dev";
            }

            if (useDefaultRegistry)
            {
                installCommand += " --registry https://registry.yarnpkg.com";
            }

            foreach (var (name, value) in dependencies)
            {
                // A name that fails the pattern (null is tested as empty) or a version with a
                // rejected character is recorded as missing without running yarn.
                if (!PackageNameRegex.IsMatch(name ?? string.Empty) || !IsSafeQuotedValue(value))
                {
                    failedToInstall.Add(new MissingPackage(name, value, isDev));
                    _logger.Warning(
                        "Skipped yarn dependency with unsupported characters. " +
                        $"Dependency name: {name}; " +
                        $"Dependency version: {value}");
                    continue;
                }

                // Commands run one at a time. A non-zero exit records the package as missing, and
                // the loop continues with the next dependency.
                var result = await ExecuteYarnCommand(workingDirectory, BuildYarnCommand(installCommand, name, value));
                if (result.ExitCode != 0)
                {
                    failedToInstall.Add(new MissingPackage(name, value, isDev));
                    _logger.Warning(
                        "Failed to install yarn dependency. " +
                        $"Dependency name: {name}; " +
                        $"Dependency version: {value}");
                }
            }

            return failedToInstall;
        }

        private Task<CommandResult> ExecuteYarnCommand(string workingDirectory, string command)
        {
            // Every command is logged with its working directory before it runs.
            _logger.Info($"Executing `{command}` in {nameof(workingDirectory)}={workingDirectory}");
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command));
        }
    }
}
