/*
 * Immutable result of adapting a command: process name, argument string and optional environment
 * variables, which stay null when none are given. Deconstruct lets callers unpack it as var (name,
 * args, env) = info.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.CommandLine;

public sealed class AdaptedProcessInfo
{
    public AdaptedProcessInfo(string processName, string args, IDictionary<string, string> environmentVariables = null)
    {
        ProcessName = processName;
        Args = args;
        EnvironmentVariables = environmentVariables;
    }
    
    public string ProcessName { get; }
    public string Args { get; }
    public IDictionary<string, string> EnvironmentVariables { get; }

    public void Deconstruct(out string processName, out string args, out IDictionary<string, string> environmentVariables)
    {
        processName = ProcessName;
        args = Args;
        environmentVariables = EnvironmentVariables;
    }
}
