/*
 * Installs the whole requirements file with one executor call. A PackageManagerException becomes
 * an unsuccessful result that carries the exception, and a normal return becomes success.
 * CanInstall always returns true, and its priority is 0 against 1 for the one-by-one strategy.
 * Results are built with the parameterless constructor, so IsPartialResult stays false and
 * PotentialPrivate is empty.
 */
#region

using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;

#endregion

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallPipFullDependenciesStrategy : IInstallPipDependenciesStrategy
{
    public int Priority => 0;

    public bool CanInstall() => true;

    public async Task<InstallationResultDto> TryInstall(
        string              venvPath,
        string              baseDirectory,
        string              manifestFilePath,
        string              additionalParameters,
        IPipCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars
    ) {
        try
        {
            // Tries to resolve all the dependencies of the manifest file.
            await commandExecutor.InstallRequirementsFile(
                proxyEnvVars,
                additionalParameters,
                manifestFilePath,
                baseDirectory,
                venvPath
            );
        }
        catch (PackageManagerException exception)
        {
            // Only PackageManagerException is caught. Any other exception leaves this method
            // unhandled.
            return new InstallationResultDto
                   {
                       IsSuccess = false, Exception = exception
                   };
        }

        return new InstallationResultDto
               {
                   IsSuccess = true, Exception = null
               };
    }
}
