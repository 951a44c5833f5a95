/*
 * Starts an external program directly, without a shell or window, in the given working directory,
 * with stdout and stderr redirected as UTF-8. The caller owns the returned Process and should
 * drain both streams, since a full redirected pipe can stall the child.
 */
using System.Diagnostics;
using System.Text;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Represents a process manager.
/// </summary>
public sealed class ProcessManager : IProcessManager
{
    public Process? ExecuteProcess(string workingDirectory, string processName, string args, IDictionary<string, string> environmentVariables)
    {
        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = workingDirectory,
            FileName = processName,
            Arguments = args,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        AddUserEnvironmentVariables(startInfo, environmentVariables);

        return Process.Start(startInfo);
    }
    
    private static void AddUserEnvironmentVariables(ProcessStartInfo startInfo, IDictionary<string, string> environmentVariables)
    {
        // Clearing first drops every inherited variable, PATH included, so the child sees only the
        // supplied pairs; a null dictionary leaves its environment empty.
        startInfo.EnvironmentVariables.Clear();
        foreach (var (key, value) in environmentVariables ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            startInfo.EnvironmentVariables[key] = value;
        }
    }
}
