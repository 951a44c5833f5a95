/*
 * Contract for running a command request, either returning its result or only reporting whether it
 * succeeded.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.CommandExecution;

public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request);
    Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request);
    Task<CommandResult> ExecuteCommand(CommandRequest request);
}
