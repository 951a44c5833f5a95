/*
 * Prerequisite bundle: a command, how to run it, a test that flags its result as failed, and an
 * optional fallback.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker;

public interface IPreRequisite
{
    public string Command { get; }
    public Func<string, Task<CommandResult>> ExecuteCommand { get; }
    public Func<CommandResult, bool> FailCondition { get; }
    public IFallback? Fallback { get; }
}
