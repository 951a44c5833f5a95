/*
 * Runs Swift Package Manager to print a manifest's dependency tree as JSON, and reports the
 * installed tool version. ExecuteDependencyResolutionCommand first requires `swift package
 * --version` to succeed. It then builds the working directory from the project path and the
 * manifest's folder, and adds a proxy environment variable when one is configured. Next it makes
 * sure the manifest exists and that every target folder the manifest names under Sources or Tests
 * exists, creating any that are missing. Only then does it run show-dependencies, retrying only
 * while stderr reports an HTTP 500 from a requested URL. GetToolVersionOutput serves both the
 * install check and GetExecutionEnvironmentInfo, returning null when the command fails.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using MoreLinq;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmCommandExecutor :
        ISwiftPmCommandExecutor
    {
        /// <summary>
        /// Matches the quoted name after `.target(name:`, starting at the opening quote and
        /// stopping before the closing one, so `.target(name: "Core")` yields `"Core`. Matching is
        /// case-sensitive, so the `Target` inside `.testTarget(` is not matched here.
        /// </summary>
        private static readonly Regex RegexTarget = new("(?<=.target\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as RegexTarget, but for `.testTarget(name: "...")` declarations, whose
        /// folders live under Tests.
        /// </summary>
        private static readonly Regex RegexTargetTest = new("(?<=.testTarget\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Stderr text that marks a failure as worth retrying; any other failing exit throws at
        /// once.
        /// </summary>
        private static readonly Regex RequestedUrlError500Pattern = new("The requested URL returned error: 500", RegexOptions.Compiled);

        private readonly ICommandExecutor _commandExecutor;
        private readonly IProxyBuilder _proxyBuilder;
        private readonly IProjectContext _projectContext;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        private const string SwiftPmVersionCommand = "swift package --version";
        /// <summary>
        /// Also used in the retry log line and in the exception that ParseBuildCommandError builds.
        /// </summary>
        private const string SwiftPmDependencyTreeCommandFormat = "swift package show-dependencies --format json";

        private const string PackageManager = "SwiftPm";
        private const string Info = "SwiftPm package manager";

        /// <summary>
        /// Captures everything after the fixed prefix, so "Swift Package Manager - Swift 5.9.0"
        /// gives the version "5.9.0".
        /// </summary>
        private static readonly Regex ParsePackageManagerVersionRegex = new Regex("Swift\\sPackage\\sManager\\s\\-\\sSwift\\s(?<version>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Number of extra attempts after the first; with the default of 3 the command runs at most
        /// 4 times.
        /// </summary>
        private readonly int _maxRetries;
        /// <summary>
        /// Its combined token is passed when reading the manifest in CheckFolders.
        /// </summary>
        private readonly CancellationTokenContext _cancellationToken;
        public SwiftPmCommandExecutor(
            IProjectContextProvider projectContextProvider,
            ICommandExecutor commandExecutor,
            IProxyBuilder proxyBuilder,
            IExtendedLogger logger,
            IFileSystem fileSystem,
            ICancellationTokenProvider cancellationTokenProvider,
            int maxRetries = 3)
        {
            _projectContext = projectContextProvider.GetProjectContext();
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
            _fileSystem = fileSystem;
            _maxRetries = maxRetries;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        private static readonly string TargetPattern = @"(?<=.target\(\s*name:\s*)\""([^\""]|\\.)+";
        private static readonly string TargetTestPattern = @"(?<=.testTarget\(\s*name:\s*)\""([^\""]|\\.)+";

        public async Task<CommandResult> ExecuteDependencyResolutionCommand(string manifestFileRelativePath)
        {
            // Checked before touching the file system, so a missing toolchain surfaces as a
            // PrerequisiteException with SwiftPmIsNotAvailable rather than as a command failure.
            var swiftInstalled = await SwiftIsInstalled();
            if (swiftInstalled == false)
            {
                throw new PrerequisiteException("Swift Package Manager is not available",
                    ResolvingModuleType.SwiftPm,
                    DependencyResolverStatus.SwiftPmIsNotAvailable);
            }

            // With ProjectPath "/repo" and manifest "pkg/Package.swift" this gives "/repo/pkg". A
            // manifest at the project root has an empty directory name, so the project path itself
            // is used; the ?? also covers a null directory name.
            var workingDirectory = _fileSystem.Path.Combine(_projectContext.ProjectPath, _fileSystem.Path.GetDirectoryName(manifestFileRelativePath) ?? "");

            // An empty proxy leaves the environment dictionary null, so the command runs without
            // the proxy variable.
            var proxy = _proxyBuilder.GetProxy(_projectContext.ScanArguments.Proxies);
            var envVars = string.IsNullOrEmpty(proxy)
                ? null
                : new Dictionary<string, string>
                {
                    { Constants.ProxyEnvVarName, proxy }
                };

            // Must run before the command: it throws when the manifest is missing and creates
            // target folders the manifest expects.
            await CheckFolders(workingDirectory, _fileSystem.Path.GetFileName(manifestFileRelativePath));
            // Gives the throw after the loop a value even when _maxRetries is negative and the
            // loop body never runs.
            var result = new CommandResult();
            // Counts from 0 through _maxRetries inclusive, that is _maxRetries + 1 attempts in
            // all.
            for (int retries = 0; retries <= _maxRetries; retries++)
            {
                if (retries > 0)
                {
                    _logger.Info($"Retry execute command: {SwiftPmDependencyTreeCommandFormat}");
                }

                result = await _commandExecutor.ExecuteCommand(new CommandRequest(
                    workingDirectory,
                    SwiftPmDependencyTreeCommandFormat,
                    envVars,
                    ExecutionEnvironment.SwiftPm
                ));

                if (result.ExitCode == 0)
                {
                    return result;
                }

                //Check for transitive connection errors
                var error500 = RequestedUrlError500Pattern.Match(result.Error);
                // Only a 500 from a requested URL loops again; any other non-zero exit throws at
                // once with that attempt's output and error.
                if (!error500.Success)
                {
                    throw ParseBuildCommandError(result.Output, result.Error);
                }
            }

            // Reached only after every attempt failed with the 500 error; the exception carries
            // the last attempt's streams.
            throw ParseBuildCommandError(result.Output, result.Error);
        }


        /// <summary>
        /// Runs the version command in the given environment. A failed command leaves the version
        /// null, which is still recorded under the SwiftPm package manager name.
        /// </summary>
        public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
        {
            var swiftPmOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, SwiftPmVersionCommand);
            var swiftPmVersion = swiftPmOutput != null
                ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, swiftPmOutput, ParsePackageManagerVersionRegex)
                : null;

            return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, swiftPmVersion);
        }

        /// <summary>
        /// Success of the version command alone counts as installed; its output is not parsed here.
        /// </summary>
        private async Task<bool> SwiftIsInstalled()
        {
            var swiftOutput = await GetToolVersionOutput(ExecutionEnvironment.SwiftPm, PackageManager, SwiftPmVersionCommand);
            return swiftOutput != null;
        }

        /// <summary>
        /// tempDir is the manifest's working directory; Sources and Tests are resolved beneath it.
        /// </summary>
        private async Task CheckFolders(string tempDir, string manifestFile)
        {
            var pathManifest = _fileSystem.Path.Combine(tempDir, manifestFile);
            if (!_fileSystem.File.Exists(pathManifest))
            {
                throw new PrerequisiteException(
                    $"The necessary manifest file does not exist: {pathManifest}",
                    ResolvingModuleType.SwiftPm,
                    DependencyResolverStatus.NecessaryFileDoesNotExist
                );
            }
            // Reads the manifest as text so the target declarations can be found with the regexes.
            var checkFolderContent = await _fileSystem.ReadFileAsync(pathManifest, _logger, _cancellationToken.CombinedCancellationToken);

            var sourcesFolder = _fileSystem.Path.Combine(tempDir, "Sources");
            // Each `.target` name maps to Sources/<name>. TrimStart removes the leading quote that
            // the match includes, so `"Core` becomes Sources/Core.
            RegexTarget.Matches(checkFolderContent).ForEach(x =>
            {
                var targetFolder = _fileSystem.Path.Combine(sourcesFolder, x.Value.TrimStart(new[] { '\n', '\r', '"' }));
                // Names such as "../Other" resolve outside Sources and are skipped, so no folder
                // is created beyond it.
                if (IsInsideFolder(sourcesFolder, targetFolder))
                {
                    CheckFolderPremisses(targetFolder);
                }
            });

            var testsFolder = _fileSystem.Path.Combine(tempDir, "Tests");
            // Same handling for `.testTarget` names, resolved under Tests.
            RegexTargetTest.Matches(checkFolderContent).ForEach(x =>
            {
                var targetFolder = _fileSystem.Path.Combine(testsFolder, x.Value.TrimStart(new[] { '\n', '\r', '"' }));
                if (IsInsideFolder(testsFolder, targetFolder))
                {
                    CheckFolderPremisses(targetFolder);
                }
            });
        }

        /// <summary>
        /// Compares fully resolved paths. A relative path of "..", one starting with "../", or a
        /// rooted one (for example another drive) means outside. Base /w/Sources against
        /// /w/Sources/../Other gives "../Other", so false. Equal paths give ".", so true.
        /// </summary>
        private bool IsInsideFolder(string baseFolder, string pathFolder)
        {
            var fullBase = _fileSystem.Path.GetFullPath(baseFolder);
            var fullPath = _fileSystem.Path.GetFullPath(pathFolder);
            var relative = _fileSystem.Path.GetRelativePath(fullBase, fullPath);
            return relative != ".."
                && !relative.StartsWith(".." + _fileSystem.Path.DirectorySeparatorChar)
                && !_fileSystem.Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Creates the folder when it is missing; an empty or null path does nothing.
        /// </summary>
        private void CheckFolderPremisses(string pathFolder)
        {
            if (string.IsNullOrEmpty(pathFolder))
            {
                return;
            }

            if (!(_fileSystem.Directory.Exists(pathFolder)))
            {
                _fileSystem.Directory.CreateDirectory(pathFolder);
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it; callers throw it, with both stderr and
        /// stdout attached.
        /// </summary>
        private static Exception ParseBuildCommandError(string processOutput, string processError)
        {
            return new InstallDependenciesFailureException(
                $"Failed to run {SwiftPmDependencyTreeCommandFormat} command",
                ResolvingModuleType.SwiftPm,
                SwiftPmDependencyTreeCommandFormat,
                processError,
                processOutput
            );
        }

        /// <summary>
        /// Runs with an empty working directory and logs the attempt. On failure it logs and
        /// returns null instead of throwing. `tool` is passed only to the two log calls.
        /// </summary>
        private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
        {
            _logger.PackageManagerExecutingCommand(packageManager, command, tool);
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment));
            if (!result.Success)
            {
                _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
                return null;
            }

            return result.Output;
        }
    }
}
