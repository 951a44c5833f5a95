/*
 * Resolves a Python requirements file into pip dependency tree rows by running shell commands
 * inside a throwaway virtual environment. ResolveDependencies creates the environment under the
 * temp folder with a GUID name and installs the tree-printing module. It then installs the
 * requirements, either line by line in partial-results mode or as one file, runs the tree command
 * and parses its output. The environment name, working folder and environment path are stored in
 * fields by ResolveDependencies and read by the later helpers and by Dispose, so those helpers
 * only work once the environment exists. Dispose deletes the environment folder and logs instead
 * of throwing.
 */
using Peldera.Infra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class PipService : IPipService
    {
        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
        private readonly IScanArguments _scanArguments;
        private readonly IPipProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Temp folder that every command runs in; it is null until ResolveDependencies sets it.
        /// </summary>
        private string _workingFolder;
        private string _envName;
        /// <summary>
        /// Full path of the virtual environment; Dispose treats null here as nothing to delete.
        /// </summary>
        private string _envFolderPath;
        /// <summary>
        /// Read once at construction, so the install mode stays fixed for this instance.
        /// </summary>
        private readonly bool _usePartialResults;
        private bool _isDisposed;

        public PipService(
                    IPipServiceCommandsProvider commandsProvider,
                    ICommandExecutor commandExecutor,
                    IPipExtraArgumentsProvider pipExtraArgumentsProvider,
                    IScanArgumentsProvider scanArgumentsProvider,
                    IPipProxyBuilder proxyBuilder,
                    IExtendedLogger logger)
        {
            _commandsProvider = commandsProvider;
            _commandExecutor = commandExecutor;
            _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
            // The returned scan arguments are kept for the life of the service, and proxies and
            // extra pip arguments are read from them later.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _usePartialResults = _scanArguments.ShouldResolvePartialResults;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        public async Task<DependencyServiceResolutionResult<PipTextTreeRow>> ResolveDependencies(string requirementsFilePath, IScanMetadataCollectionScope scope)
        {
            using (IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(PipService)))
            {
                // With no proxies configured the commands get null environment variables;
                // otherwise these variables go to the module and requirement install commands, but
                // not to environment creation or tree resolution.
                var proxyEnvVars = _scanArguments.Proxies.IsNullOrEmpty() ? null :
                    _proxyBuilder.GetProxy(_scanArguments.Proxies);

                (_envName, _workingFolder) = await CreateVirtualEnv(_commandsProvider, _commandExecutor);
                // Set right after creation so that Dispose can remove the environment even if a
                // later step throws.
                _envFolderPath = Path.Combine(_workingFolder, _envName);

                // Throws PrerequisiteException on a non-zero exit code, which ends the resolution
                // before any requirement is installed.
                await InstallPipDependencyTreeModule(proxyEnvVars);

                var isPartialResult = false;

                // Partial mode installs each line separately, so one broken requirement does not
                // stop the others; the returned flag marks the result partial when some lines
                // failed.
                if (_usePartialResults)
                {
                    isPartialResult =
                        await InstallRequirements(requirementsFilePath, internalScope, proxyEnvVars);
                }
                else
                {
                    // When no extra Pip arguments are configured, extraArguments stays null and
                    // the concatenation below only appends a trailing space.
                    _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out var extraArguments);
                    var installRequirementsCommand = _commandsProvider.BuildInstallRequirementFileCommand(_envName,
                                                                         PathUtil.SanitizeFilePath(requirementsFilePath))
                                                                     + " " + extraArguments;

                    _logger.Info("Executing `" + installRequirementsCommand + "` in _workingFolder=" + _workingFolder);

                    await _commandExecutor.ExecuteCommand(
                            new CommandRequest(_workingFolder, installRequirementsCommand,
                                proxyEnvVars));
                }

                // Runs the tree command in the same environment; its parsed rows become the result
                // in both install modes.
                IReadOnlyCollection<PipTextTreeRow> pipTreeTextDependencies = await ResolveDependencies();

                // ManifestFileRelativePath is set to the path exactly as the caller passed it.
                return new DependencyServiceResolutionResult<PipTextTreeRow>
                {
                    Dependencies = pipTreeTextDependencies,
                    IsPartialResult = isPartialResult,
                    ManifestFileRelativePath = requirementsFilePath
                };
            }
        }

        private static async Task<(string envName, string workingFolder)> CreateVirtualEnv(
                    IPipServiceCommandsProvider commandsProvider,
                    ICommandExecutor commandExecutor)
        {
            // A fresh GUID name keeps repeated or concurrent services from sharing an environment
            // folder.
            var envName = Guid.NewGuid().ToString();
            var workingFolder = Path.GetTempPath();
            string createVirtualEnvCommand = commandsProvider.BuildCreateVirtualEnvCommand(envName);

            CommandResult createVirtualEnvResult =
                await commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, createVirtualEnvCommand));

            // Any non-zero exit code aborts, carrying the command, its error and its output for
            // diagnostics.
            if (createVirtualEnvResult.ExitCode != 0)
            {
                throw new PrerequisiteException(
                        "Failed to create virtual env.",
                        ResolvingModuleType.Python,
                        createVirtualEnvCommand,
                        createVirtualEnvResult.Error,
                        createVirtualEnvResult.Output);
            }

            return (envName, workingFolder);
        }

        private async Task<IReadOnlyCollection<PipTextTreeRow>> ResolveDependencies()
        {
            var dependencyTreeResolveCommand = _commandsProvider.BuildResolveDependenciesCommand(_envName);

            var commandResult = await _commandExecutor
                    .ExecuteCommandAndReadOutputFile(new CommandRequest(_workingFolder, dependencyTreeResolveCommand));

            // A failure here throws BuildDependenciesHierarchyException, unlike the
            // PrerequisiteException thrown by the setup steps.
            if (commandResult.ExitCode != 0)
            {
                throw new BuildDependenciesHierarchyException(
                        "Failed to resolve pip dependency tree",
                        ResolvingModuleType.Python,
                        dependencyTreeResolveCommand,
                        commandResult.Error,
                        commandResult.Output);
            }

            return PipTextTreeRow.Parse(commandResult.Output);
        }

        /// <summary>
        /// Installs each requirement line on its own and returns true when at least one failed,
        /// which the caller reports as a partial result. It throws only when there were failures
        /// and no successes: with three requirement lines of which one fails it returns true; if
        /// all three fail it throws InstallDependenciesFailureException; a file holding only
        /// comments or options installs nothing and returns false.
        /// </summary>
        private async Task<bool> InstallRequirements(
                    string requirementsFilePath,
                    IScanMetadataCollectionScope scope,
                    IDictionary<string, string> proxyEnvVars)
        {
            using var fileReader = File.OpenText(requirementsFilePath);
            var encounteredError = false;
            var fileInstallSuccessCount = 0;
            // Relative archive paths in the file are resolved against this folder, because the
            // install commands run in the temp working folder.
            string workingDirectory = Path.GetDirectoryName(requirementsFilePath);

            while (fileReader.Peek() > 0)
            {
                string line = (await fileReader.ReadLineAsync())?.Trim();

                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                {
                    continue;
                }

                // Inline comments are stripped after the full-line check, so an option or
                // requirement followed by " # note" is matched on its own text.
                line = RemoveComments(line);

                // Nested requirement files referenced by -r are skipped, not followed.
                if (line.StartsWith("-r"))
                {
                    continue;
                }
                else if (line.StartsWith("-i") || line.StartsWith("--index-url") ||
                         line.StartsWith("--extra-index-url"))
                {
                    // Index options go to the provider instead of being installed; the provider is
                    // passed to every later install, so requirements below this line can use the
                    // option, while lines above it were already installed.
                    _pipExtraArgumentsProvider.UpdateArguments(line);

                    continue;
                }
                else
                {
                    // Editable (-e) lines go to pip unchanged; any other line is wrapped in double
                    // quotes, so a specifier like pkg>=1.0 stays one shell argument, and IsLocal
                    // first makes archive file names absolute.
                    var requirementId = line.StartsWith("-e") ? line : $"\"{IsLocal(line, workingDirectory)}\"";

                    var executeResult =
                        await ExecutePipCommand(requirementId, _pipExtraArgumentsProvider, proxyEnvVars);

                    if (executeResult.ExitCode == 0)
                    {
                        fileInstallSuccessCount++;
                    }
                    else
                    {
                        // A failing line is logged and recorded in the scope, and the loop moves
                        // on to the next line.
                        encounteredError = true;

                        _logger.Warning(
                                $"Cannot install the package specified by '{line}' at {requirementsFilePath} due to an error: {executeResult.Error}");

                        scope.AddDiagnosticStringValue("RequirementLineInstallationError", executeResult.Error);
                    }
                }
            }

            // Only whether index URLs were set is recorded, not the URLs themselves.
            scope.AddDiagnosticBoolValue("IndexUrl", !_pipExtraArgumentsProvider.IndexUrl.IsNullOrEmpty());
            scope.AddDiagnosticBoolValue("ExtraIndexUrl", !_pipExtraArgumentsProvider.ExtraIndexUrl.IsNullOrEmpty());

            if (encounteredError && fileInstallSuccessCount == 0)
            {
                throw new InstallDependenciesFailureException(
                        $"Failed to install pip dependencies for file: {requirementsFilePath}",
                        ResolvingModuleType.Python);
            }

            return encounteredError;
        }

        private Task<CommandResult> ExecutePipCommand(
                    string requirementId,
                    IPipExtraArgumentsProvider pipExtraArgumentsProvider,
                    IDictionary<string, string> proxyEnvVars)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out var extraArguments);
            // extraArgs holds the complete command: the built install command for this requirement
            // plus the configured extra Pip arguments.
            var extraArgs = _commandsProvider.BuildInstallRequirementCommand(_envName, requirementId,
                    pipExtraArgumentsProvider)
                + " " + extraArguments;

            _logger.Info("Executing `" + extraArgs + "` in _workingFolder=" + _workingFolder);

            // The result is returned without checking its exit code; InstallRequirements counts
            // successes and failures from it.
            return _commandExecutor.ExecuteCommand(new CommandRequest(_workingFolder, extraArgs, proxyEnvVars));
        }

        private async Task InstallPipDependencyTreeModule(IDictionary<string, string> proxyEnvVars)
        {
            string installDependencyTreeCommand = _commandsProvider.BuildInstallDependencyTreeCommand(_envName);

            CommandResult installationResult = await _commandExecutor.ExecuteCommand(
                    new CommandRequest(_workingFolder, installDependencyTreeCommand, proxyEnvVars));

            if (installationResult.ExitCode != 0)
            {
                throw new PrerequisiteException(
                        "Failed to install pip dependency tree",
                        ResolvingModuleType.Python,
                        installDependencyTreeCommand,
                        installationResult.Error,
                        installationResult.Output);
            }
        }

        public void Dispose()
        {
            // Repeated calls return at once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // A null path means ResolveDependencies was never called or failed before the
            // environment was created, so there is nothing to delete.
            if (_envFolderPath == null)
            {
                return;
            }

            try
            {
                if (Directory.Exists(_envFolderPath))
                {
                    new DirectoryInfo(_envFolderPath).Delete(true);
                }
                else
                {
                    _logger.Warning(
                            $"Could not remove the '{_envName}' virtualenv. Couldn't find the environment directory {_envFolderPath}");
                }
            }
            catch (Exception e)
            {
                // Deletion errors are logged as warnings and swallowed, so Dispose does not throw.
                _logger.Warning(
                        $"Could not remove the '{_envName}' virtualenv at {_envFolderPath} due to an error.", e);
            }
        }

        public DependencyType DependencyType => DependencyType.Pip;

        /// <summary>
        /// Runs the installation test command with no working folder and reports whether it
        /// succeeded; it needs no environment, so it can be called before ResolveDependencies.
        /// </summary>
        public Task<bool> IsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(
                    new CommandRequest(_commandsProvider.BuildInstallationTestCommand()));
        }

        /// <summary>
        /// Removes everything from the first whitespace followed by # to the end and trims:
        /// "requests==2.0  # pinned" becomes "requests==2.0", while a # with no space before it, as
        /// in "pkg#egg=x", is kept.
        /// </summary>
        private string RemoveComments(string inputValue)
        {
            // inline comments always start with whitespace and then #
            return Regex.Replace(inputValue, @"\s#.*", string.Empty).Trim();
        }

        /// <summary>
        /// Returns the line unchanged unless it names a .whl, .tar.gz or .zip file, which is joined
        /// to the requirements file folder: "dist/pkg-1.0.whl" with "/src" becomes
        /// "/src/dist/pkg-1.0.whl", and Path.Combine keeps a rooted line as it is.
        /// </summary>
        private string IsLocal(string line, string directoryName)
        {
            if (!EndsWithZip(line))
            {
                return line;
            }

            return Path.Combine(directoryName, line);
        }

        /// <summary>
        /// The suffix checks are case-sensitive, so "PKG.WHL" is not treated as a local archive.
        /// </summary>
        private bool EndsWithZip(string file) => file.EndsWith(".whl") || file.EndsWith(".tar.gz") || file.EndsWith(".zip");
    }
}
