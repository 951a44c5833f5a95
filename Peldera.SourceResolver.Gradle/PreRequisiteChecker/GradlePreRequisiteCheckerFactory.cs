/*
 * Creates PreRequisite instances behind the IGradlePreRequisiteCheckerFactory interface. Each
 * instance holds a command, the delegate that runs it, the predicate that marks its result as
 * failed, and the fallback applied on failure.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker;

[ExcludeFromCodeCoverage]
public sealed class GradlePreRequisiteCheckerFactory : IGradlePreRequisiteCheckerFactory
{
    public IPreRequisite Create(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback)
    {
        return new PreRequisite(command, executeCommand, failCondition, fallback);
    }
}
