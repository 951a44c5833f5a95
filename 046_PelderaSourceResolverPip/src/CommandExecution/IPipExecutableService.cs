/*
 * Describes one Python installation: its executable, version, install-check command and default
 * pipdeptree version.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipExecutableService
{
    string GetExecutable();

    PythonVersion PythonVersion { get; }
    
    string GetInstallationVerificationCommand();

    string GetPipDepTreeDefaultVersion();
}
