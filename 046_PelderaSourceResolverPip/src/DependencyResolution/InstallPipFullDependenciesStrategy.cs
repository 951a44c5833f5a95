using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallPipFullDependenciesStrategy : IInstallPipDependenciesStrategy
{
    private readonly IScanArguments _scanArguments;

    public InstallPipFullDependenciesStrategy(IScanArgumentsProvider scanArgumentsProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<InstallationResultDto> TryInstall(string envName, string workingFolder, string requirementsFilePath,
        string pipAdditionalParameters, IScanMetadataCollectionScope scope, IPipCommandExecutor pipCommandExecutor,
        IDictionary<string, string> proxyEnvVars)
    {
        await pipCommandExecutor.InstallRequirementsFile(proxyEnvVars, pipAdditionalParameters, requirementsFilePath, workingFolder, envName);
        return new InstallationResultDto();
    }

    public bool CanInstall()
    {
        return !_scanArguments.ShouldResolvePartialResults;
    }
}
