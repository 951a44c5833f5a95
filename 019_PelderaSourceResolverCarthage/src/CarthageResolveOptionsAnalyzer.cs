/*
 * Builds the Carthage resolve options for a scan from the list of relative file paths. Each path
 * named Cartfile is checked for sibling Cartfile.resolved and Cartfile.private files through
 * IFileSystem, and an options entry is added for each file found, keyed by its path relative to
 * the base directory. When Cartfile.resolved exists it gets the tree-building entry and the
 * Cartfile is flagged not to be resolved; Cartfile.private gets an entry marked private. A failure
 * for one Cartfile is logged and the loop moves on.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage
{
	public sealed class CarthageResolveOptionsAnalyzer : IResolveOptionsAnalyzer
	{
		private readonly IFileSystem _fileSystem;
		private readonly IExtendedLogger _logger;

		public CarthageResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
		{
			_fileSystem = fileSystem;
			_logger = logger;
		}

		public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
			IEnumerable<string> relativeFilePaths,
			string baseDirectory,
			IScanArguments scanArguments)
		{
			var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

			// Only paths whose file name is Cartfile are kept; Cartfile.resolved and
			// Cartfile.private are not matched here and are reached only as siblings.
			var files = GetManifestFiles(relativeFilePaths);
			foreach (var file in files)
			{
				try
				{
					var manifestFileFullPath = Path.Combine(baseDirectory, file);
					var privateManifestFileFullPath = GetPrivateManifestFile(manifestFileFullPath);
					var resolvedManifestFileFullPath = GetResolvedManifestFile(manifestFileFullPath);
					
					var relativeManifestFile = RemoveBaseDirectory(manifestFileFullPath, baseDirectory);

					var hasResolvedManifestFile = !string.IsNullOrWhiteSpace(resolvedManifestFileFullPath);
					
					_logger.Debug($"Found Cartfile: {relativeManifestFile}");

					if (hasResolvedManifestFile)
					{
						var relativeResolvedManifest = RemoveBaseDirectory(resolvedManifestFileFullPath!, baseDirectory);
						// Example: ios/Cartfile with ios/Cartfile.resolved present adds
						// ios/Cartfile.resolved, resolved normally, and ios/Cartfile with the skip
						// flag set, which the resolver answers with
						// SuccessWithoutResolvingDependencies.
						dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeResolvedManifest, new CarthageResolveOptions(relativeResolvedManifest, false));
					}

					dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeManifestFile, new CarthageResolveOptions(relativeManifestFile, false, hasResolvedManifestFile));
					
					var relativePrivateManifestFile = RemoveBaseDirectory(privateManifestFileFullPath, baseDirectory);
					// An absent private file comes back as an empty path, stays empty after
					// RemoveBaseDirectory, and is skipped here.
					if (!string.IsNullOrWhiteSpace(relativePrivateManifestFile))
						dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativePrivateManifestFile, new CarthageResolveOptions(relativePrivateManifestFile, isPrivate: true));
				}
				catch (Exception ex)
				{
					// Entries already added for this Cartfile before the failure remain in the
					// configuration.
					_logger.Error($"Fail to add {file} to resolution", ex);
				}
			}
			// The work is synchronous; the result is only wrapped in a completed task.
			return dependencyResolutionConfiguration.ToTask();
		}

		private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
		{
			return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("Cartfile"));
		}

		private static string RemoveBaseDirectory(string path, string baseDirectory)
		{
			// Removes the base directory by ordinal prefix, then any leading separators, e.g.
			// /repo/ios/Cartfile with base /repo gives ios/Cartfile; a path outside the base only
			// loses its leading separators.
			var relative = path.StartsWith(baseDirectory, StringComparison.Ordinal) ? path.Substring(baseDirectory.Length) : path;
			return relative.TrimStart(Path.DirectorySeparatorChar);
		}

		private string GetPrivateManifestFile(string manifestFileFullPath)
		{
			var parentDirectory = Path.GetDirectoryName(manifestFileFullPath);

			// With no parent directory there is no sibling to look for; the empty string signals
			// absence to the caller.
			if (string.IsNullOrEmpty(parentDirectory))
				return string.Empty;
			
			var privateFile = Path.Combine(parentDirectory, "Cartfile.private");
			if (!_fileSystem.FileExists(privateFile))
				return string.Empty;
		
			_logger.Debug($"Found Cartfile.private: {privateFile}");
			return privateFile;
		}
		
		private string GetResolvedManifestFile(string manifestFileFullPath)
		{
			var parentDirectory = Path.GetDirectoryName(manifestFileFullPath);

			if (string.IsNullOrEmpty(parentDirectory))
				return string.Empty;
			
			var resolvedFile = Path.Combine(parentDirectory, "Cartfile.resolved");
			if (!_fileSystem.FileExists(resolvedFile))
				return string.Empty;
		
			_logger.Debug($"Found Cartfile.resolved: {resolvedFile}");
			return resolvedFile;
		}
	}
}
