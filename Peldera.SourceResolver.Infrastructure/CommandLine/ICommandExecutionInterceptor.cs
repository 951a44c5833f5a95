/*
 * Lets a command's process name, arguments and environment be rewritten into an
 * AdaptedProcessInfo.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.CommandLine;

public interface ICommandExecutionInterceptor
{
    AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables);
}
