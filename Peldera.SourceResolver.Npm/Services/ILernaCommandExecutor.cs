/*
 * Checks for Lerna and runs its bootstrap command, optionally with hoisting.
 */
namespace Peldera.SourceResolver.Npm.Services;

public interface ILernaCommandExecutor
{
    Task<bool> IsInstalled();

    Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag);
}
