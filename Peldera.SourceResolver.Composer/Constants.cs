/*
 * Holds the Composer file names, command-line arguments, a lock-file warning text, and the file
 * patterns that decide which paths Composer handles.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Composer
{
	public static class Constants
    {
		public const string ManifestFileName = "composer.json";
		public const string LockFileName = "composer.lock";

		public const string CommandToInstallDependencies = "install --no-scripts --no-autoloader --ignore-platform-reqs -n";
		public const string CommandToUpdateDependencies = "update --no-scripts --ignore-platform-reqs -n";

		public const string LockFileOutdatedError = "The lock file is not up to date with the latest changes in composer.json. You may be getting outdated dependencies.";

		/// <summary>
		/// A new pattern joining both file names with a comma is built on every access.
		/// </summary>
		public static ScanFilePattern SupportedFilePatterns => 
			new ScanFilePattern($"{ManifestFileName}, {LockFileName}");
    }
}
