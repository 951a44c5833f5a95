/*
 * Builds shell command strings for a Python 3 environment. The interpreter is "python" on Windows
 * and "python3" elsewhere. Every install and pipdeptree command is prefixed with the virtualenv's
 * activation script so it runs inside that environment, and only strings are returned.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class Pip3CommandsProvider : IPipServiceCommandsProvider
{
    private const string InstallCommandFormat = "{0} -m pip install {1} {2} --no-input";
    private const string InstallFileCommand = "{0} -m pip install -r {1} --no-input";
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public Pip3CommandsProvider(IOperatingSystemProvider operatingSystemProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
    }

    /// <summary>
    /// The name is evaluated on every use, so each command picks the interpreter for the current
    /// operating system.
    /// </summary>
    private string Python3Executable => _operatingSystemProvider.IsWindows() ? "python" : "python3";

    public PythonVersion PythonVersion => PythonVersion.Three;

    private string CombineCommandWithActivation(string envName, string command)
    {
        if (!_operatingSystemProvider.IsWindows())
        {
            return $"source {envName}/bin/activate && {command}";
        }

        return $"{envName}\\Scripts\\activate && {command}";
    }

    public string BuildInstallationTestCommand()
    {
        // This check is not wrapped in activation, so it tests whichever pip3 is found on the
        // current path.
        return "pip3 -V";
    }

    public string BuildCreateVirtualEnvCommand(string envName)
    {
        return $"{Python3Executable} -m virtualenv {envName}";
    }

    public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
    {
        // For example, on Linux with env "venv", empty extra arguments and "\"flask\"", this gives
        // "source venv/bin/activate && python3 -m pip install  \"flask\" --no-input".
        var command = string.Format(InstallCommandFormat, Python3Executable, extraArgumentsProvider.GetArguments(), requirementId);
        return CombineCommandWithActivation(envName, command);
    }

    public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
    {
        var command = string.Format(InstallFileCommand, Python3Executable, requirementsFile);
        return CombineCommandWithActivation(envName, command);
    }

    public string BuildInstallDependencyTreeCommand(string envName)
    {
        return CombineCommandWithActivation(envName, $"{Python3Executable} -m pip install pipdeptree");
    }

    public string BuildResolveDependenciesCommand(string envName)
    {
        // The '-e' option leaves pipdeptree, setuptools and wheel out of the dependency tree
        // output.
        return CombineCommandWithActivation(envName, $"{Python3Executable} -m pipdeptree -e pipdeptree,setuptools,wheel");
    }

}
