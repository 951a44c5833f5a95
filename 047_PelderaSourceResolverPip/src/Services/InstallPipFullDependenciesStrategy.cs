/*
 * Installs the whole requirements file with a single pip command. It is chosen when partial
 * results are not requested.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class InstallPipFullDependenciesStrategy : IInstallPipDependenciesStrategy
{
    private readonly IScanArguments _scanArguments;

    public InstallPipFullDependenciesStrategy(IScanArgumentsProvider scanArgumentsProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<InstallationResultDto> TryInstall(
        IPipCommandExecutor pipCommandExecutor,
        string requirementsFilePath,
        string envName,
        string workingFolder,
        IScanMetadataCollectionScope scope,
        IDictionary<string, string>? proxyEnvVars,
        string pipAdditionalParameters)
    {
        var installResult = await pipCommandExecutor.InstallPip(requirementsFilePath, proxyEnvVars,envName, workingFolder, pipAdditionalParameters);
        // Any nonzero exit stops resolution of this file with an exception that carries pip's
        // error text and output.
        if (installResult.ExitCode != 0)
            throw new InstallDependenciesFailureException("Failed to install pip requirements file", ResolvingModuleType.Pip, null, installResult.Error, installResult.Output);
        // On success, a DTO is returned with no fields set, since no per-line data is gathered.
        return new InstallationResultDto();
    }

    public bool CanInstall()
    {
        // True only when partial results are not requested, the opposite of the one-by-one
        // strategy.
        return !_scanArguments.ShouldResolvePartialResults;
    }
}
