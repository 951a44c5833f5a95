/*
 * Contract for one way of installing dependencies into a virtual environment. CanInstall is a
 * separate boolean query, and TryInstall returns an InstallationResultDto.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal interface IInstallPipDependenciesStrategy
{
    Task<InstallationResultDto> TryInstall(string envName, string workingFolder, string requirementsFilePath,
        string pipAdditionalParameters, IScanMetadataCollectionScope scope, IPipCommandExecutor pipCommandExecutor, IDictionary<string, string>? proxyEnvVars);

    bool CanInstall();
}
