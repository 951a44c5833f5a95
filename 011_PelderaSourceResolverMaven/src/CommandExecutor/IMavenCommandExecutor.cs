/*
 * Contract for running commands in a working directory with optional environment variables, and
 * for checking whether Maven or the native resolver exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Maven.CommandExecutor;

internal interface IMavenCommandExecutor
{
    Task<CommandResult> InvokeCliService(string workingDirectory, string command, IDictionary<string, string> environmentVariables = null);
    Task<bool> IsMavenInstalled();

    bool IsNativeMavenApiInstalled();
}
