/*
 * Runs `swift package show-dependencies --format json` in the manifest's directory and returns the
 * command result. It first checks that `swift package --version` succeeds, then reads the manifest
 * and creates any missing Sources/<target> and Tests/<testTarget> folders named by the regexes,
 * skipping names that resolve outside those base folders. A configured proxy is passed as the
 * https_proxy environment variable. A failed run is retried only when stderr reports an HTTP 500,
 * up to _maxRetries extra times; any other failure, or running out of retries, throws
 * InstallDependenciesFailureException. The whole run is wrapped in a logging span.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmCommandExecutor : ISwiftPmCommandExecutor
    {
        private const string SwiftPmVersionCommand = "swift package --version";
        private const string SwiftPmDependencyTreeCommandFormat = "swift package show-dependencies --format json";
        /// <summary>
        /// A lookbehind anchors on `target(` followed by whitespace, `name:` and whitespace, so the
        /// match starts at the opening quote. It stops before the closing quote: `.target(name:
        /// "Core")` matches `"Core`, and the caller trims the leading quote.
        /// </summary>
        private const string TargetPattern = @"(?<=.target\(\s*name:\s*)\""([^\""]|\\.)+";
        /// <summary>
        /// Same shape as TargetPattern but anchored on `testTarget(`; these names map under the
        /// Tests folder instead of Sources.
        /// </summary>
        private const string TargetTestPattern = @"(?<=.testTarget\(\s*name:\s*)\""([^\""]|\\.)+";
        private readonly ICommandExecutor _commandExecutor;
        private readonly IProxyBuilder _proxyBuilder;
        private readonly IProjectContext _projectContext;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _file;
        /// <summary>
        /// The only stderr text that makes a failed run retryable; any other error ends the loop at
        /// once.
        /// </summary>
        private const string RequestedUrlError500Pattern = "The requested URL returned error: 500";
        /// <summary>
        /// Extra attempts after the first run. The default of 3 allows up to 4 runs in total.
        /// </summary>
        private readonly int _maxRetries;
        /// <summary>
        /// Both regexes are built once per instance with Compiled and Multiline, and reused for
        /// every manifest this executor checks.
        /// </summary>
        private readonly Regex _regexTarget = new Regex(TargetPattern, RegexOptions.Multiline | RegexOptions.Compiled);
        private readonly Regex _regexTargetTest = new Regex(TargetTestPattern, RegexOptions.Multiline | RegexOptions.Compiled);

        public SwiftPmCommandExecutor(IProjectContextProvider projectContextProvider,
            ICommandExecutor commandExecutor,
            IProxyBuilder proxyBuilder,
            IExtendedLogger logger,
            IFileSystem file,
            int maxRetries = 3)
        {
            // The project context is read once here, so ProjectPath and ScanArguments stay fixed
            // for every call on this instance.
            _projectContext = projectContextProvider.GetProjectContext();
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
            _file = file;
            _maxRetries = maxRetries;
        }

        public Task<CommandResult> ExecuteDependencyResolutionCommand(
            IScanMetadataCollectionScope swiftScope,
            string manifestFileRelativePath)
        {
            return _logger.CaptureSpanAsync(nameof(SwiftPmCommandExecutor), () => DependencyResolution(swiftScope, manifestFileRelativePath));
        }

        /// <summary>
        /// Swift counts as available only if the version command succeeds; its output is not
        /// inspected.
        /// </summary>
        private Task<bool> SwiftIsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(
                new CommandRequest(SwiftPmVersionCommand, ExecutionEnvironment.SwiftPm));
        }

        private async Task<CommandResult> DependencyResolution(
            IScanMetadataCollectionScope swiftScope,
            string manifestFileRelativePath)
        {
            // This check comes first, so a missing toolchain fails with SystemNotAvailable before
            // any file is read or folder created.
            if (!await SwiftIsInstalled())
                throw new PrerequisiteException("Swift Package Manager is not available",
                    ResolvingModuleType.SwiftPm, DependencyResolverStatus.SystemNotAvailable);

            // Example: ProjectPath `/repo` and manifest `app/Package.swift` give `/repo/app`. The
            // `?? ""` falls back to the project root when GetDirectoryName returns null.
            var workingDirectory = System.IO.Path.Combine(_projectContext.ProjectPath, System.IO.Path.GetDirectoryName(manifestFileRelativePath) ?? "");

            var proxy = _proxyBuilder.GetProxy(_projectContext.ScanArguments.Proxies, isScanArgument: false);
            // With no proxy, null is passed so no extra variable is set; otherwise the map has a
            // single https_proxy entry.
            Dictionary<string, string> envVars = string.IsNullOrEmpty(proxy) ? null : new() { { Constants.ProxyEnvVarName, proxy } };
            // Throws PrerequisiteFailure if the manifest is missing, and creates the target
            // folders before the command runs.
            CheckFolders(workingDirectory, System.IO.Path.GetFileName(manifestFileRelativePath));
            // This empty result is only reported if the loop body never runs, which happens when
            // _maxRetries is negative.
            var result = new CommandResult();
            // Runs _maxRetries + 1 times: with 3, attempts 0 to 3, and only attempts after the
            // first are logged as retries.
            for (var retries = 0; retries <= _maxRetries; retries++)
            {
                if (retries > 0) _logger.Info($"Retry execute command: {SwiftPmDependencyTreeCommandFormat}");
                result = await _commandExecutor.ExecuteCommand(
                    new CommandRequest(workingDirectory, SwiftPmDependencyTreeCommandFormat, envVars,
                        ExecutionEnvironment.SwiftPm));
                if (result.ExitCode == 0)
                    return result;
                // A non-zero exit whose stderr lacks the HTTP 500 text fails immediately without
                // retrying.
                if (!Regex.Match(result.Error, RequestedUrlError500Pattern).Success)
                    throw ParseBuildCommandError(result.Output, result.Error, swiftScope);
            }

            // Reached only when every attempt failed with the HTTP 500 error; the last attempt's
            // output and error are reported.
            throw ParseBuildCommandError(result.Output, result.Error, swiftScope);
        }

        /// <summary>
        /// tempDir is the working directory that holds the manifest; the folders are resolved
        /// relative to it.
        /// </summary>
        private void CheckFolders(string tempDir, string manifestFile)
        {
            var path = System.IO.Path.Combine(tempDir, manifestFile);
            if (!_file.FileExists(path))
                throw new PrerequisiteException($"The necessary manifest file does not exist: {path}",
                    ResolvingModuleType.SwiftPm, DependencyResolverStatus.PrerequisiteFailure);
            var manifestText = _file.ReadFile(path);
            var sourcesFolder = System.IO.Path.Combine(tempDir, "Sources");
            var testsFolder = System.IO.Path.Combine(tempDir, "Tests");
            _regexTarget.Matches(manifestText).ForEach(x =>
            {
                // TrimStart removes the leading quote the regex captured, plus any leading CR or
                // LF. For example, `"Core` becomes `<dir>/Sources/Core`.
                var targetFolder = System.IO.Path.Combine(sourcesFolder, x.Value.TrimStart('\n', '\r', '\"'));
                // A name such as `../x`, or a rooted path, resolves outside Sources and is
                // skipped, so no folder is created there.
                if (IsWithinFolder(sourcesFolder, targetFolder))
                    CheckFolderPremisses(targetFolder);
            });
            _regexTargetTest.Matches(manifestText).ForEach(x =>
            {
                var targetFolder = System.IO.Path.Combine(testsFolder, x.Value.TrimStart('\n', '\r', '\"'));
                if (IsWithinFolder(testsFolder, targetFolder))
                    CheckFolderPremisses(targetFolder);
            });
        }

        /// <summary>
        /// Compares full paths through a relative path. Example: base `/w/Sources` and path
        /// `/w/Sources/../Tests` give `../Tests`, so the result is false. A rooted relative path,
        /// such as one on another Windows drive, also counts as outside.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            var relative = System.IO.Path.GetRelativePath(System.IO.Path.GetFullPath(baseFolder),
                System.IO.Path.GetFullPath(path));
            return relative != ".."
                   && !relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar)
                   && !System.IO.Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Creates the folder only when it is missing; existing folders and their contents are left
        /// alone.
        /// </summary>
        private void CheckFolderPremisses(string pathFolder)
        {
            if (!_file.DirectoryExists(pathFolder))
                _file.CreateDirectory(pathFolder);
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write `throw` themselves. It
        /// records a processOutput_Failure diagnostic on the scope and carries the command, stderr
        /// and stdout.
        /// </summary>
        private static Exception ParseBuildCommandError(
            string processOutput, string processError, IScanMetadataCollectionScope swiftScope)
        {
            swiftScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            return new InstallDependenciesFailureException(
                $"Failed to run {SwiftPmDependencyTreeCommandFormat} command", ResolvingModuleType.SwiftPm,
                SwiftPmDependencyTreeCommandFormat, processError, processOutput);
        }
    }
}
