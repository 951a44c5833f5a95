/*
 * Turns Ruby tool operations into command requests and hands each one to the injected executor in
 * the RubyGems environment. The availability checks run version commands in the project root and
 * report only whether they succeeded. InstallBundler sends its request without a working directory
 * and discards the result. RunLockCreationCommand runs bundler lock in the manifest's directory
 * and returns the raw CommandResult. The project path is read once, at construction.
 */
using Humanizer;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.CommandExecution
{
    public sealed class RubyGemsCommandExecutorService : IRubyGemsCommandExecutorService
    {
        private readonly ICommandExecutor _commandExecutor;

        private readonly string _projectPath;

        /// <summary>
        /// These Bundler settings go only to the lock command, not to the availability checks or
        /// the install.
        /// </summary>
        private readonly IDictionary<string, string> _environmentVariables = new Dictionary<string, string>
        {
            { "BUNDLE_NO_INSTALL", "TRUE"},
            { "BUNDLE_GLOBAL_GEM_CACHE", "TRUE"}
        };

        private const string CheckGemCommand = "gem --version";

        private const string CheckBundlerCommand = "bundler --version";

        private const string InstallBundlerCommand = "gem install bundler";

        /// <summary>
        /// {0} receives the lock file path, and the quotes keep a path with spaces as one argument.
        /// </summary>
        private const string GenerateLockCommand = "bundler lock --lockfile=\"{0}\"  ";

        public RubyGemsCommandExecutorService(ICommandExecutor commandExecutor, IProjectContextProvider projectContextProvider)
        {
            _commandExecutor = commandExecutor;
            _projectPath = projectContextProvider.GetProjectContext().ProjectPath;
        }

        public async Task InstallBundler() => await _commandExecutor.ExecuteCommand(new CommandRequest(InstallBundlerCommand, ExecutionEnvironment.RubyGems));

        public async Task<bool> IsGemAvailable() => await RunCommandAndCheckForSuccess(CheckGemCommand);

        public async Task<bool> IsBundlerAvailable() => await RunCommandAndCheckForSuccess(CheckBundlerCommand);

        public async Task<CommandResult> RunLockCreationCommand(
            string manifestFilePath,
            string lockFilePath,
            string[] includeScopes = null,
            string[] excludeScopes = null)
        {
            var lockFileCommand = GenerateLockCommand.FormatWith(lockFilePath);
            // For example, "api/Gemfile" with '/' as separator splits into ["api","Gemfile"], and
            // dropping the last element leaves "api", which is combined with the project path. A
            // bare "Gemfile" leaves an empty string, so the project path itself is used.
            var gemfilePathSplit = manifestFilePath.Split(System.IO.Path.DirectorySeparatorChar);
            var gemfilePathWithoutFilename = string.Join(System.IO.Path.DirectorySeparatorChar, gemfilePathSplit[..^1]);
            var gemfileDirectory = System.IO.Path.Combine(_projectPath, gemfilePathWithoutFilename);

            var lockFile = new CommandRequest(gemfileDirectory, lockFileCommand, _environmentVariables, ExecutionEnvironment.RubyGems);
            return await _commandExecutor.ExecuteCommand(lockFile);
        }

        private async Task<bool> RunCommandAndCheckForSuccess(string command)
        {
            var commandRequest = new CommandRequest(_projectPath, command, ExecutionEnvironment.RubyGems);
            return await _commandExecutor.IsCommandSuccessfullyExecuted(commandRequest);
        }
    }
}
