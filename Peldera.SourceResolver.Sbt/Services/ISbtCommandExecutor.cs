/*
 * Contract for running sbt commands in a project directory and checking sbt availability.
 */
namespace Peldera.SourceResolver.Sbt.Services;

public interface ISbtCommandExecutor
{
    Task<bool> IsInstalled(string projectDir);
    Task<string> ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters);
}
