/*
 * Runs the gem and Bundler command-line tools through the shared command executor. Every version
 * check goes through GetToolVersionOutput, which runs the command in the project path fixed at
 * construction and turns a failed command into a logged null. The availability checks reduce that
 * to a bool, and GetExecutionEnvironmentInfo parses the outputs into version info. Lock creation
 * builds a bundler lock command whose environment variables select the manifest and skip installs,
 * and runs it in the caller's working directory.
 */
namespace Peldera.SourceResolver.RubyGems.CommandExecution
{
    using System.Collections.Generic;
    using System.IO.Abstractions;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Logging.Abstractions.Interfaces;
    using Peldera.SourceResolver.CommandExecution;
    using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
    using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
    using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
    using Peldera.SourceResolver.PackageManagersDomain.Extensions;

    public sealed class RubyGemsCommandExecutorService: IRubyGemsCommandExecutorService
    {
        private readonly IExtendedLogger _logger;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Read once at construction; all version checks run here, while lock creation uses the
        /// caller's workingDirectory instead.
        /// </summary>
        private readonly string _projectPath;

        private const string CheckGemCommand = "gem --version";
        private const string CheckBundlerCommand = "bundler --version";

        /// <summary>
        /// {0} takes the lock file path, e.g. /tmp/x/Gemfile.lock gives bundler lock
        /// --lockfile="/tmp/x/Gemfile.lock" plus two trailing spaces; the quotes keep a path
        /// containing spaces as one argument.
        /// </summary>
        private const string GenerateLockCommand = "bundler lock --lockfile=\"{0}\"  ";
        private const string PackageManager = "RubyGems";
        private const string Tool = "Bundler";

        public RubyGemsCommandExecutorService(IExtendedLogger logger, ICommandExecutor commandExecutor,
            IProjectContextProvider projectContextProvider, IFileSystem fileSystem)
        {
            _logger = logger;
            _commandExecutor = commandExecutor;
            _fileSystem = fileSystem;
            _projectPath = projectContextProvider.GetProjectContext().ProjectPath;
        }

        /// <summary>
        /// Fills the info step by step and stops at the first failing tool, so a caller may get no
        /// versions, only the gem version, or both.
        /// </summary>
        public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
        {
            var executionEnvironmentInfo = ExecutionEnvironmentInfo.Empty;
            
            var gemToolOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, CheckGemCommand);

            // A null output means the command failed and was already logged, so the empty info is
            // returned without checking Bundler.
            if (gemToolOutput == null!)
                return executionEnvironmentInfo;
            
            var parsedGemVersionString =
                ToolVersionParser.ParseToolVersion(_logger, PackageManager, gemToolOutput);
                    
            executionEnvironmentInfo = executionEnvironmentInfo.WithPackageManagerInfo(PackageManager, parsedGemVersionString);
                    
            var bundlerToolOutput =
                await GetToolVersionOutput(executionEnvironment, PackageManager, CheckBundlerCommand, Tool);

            // A Bundler failure still returns the gem version recorded above.
            if (bundlerToolOutput == null!)
                return executionEnvironmentInfo;
            
            var parsedBundlerVersionString = ToolVersionParser.ParseToolVersion(_logger, 
                Tool, bundlerToolOutput, ParseBundlerVersionRegex);
                    
            return executionEnvironmentInfo.WithAdditionalToolInfo(Tool, parsedBundlerVersionString);
        }
        
      
        /// <summary>
        /// The named group takes all text after the prefix, e.g. "Bundler version 2.4.10" gives
        /// "2.4.10".
        /// </summary>
        private static readonly Regex ParseBundlerVersionRegex = new Regex(@"Bundler\sversion\s(?<version>.*)", RegexOptions.Compiled);

        public Task<bool> IsGemAvailable()
        {
            return RunCommandAndCheckForSuccess(CheckGemCommand);
        }

        public Task<bool> IsBundlerAvailable()
        {
            return RunCommandAndCheckForSuccess(CheckBundlerCommand);
        }

        public Task<CommandResult> RunLockCreationCommand(string workingDirectory,
            string manifestRelativeFilePath, string lockFilePath)
        {
            string command = string.Format(GenerateLockCommand, lockFilePath);

            // Only the file name is kept, e.g. "sub/Gemfile.dev" gives "Gemfile.dev".
            string manifestFileName = _fileSystem.Path.GetFileName(manifestRelativeFilePath);

            Dictionary<string, string> envVariables = new()
            {
                // BUNDLE_NO_INSTALL
                // Sets the no-install flag for Bundler,
                // instructing Bundler to skip installing gems listed in the Gemfile, if they are not already installed.
                { "BUNDLE_NO_INSTALL", "TRUE" },

                // BUNDLE_GLOBAL_GEM_CACHE
                // Enables the global gem cache, causing Bundler to use a shared cache directory for all Bundler projects.
                // This can help speed up subsequent locking.
                { "BUNDLE_GLOBAL_GEM_CACHE", "TRUE" },

                // BUNDLE_GEMFILE
                // Specifies the custom Gemfile to use for generating the lock file.
                // It takes precedence over the project's Gemfile.
                { "BUNDLE_GEMFILE", manifestFileName }
            };

            CommandRequest commandRequest = new CommandRequest(workingDirectory, command, envVariables,
                ExecutionEnvironment.RubyGems);
            // The result goes back as is; unlike the version checks, a failure here is not logged
            // in this class.
            return _commandExecutor.ExecuteCommand(commandRequest);
        }

        /// <summary>
        /// Always runs in the RubyGems environment; the output text is ignored and only success
        /// counts.
        /// </summary>
        private async Task<bool> RunCommandAndCheckForSuccess(string command)
        {
            string toolVersionOutput = 
                await GetToolVersionOutput(ExecutionEnvironment.RubyGems, PackageManager, command);

            return toolVersionOutput != null;
        }

        /// <summary>
        /// Returns the output on success, even if it is empty, and null on failure after logging
        /// it; callers test for null to detect failure.
        /// </summary>
        private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, 
            string packageManager, string command, string tool = null)
        {
             _logger.PackageManagerExecutingCommand(packageManager, command, tool);
            
            var res = await _commandExecutor.ExecuteCommand(new CommandRequest(_projectPath, command,
                executionEnvironment));

            if (res.Success)
            {
                return res.Output;
            }

            _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
                
            return null;
        }
    }
}
