/*
 * Builds npm command strings for an npm major version; the lock-file and install commands are
 * format strings whose placeholder receives the user-config flag.
 */
namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandProvider
{
    string BuildPackageLockFileFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry=false);

    string BuildInstallDependenciesCommandFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry=false);

    string BuildDependencyTreeJsonCommand(string npmPath, bool workspaces, bool dev = false);

    string BuildAuditSignaturesCommand(string npmPath);
}
