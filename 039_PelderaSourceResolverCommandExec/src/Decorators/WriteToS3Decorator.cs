/*
 * Base decorator that holds an inner command executor and forwards every ICommandExecutor call to
 * it unchanged. Subclasses override the virtual methods to add work around the forwarded call.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.CommandExecution.Decorators;

public abstract class WriteToS3Decorator : ICommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;

    protected WriteToS3Decorator(ICommandExecutor commandExecutor)
    {
        _commandExecutor = commandExecutor;
    }

    public virtual Task<CommandResult> ExecuteCommand(CommandRequest request) =>
        _commandExecutor.ExecuteCommand(request);

    public virtual Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request) =>
        _commandExecutor.ExecuteCommandAndReadOutputFile(request);

    public virtual Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request) => 
        _commandExecutor.IsCommandSuccessfullyExecuted(request);
}
