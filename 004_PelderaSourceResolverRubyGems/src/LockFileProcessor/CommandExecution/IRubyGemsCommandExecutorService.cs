/*
 * Declares the Ruby tool operations the lock-file processor needs: checking that gem and Bundler
 * respond, installing Bundler, and creating a lock file from a manifest path.
 */
using Peldera.SourceResolver.CommandExecution;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.CommandExecution
{
    public interface IRubyGemsCommandExecutorService
    {
        Task InstallBundler();

        Task<bool> IsGemAvailable();

        Task<bool> IsBundlerAvailable();

        Task<CommandResult> RunLockCreationCommand(
            string manifestFilePath,
            string lockFilePath,
            string[] includeScopes = null,
            string[] excludeScopes = null);
    }
}
