/*
 * Runs Maven-related commands through the shared ICommandExecutor, and each request carries an
 * ExecutionEnvironment. Environment info comes from one "mvn --version" run whose output is parsed
 * twice, once for the Java version and once for the Maven version. A failed or blank run yields
 * ExecutionEnvironmentInfo.Empty. IsMavenInstalled reuses that version command, while
 * IsNativeMavenApiInstalled only asks the executor whether "maven-resolver version" succeeds.
 * GetToolVersionOutput is the shared helper: it logs the attempt and turns a failed command into
 * null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Maven.CommandExecutor
{
    internal sealed class MavenCommandExecutor : IMavenCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
    {
        private readonly IExtendedLogger _logger;
        private readonly ICommandExecutor _commandExecutor;

        /// <summary>
        /// Lazily takes the text between "Java version:" and the next comma, leading space
        /// included, so " Java version: 1.2.3, vendor: x" yields " 1.2.3". The label must be
        /// preceded by whitespace to match.
        /// </summary>
        private static readonly Regex ParseJavaVersionRegex = new("\\sJava\\sversion\\:(?<version>.*?)\\,", RegexOptions.Compiled);
        /// <summary>
        /// Takes the text after "Apache Maven " up to the next whitespace, so "Apache Maven 1.2.3
        /// (abc)" yields "1.2.3". A version with no whitespace after it does not match.
        /// </summary>
        private static readonly Regex ParsePackageManagerVersionRegex = new("Apache\\sMaven\\s(?<version>.*?)\\s", RegexOptions.Compiled);
        private const string CheckMavenInstallCommand = "mvn --version";
        private const string CheckMavenResolverInstallCommand = "maven-resolver version";

        public MavenCommandExecutor(IExtendedLogger logger, ICommandExecutor commandExecutor)
        {
            _logger = logger;
            _commandExecutor = commandExecutor;
        }

        public Task<CommandResult> InvokeCliService(string workingDirectory, string command,
            IDictionary<string, string> environmentVariables = null)
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, environmentVariables, ExecutionEnvironment.Maven));
        }

        public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(
            ExecutionEnvironment executionEnvironment)
        {
            var executionEnvironmentInfo = ExecutionEnvironmentInfo.Empty;
            var mavenVersionOutput = await GetToolVersionOutput(executionEnvironment, Constants.PackageManager, CheckMavenInstallCommand);
            // Blank output counts as failure even when the command itself succeeded, so both
            // versions are parsed only from non-empty text.
            if (string.IsNullOrWhiteSpace(mavenVersionOutput))
            {
                // Failed to resolve execution environment. It is possible the package manager is not supported
                return executionEnvironmentInfo;
            }

            var javaVersion = ToolVersionParser.ParseToolVersion(_logger, Constants.Tool, mavenVersionOutput,
                ParseJavaVersionRegex);

            var packageManagerVersion = ToolVersionParser.ParseToolVersion(_logger, Constants.PackageManager,
                mavenVersionOutput, ParsePackageManagerVersionRegex);
            return executionEnvironmentInfo.WithPackageManagerInfo(Constants.PackageManager, packageManagerVersion)
                .WithLanguageInfo(Constants.Tool, javaVersion);
        }

        public async Task<bool> IsMavenInstalled()
        {
            var versionOutput =
                await GetToolVersionOutput(ExecutionEnvironment.Maven, Constants.PackageManager, CheckMavenInstallCommand);
            // Only success matters here and the output is not parsed; GetToolVersionOutput returns
            // null for any failed run.
            return versionOutput != null;
        }

        public Task<bool> IsNativeMavenApiInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new(string.Empty, CheckMavenResolverInstallCommand, ExecutionEnvironment.Maven));
        }

        private async Task<string> GetToolVersionOutput(ExecutionEnvironment executionEnvironment,
            string packageManager, string command, string tool = null)
        {
            _logger.PackageManagerExecutingCommand(packageManager, command, tool);
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment));
            if (result.Success)
            {
                return result.Output;
            }

            _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
            return null;
        }
    }
}
