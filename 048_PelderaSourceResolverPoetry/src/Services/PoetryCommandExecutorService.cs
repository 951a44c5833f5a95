/*
 * Builds poetry command lines and runs them through the shared command executor in the Poetry
 * execution environment. The availability check runs without a working directory and reports only
 * success. The other three run in the given folder and return the raw command result.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Poetry.Services
{
    public sealed class PoetryCommandExecutorService : IPoetryCommandExecutorService
    {
        private const string PoetryPath = "poetry";
        private const string CommandInstallDependencies = "install";
        private const string CommandGetDependencies = "show";
        private const string FlagVersion = "--version";
        private const string FlagTree = "--tree";

        private readonly ICommandExecutor _commandExecutor;

        public PoetryCommandExecutorService(ICommandExecutor commandExecutor)
        {
            _commandExecutor = commandExecutor;
        }
        
        public Task<bool> IsPoetryInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{PoetryPath} {FlagVersion}", ExecutionEnvironment.Poetry));
        }

        /// <summary>
        /// Used only when the manifest has no poetry.lock beside it.
        /// </summary>
        public Task<CommandResult> InstallDependencies(string workingDirectory)
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, $"{PoetryPath} {CommandInstallDependencies}", ExecutionEnvironment.Poetry));
        }

        /// <summary>
        /// Flat "poetry show" listing, one package per line, read by the versions parser.
        /// </summary>
        public Task<CommandResult> GenerateDependenciesVersions(string workingDirectory)
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, $"{PoetryPath} {CommandGetDependencies}", ExecutionEnvironment.Poetry));
        }

        /// <summary>
        /// The "poetry show --tree" listing, parsed into rows by PoetryTextTreeRow.Parse.
        /// </summary>
        public Task<CommandResult> GenerateDependencyTree(string workingDirectory)
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, $"{PoetryPath} {CommandGetDependencies} {FlagTree}", ExecutionEnvironment.Poetry));
        }
    }
}
