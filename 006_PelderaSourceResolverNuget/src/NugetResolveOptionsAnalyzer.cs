/*
 * Maps each dependency manifest in a scan to the nuget.config that should govern its restore, and
 * returns the mapping as a DependencyResolutionConfiguration. Config files found among the given
 * paths are visited longest path first. Because TryAdd keeps the first entry, the deepest config
 * claims the manifests under its directory before shallower ones can. A root nuget.config reported
 * by the configuration file provider then fills in every manifest still unassigned. A failure on
 * one path is logged with invalid file-name characters stripped, and the other paths are still
 * processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Infra;

namespace Peldera.SourceResolver.Nuget
{
	public sealed class NugetResolveOptionsAnalyzer : IResolveOptionsAnalyzer
	{
		private readonly IConfigurationFileProvider _configurationFileProvider;
		private readonly IExtendedLogger _logger;

		public NugetResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider, IExtendedLogger logger)
		{
			_configurationFileProvider = configurationFileProvider;
			_logger = logger;
		}

		public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
		{
			var result = new DependencyResolutionConfiguration();

			var rootNugetFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, "nuget.config");

			// Longest path first: given a/b/nuget.config and a/nuget.config, the manifest
			// a/b/x.csproj is claimed by a/b, since TryAdd below ignores the later entry from the
			// a config.
			foreach (var absoluteNugetConfigPath in relativeFilePaths.Where(s => Path.GetFileName(s).Equals("nuget.config", StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(s => s.Length))
			{
				try
				{
					var nugetFileDirectory = Path.GetDirectoryName(absoluteNugetConfigPath) ?? string.Empty;
					// A manifest belongs to this config only when it lies under the config's
					// directory with a separator right after the prefix, so directory "src" does
					// not capture "src2/p.csproj". An empty directory (config at the scan root)
					// matches every manifest.
					var manifests = GetManifests(relativeFilePaths).Where(s => nugetFileDirectory.Length == 0 || (s.StartsWith(nugetFileDirectory) && s.Length > nugetFileDirectory.Length && (s[nugetFileDirectory.Length] == '/' || s[nugetFileDirectory.Length] == '\\')));
					var currentDir = Path.Combine(baseDirectory, absoluteNugetConfigPath);

					foreach (var manifestPath in manifests)
					{
						result.FileResolveConfigurations.TryAdd(manifestPath, new NugetResolveOptions(Maybe<string>.Set(currentDir)));
					}
				}
				catch (Exception exception)
				{
					var sanitizedFilePath = Path.GetInvalidFileNameChars().Select(s => $"{s}").Aggregate(absoluteNugetConfigPath, (acc, cur) => acc.Replace(cur, ""));
					_logger.Warning($"Failed to process manifest {sanitizedFilePath}", exception);
				}
			}
			// In this fallback pass, only manifests that no nested config claimed receive the root
			// config path.
			if (rootNugetFilePath != null)
			{
				foreach (var manifestFile in GetManifests(relativeFilePaths))
				{
					try
					{
						if (!result.FileResolveConfigurations.TryGetValue(manifestFile, out _))
						{
							result.FileResolveConfigurations.Add(manifestFile, new NugetResolveOptions(Maybe<string>.Set(rootNugetFilePath)));
						}
					}
					catch (Exception exception)
					{
						var sanitizedFilePath = Path.GetInvalidFileNameChars().Select(s => $"{s}").Aggregate(manifestFile, (acc, cur) => acc.Replace(cur, ""));
						_logger.Warning($"Failed to process manifest {sanitizedFilePath}", exception);
					}
				}
			}
			return result.ToTask();
		}

		private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
		{
			return relativeFilePaths.Where(s => Constants.ManifestFilePattern.IsMatchingAnyPattern(s));
		}
	}
}
