/*
 * Resolves Composer dependencies for one manifest by running a primary Composer service and, when
 * partial results are enabled, a fallback service. Both public entry points go through Resolve and
 * differ only in which end-of-resolution call on the shared IDependencyResolutionService builds
 * the result. Each attempt goes through TryResolveDependencies, which resets and reconfigures that
 * single shared service, runs a Composer service, and records a status instead of throwing. A
 * fallback run happens when the first attempt failed or produced no dependencies. A fallback
 * success after a failure is downgraded to a partial-result status.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Composer.Services;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerDependencyResolver: IDependencyResolver
    {
        private readonly IScanArguments _scanArguments;
        private readonly IComposerService _composerService;
        private readonly IComposerService _composerFallbackService;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IExtendedLogger _logger;

        public ComposerDependencyResolver(
            IIndex<string, IComposerService> composerServices,
            IScanArgumentsProvider scanArgumentsProvider,
            IDependencyResolutionService dependencyResolutionService,
            IExtendedLogger logger)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            // The keys are the class names used with nameof in ComposerRegistrarModule, so
            // renaming either service class breaks these lookups.
            _composerService = composerServices["ComposerService"];
            _composerFallbackService = composerServices["ComposerFallbackService"];

            _dependencyResolutionService = dependencyResolutionService;
            _logger = logger;
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // Old-tree variant: same flow as ResolveDependenciesNewTree, only the call that builds
            // the final result differs.
            return await Resolve(scope, baseDirectory, relativeFilePath, service => service.EndDependencyResolutionOldTree());
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return await Resolve(
                scope,
                baseDirectory,
                relativeFilePath,
                service => service.EndDependencyResolution()
            );
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath,
            Func<IDependencyResolutionService, DependencyResolutionResult> endResolution)
        {
            // The child scope opened under this class name is disposed in the finally block
            // whether resolution returns or throws.
            var internalScope = scope.StartNewScope(nameof(ComposerDependencyResolver));
            try
            {
                // Null or blank paths throw here, before any Composer command runs. The check is
                // inside the try, so the scope is still disposed.
                Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
                Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                var dependencyTreeService = await TryResolveDependencies(_composerService, relativeFilePath, fullFilePath);
                // The result is built right after each attempt because the next
                // TryResolveDependencies call resets the shared service.
                var resolutionResult = endResolution(dependencyTreeService);

                // Both flags come from the first attempt only. hasFailure is reused below to
                // decide whether a fallback success counts as partial.
                var hasEmptyDependencies = EmptyDependencies(resolutionResult);
                var hasFailure = HasDependencyResolutionFailed(resolutionResult);

                if (!IsFallbackNeeded(hasFailure, hasEmptyDependencies))
                {
                    return resolutionResult.ToArray();
                }

                _logger.Info($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
                dependencyTreeService = await TryResolveDependencies(
                    _composerFallbackService,
                    relativeFilePath,
                    fullFilePath,
                    true
                );

                resolutionResult = endResolution(dependencyTreeService);

                // Example: the primary attempt throws (Failed) and the fallback succeeds, so the
                // status becomes ScanningAgainstPartialResults. If the primary attempt succeeded
                // with zero dependencies, a fallback success stays Success.
                if (hasFailure && resolutionResult.DependencyResolverStatus == DependencyResolverStatus.Success)
                {
                    MarkAsPartialResult(resolutionResult);
                }

                return resolutionResult.ToArray();
            }
            finally
            {
                internalScope?.Dispose();
            }
        }

        /// <summary>
        /// Fallback runs only when ShouldResolvePartialResults is on and a fallback service exists;
        /// then either a failure or an empty result triggers it. A skipped file or a missing
        /// Composer install is not a failure, but it can still trigger fallback when the result
        /// reports zero dependencies.
        /// </summary>
        private bool IsFallbackNeeded(bool hasFailure, bool noDependencies)
        {
            return _scanArguments.ShouldResolvePartialResults &&
                   _composerFallbackService != null && (
                        hasFailure ||
                        noDependencies
                    );
        }

        /// <summary>
        /// Both a plain failure and a failed partial-result scan count as failure;
        /// ResolutionSkipped and NotStarted do not.
        /// </summary>
        private static bool HasDependencyResolutionFailed(DependencyResolutionResult result)
        {
            return result.DependencyResolverStatus is DependencyResolverStatus.Failed
                or DependencyResolverStatus.ScanningAgainstPartialResultFailed;
        }

        /// <summary>
        /// A null result is treated as not empty, so it never triggers fallback through this check.
        /// </summary>
        private static bool EmptyDependencies(DependencyResolutionResult result)
        {
            return result != null && result.GetDependenciesCount() == 0;
        }

        private static void MarkAsPartialResult(DependencyResolutionResult result)
        {
            result.DependencyResolverStatus = DependencyResolverStatus.ScanningAgainstPartialResults;
        }

        /// <summary>
        /// Runs one attempt on the shared service and returns that service with a status set.
        /// Exceptions thrown while resolving become a status and a message rather than being
        /// rethrown.
        /// </summary>
        private async Task<IDependencyResolutionService> TryResolveDependencies(
            IComposerService service,
            string relativeFilePath,
            string fullFilePath,
            bool isFallback = false)
        {
            // The reset comes first so state from a previous attempt (the primary run, when this
            // is the fallback) does not carry into this one.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Composer);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotStarted);

            // Only files named composer.json, in any letter case, are resolved; composer.lock and
            // other files end with ResolutionSkipped.
            if (!ShouldResolveFile(fullFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolutionSkipped);
                return _dependencyResolutionService;
            }

            // When Composer is missing, only an error is logged and the status stays NotStarted.
            // This call is outside the try, so an exception from IsInstalled is not converted into
            // a status.
            if (!(await service.IsInstalled()))
            {
                _logger.Error("Composer package manager is not installed");
                return _dependencyResolutionService;
            }

            try
            {
                await service.ResolveDependencies(_dependencyResolutionService, fullFilePath);

                // Success is set only after the service returns without throwing.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (PackageManagerException ex)
            {
                ex.Log(_logger);
                // The exception carries its own status, so a PackageManagerException can end with
                // a status other than Failed.
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Composer package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                // With partial results enabled, an unexpected exception in the primary attempt is
                // not logged as an error, since a fallback attempt may follow. The fallback
                // attempt, and every run without partial results, does log it.
                if (!_scanArguments.ShouldResolvePartialResults || isFallback)
                {
                    _logger.Error("ComposerDependencyResolver failed.", ex);
                }

                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage($"ComposerDependencyResolver failed - {ex.Message}");
            }

            return _dependencyResolutionService;
        }

        private bool ShouldResolveFile(string fullFilePath)
        {
            // Only the file name is compared; Path.GetFileName drops the directory part.
            var shouldResolveComposerFile = Path.GetFileName(fullFilePath).EqualsIgnoreCase("composer.json");

            if(!shouldResolveComposerFile)
            {
                _logger.Debug($"ComposerService skipped {fullFilePath}");
            }

            return shouldResolveComposerFile;
        }
    }
}
