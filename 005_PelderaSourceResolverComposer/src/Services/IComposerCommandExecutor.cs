/*
 * Runs Composer: checks whether a given binary is usable, and runs it with arguments in a working
 * directory.
 */
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerCommandExecutor
{
    Task<bool> IsComposerInstalled(string composerPath);
    Task<CommandResult> ExecuteComposerCommand(string workingDirectory, string composerPath, string args);
}
