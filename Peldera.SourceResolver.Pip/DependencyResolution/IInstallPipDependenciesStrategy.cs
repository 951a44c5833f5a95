/*
 * An install strategy exposes a priority and a CanInstall check. TryInstall takes the environment,
 * manifest, extra parameters, executor and proxy variables, and returns an InstallationResultDto.
 */
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal interface IInstallPipDependenciesStrategy
{
    int Priority { get; }

    bool CanInstall();

    Task<InstallationResultDto> TryInstall(string venvPath, string baseDirectory, string manifestFilePath, string additionalParameters, IPipCommandExecutor commandExecutor, IDictionary<string, string> proxyEnvVars);
}
