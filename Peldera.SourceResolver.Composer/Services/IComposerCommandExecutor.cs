/*
 * Contract for checking the Composer executable at a given path and for running it with an
 * argument string in a working directory.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerCommandExecutor
{
    Task<bool> IsComposerInstalled(string composerPath);

    Task<CommandResult> ExecuteComposerCommand(string workingDirectory, string composerPath, string args);
}
