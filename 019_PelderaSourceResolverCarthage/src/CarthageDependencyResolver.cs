/*
 * Resolves Carthage dependencies for one file into a single DependencyResolutionResult, recording
 * everything on the injected IDependencyResolutionService. Both public entry points validate the
 * options and path synchronously, then run the same Resolve inside a logging span. Resolve either
 * tags a file flagged as not to be resolved, or reads the file, passes its content to
 * ICarthageHierarchyBuilder to fill the service's tree, and sets a status. Either way the service
 * is reset and given the file and module type first. The result is taken last from the new or old
 * tree, chosen by scan arguments read once in the constructor.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Carthage.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage
{
	public sealed class CarthageDependencyResolver : IDependencyResolver
	{
		private readonly IExtendedLogger _logger;
		private readonly IDependencyResolutionService _dependencyResolutionService;
		private readonly ICarthageHierarchyBuilder _carthageHierarchyBuilder;
		private readonly IScanArguments _scanArguments;

		public CarthageDependencyResolver(
			IExtendedLogger logger,
			IDependencyResolutionService dependencyResolutionService,
			ICarthageHierarchyBuilder carthageHierarchyBuilder,
			IScanArgumentsProvider scanArgumentsProvider)
		{
			_logger = logger;
			_dependencyResolutionService = dependencyResolutionService;
			_carthageHierarchyBuilder = carthageHierarchyBuilder;
			// Scan arguments are fetched once here, so the tree choice in EndDependencyResolution
			// is fixed for this instance's lifetime.
			_scanArguments = scanArgumentsProvider.GetScanArguments();
		}

		public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
			string baseDirectory,
			string relativeFilePath,
			ResolveOptions resolveOptions,
			IScanMetadataCollectionScope scope)
		{
			// Validation runs before the span is created, so these checks execute outside the
			// captured span.
			CheckIfValid(resolveOptions, relativeFilePath);

			return _logger.CaptureSpanAsync(
				"ResolveDependencies",
				() => Resolve(baseDirectory, relativeFilePath, resolveOptions),
				spanName: "CustomSpan");
		}

		public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
			IScanMetadataCollectionScope scope,
			ResolveOptions resolveOptions,
			string baseDirectory,
			string relativeFilePath)
		{
			CheckIfValid(resolveOptions, relativeFilePath);

			return _logger.CaptureSpanAsync(
				"ResolveDependenciesNewTree",
				() => Resolve(baseDirectory, relativeFilePath, resolveOptions),
				spanName: "CustomSpan");
		}

		private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
			string baseDirectory,
			string relativeFilePath,
			ResolveOptions resolveOptions)
		{
			// A file flagged as not to be resolved is only tagged with success-without-resolving,
			// and no tree is built for it. The service is still reset first on this branch.
			if (resolveOptions is not CarthageResolveOptions carthageResolveOptions
				|| carthageResolveOptions.FileShouldNotBeResolved)
			{
				_dependencyResolutionService.ResetDependencyResolution();
				_dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
				_dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SuccessWithoutResolvingDependencies);
				_logger.Info($"{relativeFilePath} will be resolved with Cartfile.resolved");
			}
			else
			{
				// manifests holds the full path of this same file (baseDirectory joined with
				// relativeFilePath) and its private flag; that path is what gets read during
				// population.
				var manifests = GetCarthageManifests(carthageResolveOptions, baseDirectory, relativeFilePath);
				await PopulateDependencyResolutionServiceTree(baseDirectory, relativeFilePath, manifests);
			}

			// Both branches end here, so a result is returned even when building failed; a caught
			// error travels in the service's status and message.
			return new[] { EndDependencyResolution() };
		}

		private static void CheckIfValid(ResolveOptions resolveOptions, string relativeFilePath)
		{
			// Resolve does not depend on these checks for its type test: options of another type
			// would take the not-resolved branch there.
			Ensure.That("resolveOptions is not CarthageResolveOptions", resolveOptions is CarthageResolveOptions);
			Ensure.That($"{resolveOptions.DependencyType} is not CARTHAGE", resolveOptions.DependencyType is DependencyType.Carthage);
			Ensure.NotNullOrWhitespace("relativeFilePath", relativeFilePath);
		}

		private static Task<string> GetContentFromOptionalManifestFile(string optionalPath)
		{
			// Returns the whole text when the path is non-blank and exists, otherwise a completed
			// task with an empty string, so a missing file yields empty content rather than an
			// exception.
			if (!string.IsNullOrWhiteSpace(optionalPath)
				&& File.Exists(optionalPath))
			{
				return File.ReadAllTextAsync(optionalPath);
			}

			return string.Empty.ToTask();
		}

		private async Task PopulateDependencyResolutionServiceTree(
			string baseDirectory,
			string relativeFilePath,
			(string privateManifest, bool isPrivateManifest) manifests)
		{
			// Reset comes before the setters so it cannot clear the file and module type set right
			// after it.
			_dependencyResolutionService.ResetDependencyResolution();
			_dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
			_dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

			// Directory of the file under the base directory, e.g. base /repo and
			// ios/Cartfile.resolved give /repo/ios; a file with no directory part gives the base
			// directory itself.
			var pathProject = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

			try
			{
				// Success is set only after reading and hierarchy building both complete; any
				// exception from either lands in the catch below.
				var privateFileContent = await GetContentFromOptionalManifestFile(manifests.privateManifest);
				var carthageMergedManifest = new CarthageProjectFilesContent(pathProject, privateFileContent, manifests.isPrivateManifest);
				
				await _carthageHierarchyBuilder.HierarchyBuilder(_dependencyResolutionService, carthageMergedManifest);
				
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
			}
			catch (Exception exception)
			{
				_logger.Error(exception.Message, exception);
				// Errors are reported through status and message instead of being rethrown,
				// leaving EndDependencyResolution to produce the result.
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Error);
				_dependencyResolutionService.SetMessage("CarthageDependencyResolver failed - " + exception.Message);
			}
		}

		private static (string privateManifest, bool isPrivate) GetCarthageManifests(
			ResolveOptions resolveOptions,
			string baseDirectory,
			string relativeFilePath)
		{
			var carthageResolveOptions = resolveOptions as CarthageResolveOptions;

			var manifest = Path.Combine(baseDirectory, relativeFilePath);

			return
				(manifest,
				isPrivate: carthageResolveOptions?.IsPrivate ?? false);
		}

		private DependencyResolutionResult EndDependencyResolution()
		{
			// Picks which end call produces the result, based on the scan arguments captured in
			// the constructor.
			return _scanArguments.ShouldUseNewTreeStructure
				? _dependencyResolutionService.EndDependencyResolution()
				: _dependencyResolutionService.EndDependencyResolutionOldTree();
		}
	}
}
