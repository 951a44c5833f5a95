/*
 * Installs the whole requirements file with one pip call and throws
 * InstallDependenciesFailureException, carrying pip's error and output, when pip exits non-zero.
 * On success it returns a default result with no partial flag and no potential private packages.
 * It applies only when partial results are not requested.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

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
        var installResult = await pipCommandExecutor.InstallRequirementsFile(proxyEnvVars, pipAdditionalParameters, requirementsFilePath, workingFolder, envName);
        if (installResult.ExitCode != 0)
            throw new InstallDependenciesFailureException("Failed to install pip requirements file", ResolvingModuleType.Pip, null, installResult.Error, installResult.Output);
        return new InstallationResultDto();
    }

    public bool CanInstall()
    {
        // This is the negation of the one-by-one strategy's check, so for a given scan exactly one
        // of the two accepts.
        return !_scanArguments.ShouldResolvePartialResults;
    }
}
