/*
 * Builds a prerequisite from a command, its executor, a failure test on the result, and an
 * optional fallback.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker;

public interface IGradlePreRequisiteCheckerFactory
{
	IPreRequisite Create(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback = null);
}
