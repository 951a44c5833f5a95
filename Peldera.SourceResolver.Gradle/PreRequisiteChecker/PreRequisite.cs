/*
 * Holds one step for GradlePreRequisiteChecker. The step has the command text, the delegate that
 * runs it, the predicate that judges its CommandResult as failed, and an optional fallback. The
 * checker applies that fallback when the step fails and later steps remain. All values are set
 * once in the constructor.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker;

public sealed class PreRequisite : IPreRequisite
{
    public string Command { get; }
    
    public Func<string, Task<CommandResult>> ExecuteCommand { get; }
    
    public Func<CommandResult, bool> FailCondition { get; }
    
    public IFallback? Fallback { get; }

    public PreRequisite(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback)
    {
        Command = command;
        ExecuteCommand = executeCommand;
        FailCondition = failCondition;
        Fallback = fallback;
    }
}
