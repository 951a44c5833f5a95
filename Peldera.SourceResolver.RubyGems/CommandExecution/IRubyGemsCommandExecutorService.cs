/*
 * Contract for running RubyGems tooling: checking whether gem and Bundler respond, and running
 * Bundler lock creation for a manifest, on top of the environment-info command contract.
 */
namespace Peldera.SourceResolver.RubyGems.CommandExecution
{
    using System.Threading.Tasks;
    using Peldera.SourceResolver.CommandExecution;
    using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

    public interface IRubyGemsCommandExecutorService : IExecutionEnvironmentInfoCommandExecutor
    {
        Task<bool> IsGemAvailable();

        Task<bool> IsBundlerAvailable();

        Task<CommandResult> RunLockCreationCommand(string workingDirectory,
            string manifestRelativeFilePath, string lockFilePath);
    }
}
