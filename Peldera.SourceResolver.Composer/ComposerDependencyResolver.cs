/*
 * Resolves the dependencies of a Composer manifest by running a primary Composer service and, when
 * allowed, a fallback service, both writing into one shared dependency resolution service. Resolve
 * times each attempt through the execution time collector, turns the service state into a result
 * through the endResolution delegate, and uses that result to decide whether to retry with the
 * fallback. TryResolveDependencies starts every attempt with ResetDependencyResolution on the
 * shared service, so the fallback run works from fresh state. Only a file named composer.json,
 * compared without case, reaches Composer; any other path ends with NoDependenciesFoundInFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Composer.Services;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerDependencyResolver : IDependencyResolver
    {
        private readonly IScanArguments _scanArguments;
        private readonly IComposerService _composerService;
        /// <summary>
        /// Resolved by its own key; IsFallbackNeeded only retries when this is non-null.
        /// </summary>
        private readonly IComposerService _composerFallbackService;

		private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public ComposerDependencyResolver(IIndex<string, IComposerService> composerServices, IScanArgumentsProvider scanArgumentsProvider,
				                          IDependencyResolutionService dependencyResolutionService, IExtendedLogger logger,
				                          IExecutionTimeCollector executionTimeCollector)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            // These keys must match the Keyed registrations in ComposerRegistrarModule.
            _composerService = composerServices["ComposerService"];
            _composerFallbackService = composerServices["ComposerFallbackService"];

            _dependencyResolutionService = dependencyResolutionService;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
			ResolveOptions resolveOptions)
        {
			// resolveOptions is not passed on; the delegate ends resolution with null arguments
			// and yields the result for whatever state the attempt left.
			return Resolve(baseDirectory, relativeFilePath, service => service.EndDependencyResolution(null, null));
		}

		private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath, Func<IDependencyResolutionService, DependencyResolutionResult> endResolution)
		{
			Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
			Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
			string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

			// The same call is made for the fallback below, differing only in the last flag, false
			// here and true there.
			var resolutionService = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
				() => TryResolveDependencies(_composerService, relativeFilePath, fullFilePath),
				"DependencyResolver", relativeFilePath, ResolvingModuleType.ComposerDependencyResolver.ToString(), false);

			var results = endResolution(resolutionService);
			// Both flags are taken from the first result before the fallback run, because that run
			// resets the shared service the result came from.
			var noDependencies = EmptyDependencies(results);
			var hasFailure = HasDependencyResolutionFailed(results);

			// With ShouldResolvePartialResults off, even a PackageManagerFailed result is returned
			// as it is.
			if (!IsFallbackNeeded(hasFailure, noDependencies))
			{
				return results.ToArray();
			}

			_logger.Info($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");

			resolutionService = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
				() => TryResolveDependencies(_composerFallbackService, relativeFilePath, fullFilePath),
				"DependencyResolver",
				relativeFilePath, ResolvingModuleType.ComposerDependencyResolver.ToString(), true);

			results = endResolution(resolutionService);

			// Example: primary ends PackageManagerFailed and fallback ends Success, so the result
			// becomes PartialSuccess; if the primary had only found zero dependencies, a
			// successful fallback stays Success.
			if (hasFailure && results.DependencyResolverStatus == DependencyResolverStatus.Success)
			{
				MarkAsPartialResult(results);
			}

			return results.ToArray();
		}

		private bool IsFallbackNeeded(bool hasFailure, bool noDependencies)
		{
			// All three must hold: partial results requested, a fallback service present, and
			// either a failure or zero dependencies.
			return _scanArguments.ShouldResolvePartialResults &&
					_composerFallbackService != null &&
					(hasFailure || noDependencies);
		}

		private static bool HasDependencyResolutionFailed(DependencyResolutionResult result)
		{
			var status = result.DependencyResolverStatus;
			// Other statuses, such as CheckingFile or NoDependenciesFoundInFile, do not count as
			// failures here.
			return status is DependencyResolverStatus.UnknownFailed or DependencyResolverStatus.PackageManagerFailed;
		}

		private static bool EmptyDependencies(DependencyResolutionResult result)
		{
			// A null result gives false, so it never counts as empty.
			return result != null && result.GetDependenciesCount() == 0;
		}

		private static void MarkAsPartialResult(DependencyResolutionResult result)
		{
			result.DependencyResolverStatus = DependencyResolverStatus.PartialSuccess;
		}

		private async Task<IDependencyResolutionService> TryResolveDependencies(IComposerService service, string relativeFilePath, string fullFilePath)
		{
			// Reset comes first, then file, module type and CheckingFile status, so each attempt
			// starts from a known state.
			_dependencyResolutionService.ResetDependencyResolution();
			_dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
			_dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.ComposerDependencyResolver);
			_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.CheckingFile);

			// A path that is not composer.json, such as composer.lock, stops here without invoking
			// Composer.
			if (!ShouldResolveFile(fullFilePath))
			{
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NoDependenciesFoundInFile);
				return _dependencyResolutionService;
			}

			if (!await service.IsInstalled())
			{
				// Only an error is logged; the status stays CheckingFile, which
				// HasDependencyResolutionFailed does not treat as a failure.
				_logger.Error("Composer package manager is not installed");
				return _dependencyResolutionService;
			}

			try
			{
				await service.ResolveDependencies(_dependencyResolutionService, fullFilePath);
				// Success is set only after ResolveDependencies finishes without throwing.
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
			}
			catch (PackageManagerException ex)
			{
				ex.Log(_logger);
				// The exception carries its own status, which replaces the current one; any other
				// exception below becomes UnknownFailed.
				_dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
				_dependencyResolutionService.SetMessage($"Composer package manager failed - {ex.Message}");
			}
			catch (Exception ex)
			{
				_logger.Warning("ComposerDependencyResolver failed.", ex);
				_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnknownFailed);
				_dependencyResolutionService.SetMessage($"ComposerDependencyResolver failed - {ex.Message}");
			}

			return _dependencyResolutionService;
		}

		private bool ShouldResolveFile(string fullFilePath)
		{
			var isMatching = Path.GetFileName(fullFilePath).EqualsIgnoreCase(Constants.ManifestFileName);

			if (!isMatching)
			{
				_logger.Debug($"ComposerService skipped {fullFilePath}");
			}

			return isMatching;
		}
    }
}
