/*
 * Builds npm command strings for a given executable path and exposes the execution environment
 * they are meant for. Only the dependency-tree command varies by workspace, lock-file and dev
 * flags, with dev defaulting to false.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandProvider
{
    ExecutionEnvironment ExecutionEnvironment { get; }

    string BuildPackageLockFileFormatCommand(string npmPath);

    string BuildInstallDependenciesCommandFormatCommand(string npmPath);

    string BuildDependencyTreeJsonCommand(string npmPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed, bool dev = false);

    string BuildAuditSignaturesCommand(string npmPath);
}
