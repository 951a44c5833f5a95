/*
 * Supplies fixed settings for the Pip2 variant: "python" as the executable, "pip -V" as the
 * installation check, and "2.2.1" as the GetPipDepTreeDefaultVersion value.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class Pip2ExecutableService : IPipExecutableService
{
    public string GetExecutable() => "python";

    public PythonVersion PythonVersion => PythonVersion.Pip2;

    public string GetInstallationVerificationCommand() => "pip -V";

    public string GetPipDepTreeDefaultVersion() => "2.2.1";
}
