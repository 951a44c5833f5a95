/*
 * Builds npm command lines for the Npm6 execution environment. The install formats keep a {0} slot
 * that NpmCommandExecutor fills with a --userconfig flag or with nothing. The tree-listing command
 * is complete as returned. Audit signatures are not supported by this provider.
 */
using System;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class Npm6CommandProvider : INpmCommandProvider
{
    private const string CommandCreatePackageLockFileFormat = @"install --package-lock-only --ignore-scripts {0}";

    private const string CommandInstallDependenciesCommandFormat = @"install --ignore-scripts {0}";

    private const string CommandCreateDevDependencyTreeJson = @"ls --dev --all --json --package-lock";

    private const string CommandCreateProdDependencyTreeJson = @"ls --prod --all --json --package-lock";

    public ExecutionEnvironment ExecutionEnvironment => ExecutionEnvironment.Npm6;

    public string BuildPackageLockFileFormatCommand(string npmPath) =>
       $"{npmPath} {CommandCreatePackageLockFileFormat}";

    public string BuildInstallDependenciesCommandFormatCommand(string npmPath) =>
       $"{npmPath} {CommandInstallDependenciesCommandFormat}";

    /// <summary>
    /// Only dev picks a flag; the workspace and package-lock parameters are ignored, so the listing
    /// always reads the lock file, e.g. "npm ls --prod --all --json --package-lock".
    /// </summary>
    public string BuildDependencyTreeJsonCommand(string npmPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed, bool dev = false)
    {
        var dependencyTypeFlag = dev ? CommandCreateDevDependencyTreeJson : CommandCreateProdDependencyTreeJson;

        return $"{npmPath} {dependencyTypeFlag}";
    }

    /// <summary>
    /// NpmCommandExecutor.IsSignaturesVerified catches this exception and reports the signatures as
    /// not verified.
    /// </summary>
    public string BuildAuditSignaturesCommand(string npmPath) =>
        throw new NotImplementedException();
}
