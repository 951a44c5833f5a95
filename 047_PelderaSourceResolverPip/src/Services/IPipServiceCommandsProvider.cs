/*
 * Builds the shell command strings for one Python version. The factory requires exactly one
 * provider per requested version and runs the installation test command to see whether that
 * version is present.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IPipServiceCommandsProvider
{
    PythonVersion PythonVersion { get; }

    string BuildInstallationTestCommand();
    string BuildCreateVirtualEnvCommand(string envName);
    string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider);
    string BuildInstallRequirementFileCommand(string envName, string requirementsFile);
    string BuildInstallDependencyTreeCommand(string envName);
    string BuildResolveDependenciesCommand(string envName);
}
