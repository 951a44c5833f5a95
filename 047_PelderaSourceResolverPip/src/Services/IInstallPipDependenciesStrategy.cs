/*
 * Describes one way of installing a requirements file into a virtual environment. PipService picks
 * the strategy with Single over CanInstall, so exactly one registered strategy must return true.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IInstallPipDependenciesStrategy
{
    Task<Models.InstallationResultDto> TryInstall(IPipCommandExecutor pipCommandExecutor, string requirementsFilePath, string envName, string workingFolder,
        IScanMetadataCollectionScope scope, IDictionary<string, string> proxyEnvVars, string pipAdditionalParameters);

    bool CanInstall();
}
