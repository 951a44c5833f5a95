/*
 * Contract for getting a Process from a program name, arguments, working directory and environment
 * variables.
 */
using System.Diagnostics;

namespace Peldera.SourceResolver.CommandExecution;

public interface IProcessManager
{
    Process ExecuteProcess(string workingDirectory, string processName, string args, IDictionary<string, string> environmentVariables);
}
