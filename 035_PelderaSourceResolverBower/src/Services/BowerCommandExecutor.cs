/*
 * Builds and runs the shell commands used for Bower: checking that bower runs, checking npm's
 * global listing for a tool, and running bower-dependency-tree for a whole project or for one
 * dependency. The full-tree run and the tool install check turn a nonzero exit code into an
 * exception. The single-dependency tree and the resolver check return the raw command result for
 * the caller to judge. Values placed inside the command text pass through QuoteArgument, except
 * the additional parameters, which are appended as given.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Bower.Services
{
    public class BowerCommandExecutor : IBowerCommandExecutor
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// {0} is replaced by a package name; -g makes npm list globally installed packages.
        /// </summary>
        private const string BowerIsDependencyInstalledCommand = "npm list -g {0}";
        private const string BowerVersionCommand = "bower --version";
        private const string BowerDependencyTreeRunCommand = "bower-dependency-tree -l error";
        /// <summary>
        /// Matched as a regular expression against stderr; it holds no regex metacharacters, so it
        /// matches as literal text.
        /// </summary>
        private const string BowerPrivateArtifactoryRegexError = "URL sources can't resolve targets";

        public BowerCommandExecutor(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        /// <summary>
        /// True when bower --version runs successfully; the command runs without a working
        /// directory.
        /// </summary>
        public Task<bool> IsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(BowerVersionCommand));
        }

        public async Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters)
        {
            // Extra parameters go after the base command and its log flag; an empty value leaves
            // only a trailing space.
            string resolveCommand = $"{BowerDependencyTreeRunCommand} {bowerAdditionalParameters}";
            var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, resolveCommand));
            // A nonzero exit is turned into an exception whose type depends on what stderr
            // contains.
            if (processOutput.ExitCode != 0)
            {
                throw ParseResolveDependencyTreeCommandError(processOutput);
            }

            return processOutput;
        }

        public Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters)
        {
            // Name and version are joined with # and quoted; for example, jquery and 3.1 give
            // "jquery#3.1".
            var resolveCommand = $"{BowerDependencyTreeRunCommand} {QuoteArgument(dependency + "#" + version)} {bowerAdditionalParameters}";
            _logger.Info($"Executing: {resolveCommand}");
            // The exit code is not checked here; the caller receives the result as it is.
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, resolveCommand));
        }

        public async Task CheckBowerDependencyTreeIsInstalled(string workingDirectory)
        {
            var command = string.Format(BowerIsDependencyInstalledCommand, "bower-dependency-tree");
            // Uses the output-file variant of execution, unlike the tree commands.
            var result = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingDirectory, command));
            if (result.ExitCode != 0)
            {
                throw new InstallDependenciesFailureException("Failed to install bower dependency tree",
                                                              ResolvingModuleType.Bower, command,
                                                              result.Error, result.Output);
            }
        }

        public Task<CommandResult> IsResolverInstalled(string resolver)
        {
            // The resolver name is quoted; the command runs without a working directory, and the
            // caller judges the exit code.
            var resolveCommand = string.Format(BowerIsDependencyInstalledCommand, QuoteArgument(resolver));
            return _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(resolveCommand));
        }

        /// <summary>
        /// Removes double quotes, dollar signs and backticks, then wraps the rest in double quotes;
        /// for example, a"b$c becomes "abc" and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sanitized = (value ?? string.Empty)
                .Replace("\"", string.Empty)
                .Replace("$", string.Empty)
                .Replace("`", string.Empty);
            return "\"" + sanitized + "\"";
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so the throw in the caller sets the stack
        /// trace. Stderr containing the URL-sources message yields
        /// PrivateArtifactoryInaccessibleException, and anything else yields
        /// InstallDependenciesFailureException. Both record the base command without the extra
        /// parameters.
        /// </summary>
        private static Exception ParseResolveDependencyTreeCommandError(CommandResult processOutput)
        {
            var isPrivateArtifactoryRegexError =
                Regex.Match(processOutput.Error, BowerPrivateArtifactoryRegexError);
            if (!isPrivateArtifactoryRegexError.Success)
            {
                return new InstallDependenciesFailureException("Failed to resolve bower dependencies",
                    ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error,
                    processOutput.Output);
            }

            return new PrivateArtifactoryInaccessibleException(
                "Failed to resolve bower dependencies - URL sources can't resolve targets",
                ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error, processOutput.Output)
            {
                Command = BowerDependencyTreeRunCommand, Error = processOutput.Error, Output = processOutput.Output
            };
        }
    }
}
