using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Peldera.SourceResolver.CommandExecution
{
    public sealed class ProcessManager : IProcessManager
    {
        public Process ExecuteProcess(string workingDirectory, string processName, string args, IDictionary<string, string> environmentVariables)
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
                StandardErrorEncoding = Encoding.UTF8,
            };

            AddUserEnvironmentVariables(startInfo, environmentVariables);
            return Process.Start(startInfo);
        }

        private static void AddUserEnvironmentVariables(ProcessStartInfo startInfo, IDictionary<string, string> environmentVariables)
        {
            // At this stage we already have the environment variables for the user
            // and were already injected into the process start info by CaProcess.
            // Therefore, in case we have some env vars we would like to use while executing the command
            // We do not want the subprocess to inherit the parent environment.
            startInfo.EnvironmentVariables.Clear();
            

            //Inject environment variables
            foreach (var (name, value) in environmentVariables ?? Enumerable.Empty<KeyValuePair<string,string>>())
            {
                startInfo.EnvironmentVariables[name] = value;
            }
        }
    }
}
