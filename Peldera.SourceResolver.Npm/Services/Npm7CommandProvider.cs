/*
 * Builds npm command lines for the Npm7 execution environment, which SetNpmCommandProvider selects
 * for any npm major above 6. Every install and listing command adds --legacy-peer-deps, and the
 * install formats keep a {0} slot for the --userconfig flag.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class Npm7CommandProvider : INpmCommandProvider
{
    private const string CommandCreatePackageLockFileFormat = @"install --package-lock-only --legacy-peer-deps --ignore-scripts {0}";

    private const string CommandInstallDependenciesCommandFormat = @"install --legacy-peer-deps --ignore-scripts {0}";

    /// <summary>
    /// The slots are {0} for the lock-only flag, {1} for the dev flag and {2} for the workspaces
    /// flag; an empty slot just leaves extra spaces.
    /// </summary>
    private const string CreateDependencyTreeJsonFormat = @"ls {0} --legacy-peer-deps --json --all {1} {2}";

    private const string CommandAuditSignatures = @"audit signatures";

    public ExecutionEnvironment ExecutionEnvironment => ExecutionEnvironment.Npm7;

    public string BuildPackageLockFileFormatCommand(string npmPath)
    {
        return $"{npmPath} {CommandCreatePackageLockFileFormat}";
    }

    public string BuildInstallDependenciesCommandFormatCommand(string npmPath)
    {
        return $"{npmPath} {CommandInstallDependenciesCommandFormat}";
    }

    /// <summary>
    /// Example: with isPackageLockNotAllowed false, hasWorkspaces true, isWorkspace false and dev
    /// false, the result is "npm ls --package-lock-only --legacy-peer-deps --json --all --omit dev
    /// --workspaces=false". Listing from inside a workspace drops --workspaces=false.
    /// </summary>
    public string BuildDependencyTreeJsonCommand(string npmPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed, bool dev = false)
    {
        var generatePackageLock = isPackageLockNotAllowed ? string.Empty : "--package-lock-only";
        var workspacesFlag = hasWorkspaces && !isWorkspace ? "--workspaces=false" : string.Empty;
        var devFlag = dev ? "--include dev" : "--omit dev";
        var arguments = string.Format(CreateDependencyTreeJsonFormat, generatePackageLock, devFlag, workspacesFlag);

        return $"{npmPath} {arguments}";
    }

    public string BuildAuditSignaturesCommand(string npmPath)
    {
        return $"{npmPath} {CommandAuditSignatures}";
    }
}
