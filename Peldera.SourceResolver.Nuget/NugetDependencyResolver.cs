/*
 * Resolves the NuGet dependency graph of one project file into the shared dependency-resolution
 * service, and returns what that service has collected. The data comes from a packages.lock.json,
 * from an assets model, or from the NuGet CLI, depending on a feature flag and on which files
 * exist. Each target framework's entries become resolved dependencies keyed by name and final
 * version, and the same key is merged across frameworks. Package versions may be raised to the
 * versions the framework ships. The dependency-resolution service holds state across calls, so
 * each run resets it first and ends it last.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.NugetSourceManagement;
using Peldera.SourceResolver.Nuget.Parsers;
using Peldera.SourceResolver.Nuget.Replacements;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.Nuget.TargetFramework;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.IO.Abstractions;
using System.Text.RegularExpressions;


namespace Peldera.SourceResolver.Nuget;

public sealed class NugetDependencyResolver(
	IFrameworkDependenciesProvider frameworkDependenciesProvider,
	IDependencyResolutionService dependencyResolutionService,
	ITargetFrameworkProvider targetFrameworkProvider,
	IExecutionTimeCollector executionTimeCollector,
	IScanArgumentsProvider scanArgumentsProvider,
	ISourceCleaner sourceCleaner,
	INugetService nugetService,
	ICsprojParser csprojParser,
	IExtendedLogger logger,
	IFileSystem fileSystem,
	IFeatureFlagsProvider featureFlagsProvider)
	: IDependencyResolver
{
	/// <summary>
	/// Read once at construction, so a scan-argument change after the resolver is built has no
	/// effect. When set, NuGet config sources are cleaned and framework dependencies are fetched
	/// per target framework instead of once.
	/// </summary>
	private readonly bool _shouldResolvePartialResults = scanArgumentsProvider.GetScanArguments().ShouldResolvePartialResults;
	private readonly IFeatureFlags _featureFlags = featureFlagsProvider.GetFeatureFlags();

	public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
		string baseDirectory,
		string relativeFilePath,
		ResolveOptions? resolveOptions)
	{
		// Wraps the whole resolution in an execution-time measurement for this manifest file under
		// the "DependencyResolver" flow.
		return executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
		{
			return Resolve(resolveOptions, baseDirectory, relativeFilePath);
		}, "DependencyResolver", relativeFilePath, "Nuget", false);
	}

	private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
		ResolveOptions? resolveOptions,
		string baseDirectory,
		string relativeFilePath)
	{
		Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
		Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
		// The cast assumes the caller passes NugetResolveOptions; any other ResolveOptions type
		// throws here, outside the try block.
		var nugetResolveOptions = (NugetResolveOptions)resolveOptions!;
		// Clears state left by a previous file, because the service is shared and accumulates
		// dependencies and status until EndDependencyResolution.
		dependencyResolutionService.ResetDependencyResolution();
		var fullFilePath = fileSystem.Path.Combine(baseDirectory, relativeFilePath);
		var directory = fileSystem.Path.GetDirectoryName(fullFilePath);
		var lockfilePath = fileSystem.Path.Combine(directory ?? throw new InvalidOperationException(), "packages.lock.json");
		dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
		dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
		// Set before the CLI check, so an early return reports MissingNugetPackageManager; later
		// steps overwrite it on every other path.
		dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.MissingNugetPackageManager);
		if (await nugetService.IsUnableToResolveThroughCli(baseDirectory, nugetResolveOptions.ExecutionEnvironment))
		{
			logger.Error("Nuget package manager is not installed");
			// EndDependencyResolution is the only way results leave the service, so both exits
			// from this method call it.
			return dependencyResolutionService.EndDependencyResolution().ToArray();
		}

		try
		{
			var configFile = nugetResolveOptions.NugetConfigFullPath.HasValue
				? nugetResolveOptions.NugetConfigFullPath.Value
				: null;
			if (_shouldResolvePartialResults && configFile != null)
			{
				await sourceCleaner.CleanNugetConfigSources(configFile);
			}

			ResolveDependenciesModel? resolveDependenciesModel = null;
			ResolveAssetsDependenciesModel? assetsDependenciesModel = null;
			var isScaResolveNugetWithAssetFileEnabled = _featureFlags.ScaResolveNugetWithAssetFileEnabled;

			// With the flag on, the order is: existing lock file, then an assets model if one can
			// be obtained, then the CLI. With the flag off, the CLI is always used, and
			// assetsDependenciesModel stays null.
			if (isScaResolveNugetWithAssetFileEnabled)
			{
				if (fileSystem.File.Exists(lockfilePath))
				{
					resolveDependenciesModel = await nugetService.ParsePackagesLockfile(relativeFilePath, lockfilePath);
				}
				else if (nugetService.TryGetAssetsResolutionModel(directory, nugetResolveOptions, relativeFilePath, out var model))
				{
					assetsDependenciesModel = model;
				}
				else
				{
					resolveDependenciesModel = await nugetService.ResolveDependencies(baseDirectory, relativeFilePath, nugetResolveOptions.ExecutionEnvironment, configFile);
				}
			}
			else
			{
				resolveDependenciesModel = await nugetService.ResolveDependencies(baseDirectory, relativeFilePath, nugetResolveOptions.ExecutionEnvironment, configFile);
			}

			// Marked successful before the graph is built; the lock-file branch may then replace
			// this with the model's own status, while the assets branch keeps it.
			dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FinishedSuccessfully);

			if (resolveDependenciesModel is not null && resolveDependenciesModel.ProjectLockFile.HasValue)
			{
				var projectLockFile = resolveDependenciesModel.ProjectLockFile.Value;
				if (projectLockFile?.TargetFrameWorks is not null)
				{
					var resolvedDependencies =
						await GetResolvedDependencies(projectLockFile, nugetResolveOptions.ExecutionEnvironment);
					CreateRelationshipBetweenResolvedDependencies(resolvedDependencies);

					// A non-successful model status means some packages did not resolve, so csproj
					// references missing from the resolved keys are reported as potential private
					// packages.
					if (resolveDependenciesModel.DependencyResolverStatus != DependencyResolverStatus.FinishedSuccessfully)
					{
						//we want to log the potential private packages (all nuget packages which are not resolved)
						await AddPotentialPrivatePackages(resolvedDependencies.Keys.ToHashSet(), fullFilePath);
					}

					dependencyResolutionService.SetDependencyResolverStatus(resolveDependenciesModel.DependencyResolverStatus);
				}
				else
				{
					logger.Warning("Lock file contains no target frameworks. Probably the project does not contain dependencies");
				}
			}
			//try to resolve assets file if lockfile not resolved
			else if (isScaResolveNugetWithAssetFileEnabled && assetsDependenciesModel is not null)
			{
				if (assetsDependenciesModel.ProjectAssetsFile.HasValue)
				{
					var projectAssetsFile = assetsDependenciesModel.ProjectAssetsFile.Value;
					if (projectAssetsFile?.TargetFrameWorks is not null)
					{
						var resolvedDependencies =
							await GetResolvedDependenciesAssets(projectAssetsFile, nugetResolveOptions.ExecutionEnvironment);
						CreateRelationshipBetweenResolvedDependencies(resolvedDependencies);
					}
					else
					{
						logger.Warning("Assets file contains no target frameworks. Probably the project does not contain dependencies");
					}
				}
			}
		}
		catch (PackageManagerException pEx)
		{
			// PackageManagerException carries its own status; any other exception maps to Failed.
			// In both cases the dependencies added before the failure stay in the service and are
			// returned below.
			pEx.Log(logger);
			dependencyResolutionService.SetDependencyResolverStatus(pEx.Status);
			dependencyResolutionService.SetMessage("Nuget package manager failed - " + pEx.Message);
		}
		catch (Exception ex)
		{
			logger.Warning($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NugetDependencyResolver)}", ex);
			dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
			dependencyResolutionService.SetMessage("NugetDependencyResolver failed - " + ex.Message);
		}

		return dependencyResolutionService.EndDependencyResolution().ToArray();
	}

	/// <summary>
	/// Keeps only Transitive and Direct entries; every other lock-file dependency type is skipped
	/// before versions or children are computed.
	/// </summary>
	private static bool NotSupportedDependencyType(NugetDependencyType dependencyType)
	{
		return dependencyType is not (NugetDependencyType.Transitive or NugetDependencyType.Direct);
	}


	/// <summary>
	/// Adds every resolved dependency to the service, then links each child whose
	/// ChildDependencyId.ToString() matches a key in the dictionary. A child with no matching key
	/// gets the default tuple from TryGetValue, whose Id is null, so that child is skipped and no
	/// error is raised.
	/// </summary>
	private void CreateRelationshipBetweenResolvedDependencies(
		IDictionary<string, (ResolvedDependencyId? Id, ResolvedDependencyV2? ResolvedDependency)> allDependencies)
	{
		foreach (var dependency in allDependencies)
		{
			var resolvedDependency = dependency.Value.ResolvedDependency;

			var children = resolvedDependency!.Children;

			dependencyResolutionService.AddDependency(resolvedDependency);

			foreach (var child in children)
			{
				allDependencies.TryGetValue(child.ToString(), out var childResolvedIds);
				if (childResolvedIds.Id is not null && childResolvedIds.ResolvedDependency is not null)
				{
					dependencyResolutionService.AddChildDependency(resolvedDependency, childResolvedIds.ResolvedDependency);
				}
			}
		}
	}

	/// <summary>
	/// Builds a dictionary keyed by "name:finalVersion" from every target framework in the lock
	/// file. When one key appears under several frameworks, the existing entry gains that framework
	/// and any children it lacked instead of being duplicated.
	/// </summary>
	private async Task<IDictionary<string, (ResolvedDependencyId? Id, ResolvedDependencyV2? ResolvedDependency)>> GetResolvedDependencies(ProjectLockFile projectLockFile, ExecutionEnvironment executionEnvironment)
	{
		var resolvedDependencies = new Dictionary<string, (ResolvedDependencyId? Id, ResolvedDependencyV2? ResolvedDependency)>();
		IDictionary<string, string> frameworkDependencies = new Dictionary<string, string>();

		if (!_shouldResolvePartialResults)
		{
			// Without partial results, one framework-dependency map for DotNetPlatform.Unknown
			// serves all target frameworks.
			frameworkDependencies =
				await frameworkDependenciesProvider.GetFrameworkDependencies(DotNetPlatform.Unknown, executionEnvironment, false);
		}

		foreach (var (targetFrameworkVersion, dependencies) in projectLockFile.TargetFrameWorks)
		{
			// The override counter and the replacement cache are per target framework, because the
			// framework map and override decisions can differ between frameworks.
			var numberOfOverrides = 0;
			var versionsReplaced = new Dictionary<string, string>();
			var standardTargetFramework = targetFrameworkProvider.UniformedTargetFramework(targetFrameworkVersion);
			if (_shouldResolvePartialResults)
			{
				frameworkDependencies =
					await frameworkDependenciesProvider.GetFrameworkDependencies(standardTargetFramework, executionEnvironment, true);
			}

			foreach (var (packageName, lockFileDependency) in dependencies)
			{
				if (NotSupportedDependencyType(lockFileDependency.Type))
				{
					continue;
				}
				// The key uses the possibly overridden version. For example, if the lock file says
				// System.Text.Json 4.3.0 and the framework ships 4.5.0, the key becomes
				// "System.Text.Json:4.5.0".
				var overriddenVersion = GetFinalVersion(standardTargetFramework, frameworkDependencies, versionsReplaced, ref numberOfOverrides, packageName, lockFileDependency.Version);

				var packageNameWithFinalVersion = packageName + ":" + overriddenVersion;

				var isDirect = lockFileDependency.Type == NugetDependencyType.Direct;

				var children = GetChildren(standardTargetFramework, dependencies, frameworkDependencies, lockFileDependency, versionsReplaced, ref numberOfOverrides);

				if (resolvedDependencies.TryGetValue(packageNameWithFinalVersion, out var resolvedDependency))
				{
					// add only new children
					var currentResolvedDependency = resolvedDependency.ResolvedDependency;
					currentResolvedDependency!.TargetFrameworks.Add(standardTargetFramework.ToString());
					// Except uses the children's equality, so only children not already listed are
					// appended when a second framework repeats the package.
					currentResolvedDependency.Children.AddRange(children.Except(currentResolvedDependency.Children));
				}
				else
				{
					var dependencyItem = ResolvedDependencyCreator.CreateNuget(Guid.NewGuid(), packageName, overriddenVersion, isDirect, children, new HashSet<string> { standardTargetFramework.ToString() });
					resolvedDependencies[packageNameWithFinalVersion] = (dependencyItem.Id, dependencyItem);
				}
			}
			logger.Info(numberOfOverrides + " packages where the version was replaced by the framework.");
		}

		return resolvedDependencies;
	}

	/// <summary>
	/// Mirrors GetResolvedDependencies for the assets model, with three differences: every entry is
	/// processed regardless of type, framework dependencies are always fetched once for
	/// DotNetPlatform.Unknown, and directness comes from the project info rather than an entry
	/// type.
	/// </summary>
	private async Task<IDictionary<string, (ResolvedDependencyId? Id, ResolvedDependencyV2? ResolvedDependency)>> GetResolvedDependenciesAssets(ProjectAssetsFile projectAssetsFile, ExecutionEnvironment executionEnvironment)
	{
		var resolvedDependencies = new Dictionary<string, (ResolvedDependencyId? Id, ResolvedDependencyV2? ResolvedDependency)>();
		var frameworkDependencies =
				await frameworkDependenciesProvider.GetFrameworkDependencies(DotNetPlatform.Unknown, executionEnvironment, false);

		foreach (var (targetFrameworkVersion, dependencies) in projectAssetsFile.TargetFrameWorks)
		{
			var numberOfOverrides = 0;
			var versionsReplaced = new Dictionary<string, string>();
			var standardTargetFramework = targetFrameworkProvider.UniformedTargetFramework(targetFrameworkVersion);

			foreach (var (packageNameAndVersion, lockFileDependency) in dependencies)
			{
				var overriddenVersion = GetFinalVersion(standardTargetFramework, frameworkDependencies, versionsReplaced, ref numberOfOverrides, lockFileDependency.PackageName, lockFileDependency.PackageVersion);

				var packageNameWithFinalVersion = lockFileDependency.PackageName + ":" + overriddenVersion;

				var children = GetChildrenFromAssets(standardTargetFramework, dependencies, frameworkDependencies, lockFileDependency, versionsReplaced, ref numberOfOverrides);

				if (resolvedDependencies.TryGetValue(packageNameWithFinalVersion, out var resolvedDependency))
				{
					// add only new children
					var currentResolvedDependency = resolvedDependency.ResolvedDependency;
					currentResolvedDependency!.TargetFrameworks.Add(standardTargetFramework.ToString());
					currentResolvedDependency.Children.AddRange(children.Except(currentResolvedDependency.Children));
				}
				else
				{
					// The project info's framework keys use the assets-file format, so the uniform
					// platform is converted back before looking it up.
					var frameworkInAssetsJsonFormat = targetFrameworkProvider.ParseFrameworkToProjectAssetsFormat(standardTargetFramework);
					//when Type is Direct, the package is in the json
					var isDirect = projectAssetsFile.ProjectInfo.Frameworks
						.FirstOrDefault(x => x.Key == frameworkInAssetsJsonFormat)
						.Value.Dependencies
						.ContainsKey(lockFileDependency.PackageName);
					var dependencyItem = ResolvedDependencyCreator.CreateNuget(Guid.NewGuid(),
						lockFileDependency.PackageName, overriddenVersion, isDirect, children,
						new HashSet<string> { standardTargetFramework.ToString() });
					//without Runtime it means the development dependency
					if (lockFileDependency.Runtime == null)
					{
						dependencyItem.IsDevelopment = true;
					}
					resolvedDependencies[packageNameWithFinalVersion] = (dependencyItem.Id, dependencyItem);
				}
			}

		}
		// Nothing here awaits real work; Task.FromResult only fits the async signature.
		return await Task.FromResult(resolvedDependencies);
	}

	/// <summary>
	/// A child is kept only if it has an entry in the same framework's lock-file dependencies, and
	/// its version comes from that entry rather than from the parent's declared value, which is
	/// discarded.
	/// </summary>
	private IEnumerable<ChildDependencyId> GetChildren(DotNetPlatform standardTargetFramework, IDictionary<string, ProjectLockFileDependency> lockFileDependencies, IDictionary<string, string> frameworkDependencies, ProjectLockFileDependency lockFileDependency, IDictionary<string, string> versionsReplaced, ref int numberOfOverrides)
	{
		var children = new List<ChildDependencyId>();
		foreach (var (childName, _) in lockFileDependency.Dependencies.EmptyIfNull())
		{
			if (!lockFileDependencies.TryGetValue(childName, out var childDependencyInLockFile))
			{
				continue;
			}

			var overriddenVersion = GetFinalVersion(standardTargetFramework, frameworkDependencies, versionsReplaced, ref numberOfOverrides, childName, childDependencyInLockFile.Version);
			children.Add(new ChildDependencyId(childName, overriddenVersion));
		}

		return children;
	}


	/// <summary>
	/// Same as GetChildren, but assets keys combine name and version, so a child is found by
	/// prefix. The first key that matches wins, and case is ignored.
	/// </summary>
	private IEnumerable<ChildDependencyId> GetChildrenFromAssets(DotNetPlatform standardTargetFramework,
		IDictionary<string, ProjectAssetsDependency> lockFileDependencies,
		IDictionary<string, string> frameworkDependencies,
		ProjectAssetsDependency lockFileDependency,
		IDictionary<string, string> versionsReplaced, ref int numberOfOverrides)
	{
		var children = new List<ChildDependencyId>();
		foreach (var child in lockFileDependency.Dependencies.EmptyIfNull())
		{
			var (childName, _) = child;
			//assets json contains only full package names (with version) -> find by childName + "/" and take the version after /
			//e.g. Microsoft.VisualStudio.Threading/17.11.20 - version: 17.11.20
			//Prefix searches should include the delimiter to avoid false matches, e.g. xunit and xunit.abstractions with JSON isn't unique
			var childDependencyInLockFile = lockFileDependencies.FirstOrDefault(x => x.Key.StartsWith(childName + "/", StringComparison.OrdinalIgnoreCase)).Value;
			if (childDependencyInLockFile == null)
			{
				continue;
			}

			var overriddenVersion = GetFinalVersion(standardTargetFramework, frameworkDependencies, versionsReplaced, ref numberOfOverrides, childName, childDependencyInLockFile.PackageVersion);
			children.Add(new ChildDependencyId(childName, overriddenVersion));
		}

		return children;
	}

	/// <summary>
	/// Decides the version recorded for a package under one target framework. Decisions are cached
	/// in alreadyReplaced by package name, so a parent and its children always agree on a package's
	/// version, and numberOfOverrides counts each package at most once.
	/// </summary>
	private string GetFinalVersion(DotNetPlatform standardTargetFramework, IDictionary<string, string> frameworkDependencies, IDictionary<string, string> alreadyReplaced, ref int numberOfOverrides, string packageName, string version)
	{
		// .NET Framework targets and an empty or null framework map never override, and nothing is
		// cached in those cases.
		if (IsDotNetFramework(standardTargetFramework) || frameworkDependencies == null || frameworkDependencies.Count == 0)
		{
			return version;
		}

		if (alreadyReplaced.TryGetValue(packageName, out var overriddenVersion))
		{
			return overriddenVersion;
		}

		//removes runtime dependencies - e.g. runtime.win-arm64.microsoft.netcore.apphost
		var packageNameWithoutRuntime = Regex.Replace(packageName, "runtime.*native\\.", string.Empty);
		if (frameworkDependencies.TryGetValue(packageNameWithoutRuntime, out var frameworkVersion) && ShouldBeOverriden(version, frameworkVersion))
		{
			logger.Debug($"Package version replaced. Package name {packageName} old version {version} new version {frameworkVersion}.");
			alreadyReplaced.Add(packageName, frameworkVersion);
			numberOfOverrides++;
			return frameworkVersion;
		}
		//default version
		alreadyReplaced.Add(packageName, version);
		return version;
	}

	/// <summary>
	/// Version.TryParse fails on values such as "1.0.0-beta" and leaves null. Version's less-than
	/// operator treats a null left side as smaller than any non-null right side, so an unparsable
	/// package version with a parsable framework version is overridden, and an unparsable framework
	/// version never overrides. For example, "4.3.0" is less than "4.5.0", which returns true.
	/// </summary>
	private static bool ShouldBeOverriden(string packageVersion, string frameworkVersion)
	{
		Version.TryParse(packageVersion, out var pversion);
		Version.TryParse(frameworkVersion, out var fversion);
		return pversion < fversion;
	}


	private async Task AddPotentialPrivatePackages(IReadOnlySet<string> allDependenciesKeys, string csProjPath)
	{
		// References are compared by their ToString() against the "name:version" keys, ignoring
		// case, and every reference without a match is reported.
		var packages = (await csprojParser.GetPackageReferences(csProjPath))
			.Where(reference => !allDependenciesKeys.Contains(reference.ToString(), StringComparer.InvariantCultureIgnoreCase))
			.ToList();

		dependencyResolutionService.AddPotentialPrivatePackage(packages);
	}

	private static bool IsDotNetFramework(DotNetPlatform standardTargetFramework)
	{
		// Depends on the DotNetPlatform members between Net11 and Net48 being declared
		// contiguously, so that the range covers only .NET Framework versions.
		return standardTargetFramework is >= DotNetPlatform.Net11 and <= DotNetPlatform.Net48;
	}
}
