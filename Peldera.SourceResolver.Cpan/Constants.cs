/*
 * Collects the fixed strings for resolving CPAN dependencies through Carton: the manifest and
 * snapshot file names, the executable with its install and tree subcommands, and the messages for
 * Carton failures.
 */
namespace Peldera.SourceResolver.Cpan;

public static class Constants
{
    public const string ManifestFileName = "cpanfile";
    public const string LockFileName = "cpanfile.snapshot";
    public const string CartonExecutable = "carton";
    public const string InstallCommand = "install";
    public const string ShowTreeCommand = "tree";
    
    public const string CartonNotAvailableMessage = "Carton is not available.";
    public const string CartonErrorInstallModulesFailed = "Installing modules failed";
    public const string CartonSnapshotFileMissing = "Can't find cpanfile.snapshot";
    public const string FailedToInstallMessage = "Failed to install Cpan dependencies";
}
