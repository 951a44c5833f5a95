/*
 * Runs sbt and Scala commands for the sbt resolver. Version commands use a quick timeout, return
 * null on failure, and feed the install check and the version info, which parse versions with
 * regexes. ExecuteCommand treats a non-zero exit or any "module not found" line as failure. It
 * turns the output into an exception: a private-repository access error when a timeout,
 * refused-connection or "Private Repository" pattern matches, else a general compile failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Sbt.Services
{
    public sealed class SbtCommandExecutor : ISbtCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
    {
        /// <summary>
        /// Takes the whole line after "copying runtime jar" plus any three characters and a newline
        /// as the sbt version.
        /// </summary>
        private static readonly Regex ParseSbtVersionRegex = new Regex(@"copying\sruntime\sjar...\n(?<version>.*)", RegexOptions.Compiled);
        private static readonly Regex ParseScalaVersionRegex = new Regex(@"Scala\scode\srunner\sversion\s(?<version>.*?)-", RegexOptions.Compiled);
        private const string SbtVersionCommand = "sbt --script-version";
        /// <summary>
        /// "yes c" keeps piping "c" into sbt so any interactive prompt is answered rather than
        /// blocking.
        /// </summary>
        private const string SbtVersionCommandWithInput = "yes c | sbt --script-version";
        private const string ScalaVersionCommand = "scala --version";
        /// <summary>
        /// Captures the rest of the line after "module not found:", case-insensitively in
        /// ExecuteCommand.
        /// </summary>
        private const string ModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";
        private const string PrivateArtifactoryWindowsTimeoutErrorRegex = "Connection timed out: connect\\)\\)? while downloading \\s*([^\\n\\r]*)";
        private const string PrivateArtifactoryLinuxTimeoutErrorRegex = @"Connection\stimed\sout\)\)?\swhile\sdownloading\s*([^\[]*)";
        private const string PrivateArtifactoryConnectionRefusedErrorRegex = @"Connection\srefused\)\)?\swhile\sdownloading\s*([^\[]*)";
        private const string PrivateArtifactoryUsingIvy = "(\"Private\\sRepository\".*)";
        private const string PackageManager = "Sbt";
        private const string Language = "Scala";
        private readonly IExtendedLogger _logger;
        private readonly ICommandExecutor _commandExecutor;

        /// <summary>
        /// Order matters: TryMatchRegex stops at the first matching pattern, and group 1 of every
        /// pattern supplies the message text.
        /// </summary>
        private readonly string[] _regexPatterns = new[]
        {
            PrivateArtifactoryWindowsTimeoutErrorRegex,
            PrivateArtifactoryLinuxTimeoutErrorRegex,
            PrivateArtifactoryConnectionRefusedErrorRegex,
            PrivateArtifactoryUsingIvy
        };

        public SbtCommandExecutor(IExtendedLogger logger,
            ICommandExecutor commandExecutor)
        {
            _logger = logger;
            _commandExecutor = commandExecutor;
        }

        /// <summary>
        /// Both version commands run with an empty working directory; a failed command gives an
        /// empty version string rather than an error.
        /// </summary>
        public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
        {
            var sbtVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, SbtVersionCommandWithInput, string.Empty);
            var packageManagerVersion = sbtVersionOutput != null ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, sbtVersionOutput, ParseSbtVersionRegex) : string.Empty;

            var scalaVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, ScalaVersionCommand, string.Empty, Language);
            var scalaToolVersion = scalaVersionOutput != null ? ToolVersionParser.ParseToolVersion(_logger, Language, scalaVersionOutput, ParseScalaVersionRegex) : string.Empty;

            return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, packageManagerVersion)
                .WithLanguageInfo(Language, scalaToolVersion);
        }

        /// <summary>
        /// sbt counts as installed when its version command succeeds in the project folder.
        /// </summary>
        public async Task<bool> IsInstalled(string projectDir) =>
            await GetToolVersionOutput(ExecutionEnvironment.Sbt, PackageManager, SbtVersionCommand, projectDir) != null;

        public async Task<string> ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters)
        {
            // Parameters are appended after one space, e.g. "dependencyTree" and "-v" give
            // "dependencyTree -v".
            var command = additionalParameters.IsNullOrEmpty() ? sbtCommand : $"{sbtCommand} {additionalParameters}";

            var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command, ExecutionEnvironment.Sbt));
            // Unresolved modules fail the call even when sbt exits with 0.
            if (processOutput.ExitCode != 0 || HasUnresolvedDependencies(processOutput.Output))
            {
                throw ParseInstallDependenciesError(processOutput, sbtCommand);
            }

            return processOutput.Output;
        }

        private bool HasUnresolvedDependencies(string output) => Regex.Match(output, ModuleNotFoundRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase).Success;

        /// <summary>
        /// With no pattern match it returns a generic compile failure; otherwise it returns a
        /// private-repository exception listing every match.
        /// </summary>
        private System.Exception ParseInstallDependenciesError(CommandResult processOutput, string command)
        {
            var maybeRegexMatch = TryMatchRegex(processOutput.Output);
            if (!maybeRegexMatch.HasValue)
            {
                return new InstallDependenciesFailureException("Failed to compile sbt",
                    ResolvingModuleType.Sbt,
                    command,
                    processOutput.Error,
                    processOutput.Output);
            }

            // Every pattern is scanned over the whole output, so one line can yield several
            // messages, e.g. "Connection refused)) while downloading lib.jar [" gives "Can't
            // access artifactory: lib.jar.".
            IEnumerable<string> artifactoryErrorMessages = _regexPatterns.SelectMany(p => Regex.Matches(processOutput.Output, p).Cast<Match>()).Select(x => $"Can't access artifactory: {x.Groups[1].Value.Trim()}.");

            return new PrivateArtifactoryInaccessibleException($"{"Failed to compile sbt"} {Environment.NewLine} {string.Join(Environment.NewLine, artifactoryErrorMessages)}",
                ResolvingModuleType.Sbt,
                command,
                processOutput.Error,
                processOutput.Output);
        }

        private Maybe<Match> TryMatchRegex(string text)
        {
            foreach (string pattern in _regexPatterns)
            {
                Match match = Regex.Match(text, pattern);
                if (match.Success)
                {
                    return Maybe<Match>.Set(match);
                }
            }

            return Maybe<Match>.None;
        }

        /// <summary>
        /// Returns stdout, or null when the command fails or times out under the quick timeout.
        /// </summary>
        private async Task<string> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string workingDirectory, string tool = null)
        {
            _logger.PackageManagerExecutingCommand(packageManager, command, tool);

            var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, executionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.Quick));
            if (!commandResult.Success)
            {
                _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
                return null;
            }

            // Some version information is return in std error, other in output. so extracting the relevant information from both. 
            if (commandResult.Output.IsNullOrEmpty() && !commandResult.Error.IsNullOrEmpty() && !tool.IsNullOrEmpty() && tool == Language)
            {
                return commandResult.Error;
            }

            return commandResult.Output;
        }
    }
}
