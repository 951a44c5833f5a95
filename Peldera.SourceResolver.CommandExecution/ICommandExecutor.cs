/*
 * Three ways to run a CommandRequest with an optional timeout: get its result, get it through an
 * output file, or get only success.
 */
namespace Peldera.SourceResolver.CommandExecution;

public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null);
    Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null);
    Task<CommandResult> ExecuteCommand(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null);
}
