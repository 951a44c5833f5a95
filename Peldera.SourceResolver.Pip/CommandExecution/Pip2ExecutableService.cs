/*
 * Supplies fixed Python 2 settings for pip commands: the "python" executable, the "python -m pip
 * -V" check built from it, default version strings for the dependency-tree and graphviz modules,
 * and the PipPython27 environment.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution
{
  internal sealed class Pip2ExecutableService : IPipExecutableService
  {
    public string GetExecutable() => "python";

    public PythonVersion PythonVersion => PythonVersion.Python2;

    public string GetInstallationVerificationCommand() => GetExecutable() + " -m pip -V";

    public string GetPipDepTreeDefaultVersion() => "2.2.1";

    public string GetGraphvizDefaultVersion() => "0.16";

    public ExecutionEnvironment ExecutionEnvironment { get; set; } = ExecutionEnvironment.PipPython27;
  }
}
