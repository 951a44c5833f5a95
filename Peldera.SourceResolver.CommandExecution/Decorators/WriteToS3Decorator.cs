/*
 * Base decorator that holds one inner executor and passes every call to it unchanged; subclasses
 * override the virtual methods to add work around the call.
 */
namespace Peldera.SourceResolver.CommandExecution.Decorators;

public abstract class WriteToS3Decorator : ICommandExecutor
{
    /// <summary>
    /// Set only in the constructor; all default behaviour comes from this instance.
    /// </summary>
    private readonly ICommandExecutor _commandExecutor;
    protected WriteToS3Decorator(ICommandExecutor commandExecutor) =>
        _commandExecutor = commandExecutor;
    
    public virtual Task<CommandResult> ExecuteCommand(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null) =>
        _commandExecutor.ExecuteCommand(request, commandExecutionTimeout);

    public virtual Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null) =>
        _commandExecutor.ExecuteCommandAndReadOutputFile(request, commandExecutionTimeout);

    public virtual Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null) =>
        _commandExecutor.IsCommandSuccessfullyExecuted(request, commandExecutionTimeout);
}
