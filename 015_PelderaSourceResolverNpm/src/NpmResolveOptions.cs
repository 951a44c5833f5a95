/*
 * Holds the settings for resolving one package.json, as filled in by NpmResolveOptionsAnalyzer,
 * and fixes the dependency type and resolver name in the base class.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolveOptions : ResolveOptions
{
	public NpmResolveOptions(bool installDependencies, bool useLerna, bool lernaHoist, string configFileFullPath = null)
		: base(DependencyType.Npm, "NpmDependencyResolver")
	{
		// The analyzer passes its useNpmLock result here.
		InstallDependencies = installDependencies;
		UseLerna = useLerna;
		LernaHoist = lernaHoist;
		ConfigFileFullPath = configFileFullPath;
	}

	public bool InstallDependencies { get; }

	public bool UseLerna { get; }

	public bool LernaHoist { get; }

	/// <summary>
	/// Null when no config path is given, which is the default.
	/// </summary>
	public string ConfigFileFullPath { get; }
}
