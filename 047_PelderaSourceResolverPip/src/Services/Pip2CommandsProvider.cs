/*
 * Builds shell command strings for a Python 2 environment. The virtualenv is created with
 * "python", and every install and pipdeptree command is prefixed with that environment's
 * activation script so it runs inside it. Only strings are returned; the caller runs them.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class Pip2CommandsProvider : IPipServiceCommandsProvider
{
    private const string InstallCommandFormat = "python -m pip install {0} {1} --no-input";
    private const string InstallFileCommand = "python -m pip install -r {0} --no-input";
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public Pip2CommandsProvider(IOperatingSystemProvider operatingSystemProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
    }

    /// <summary>
    /// For env "venv", this gives "source venv/bin/activate &amp;&amp; cmd" on non-Windows systems
    /// and "venv\Scripts\activate &amp;&amp; cmd" on Windows.
    /// </summary>
    private string CombineCommandWithActivation(string envName, string command)
    {
        if (!_operatingSystemProvider.IsWindows())
        {
            return $"source {envName}/bin/activate && {command}";
        }

        return $"{envName}\\Scripts\\activate && {command}";
    }

    public PythonVersion PythonVersion => PythonVersion.Two;

    public string BuildInstallationTestCommand()
    {
        return "pip -V";
    }

    public string BuildCreateVirtualEnvCommand(string envName)
    {
        return $"python -m virtualenv {envName}";
    }

    public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
    {
        // Extra arguments such as index URLs come before the requirement. With empty extra
        // arguments this gives "python -m pip install  \"flask\" --no-input", with two spaces.
        var command = string.Format(InstallCommandFormat, extraArgumentsProvider.GetArguments(), requirementId);
        return CombineCommandWithActivation(envName, command);
    }

    public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
    {
        var command = string.Format(InstallFileCommand, requirementsFile);
        return CombineCommandWithActivation(envName, command);
    }

    public string BuildInstallDependencyTreeCommand(string envName)
    {
        return CombineCommandWithActivation(envName, "python -m pip install pipdeptree");
    }

    public string BuildResolveDependenciesCommand(string envName)
    {
        // The '-e' option leaves pipdeptree, setuptools and wheel out of the printed tree.
        return CombineCommandWithActivation(envName, "python -m pipdeptree -e pipdeptree,setuptools,wheel");
    }

}
