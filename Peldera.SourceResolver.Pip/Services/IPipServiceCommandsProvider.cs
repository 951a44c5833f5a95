/*
 * Declares the builders for each shell command the pip service runs: checking that pip exists,
 * creating a named virtual environment, installing one requirement, a whole requirements file or
 * the tree module, and printing the dependency tree.
 */
namespace Peldera.SourceResolver.Pip.Services
{
    public interface IPipServiceCommandsProvider
    {
        string BuildInstallationTestCommand();

        string BuildCreateVirtualEnvCommand(string envName);
        string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider);

        string BuildInstallRequirementFileCommand(string envName, string requirementsFile);

        string BuildInstallDependencyTreeCommand(string envName);

        string BuildResolveDependenciesCommand(string envName);
    }
}
