/*
 * Resolves the dependencies of one Carthage manifest by reading its content and passing it to a
 * hierarchy builder that fills a shared dependency resolution service. Both public entry points
 * validate the options and then run the same Resolve routine inside a logging span and an
 * execution-time measurement; only the span label and the parameter order differ. Resolve either
 * marks the file as not needing resolution or resets the service, feeds it the manifest and
 * records a Resolved or ErrorResolved status. The result is then taken from the service through
 * the old-tree or new-tree ending, picked by the scan arguments read once at construction.
 */
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Carthage.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageDependencyResolver : IDependencyResolver
    {
        private readonly IExtendedLogger _logger;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        /// <summary>
        /// Receives the resolution service together with the project content, and fills that
        /// service's tree.
        /// </summary>
        private readonly ICarthageHierarchyBuilder _carthageHierarchyBuilder;
        private readonly IScanArguments _scanArguments;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public CarthageDependencyResolver(
            IExtendedLogger logger,
            IDependencyResolutionService dependencyResolutionService,
            ICarthageHierarchyBuilder carthageHierarchyBuilder,
            IScanArgumentsProvider scanArgumentsProvider,
            IExecutionTimeCollector executionTimeCollector)
        {
            _logger = logger;
            _dependencyResolutionService = dependencyResolutionService;
            _carthageHierarchyBuilder = carthageHierarchyBuilder;
            // The scan arguments are read once here, so EndDependencyResolution uses the
            // tree-structure setting that was current when this resolver was built.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _executionTimeCollector = executionTimeCollector;
        }
        /// <summary>
        /// Validation runs before the span and the timer start, so invalid options fail without a
        /// span or a timing entry.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            CheckIfValid(resolveOptions, relativeFilePath);

            // Which tree shape comes back does not depend on this entry point;
            // EndDependencyResolution chooses it from the scan arguments, and "old tree" only
            // labels the span.
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
                _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync<IEnumerable<DependencyResolutionResult>>(
                    () => Resolve(baseDirectory, relativeFilePath, resolveOptions),
                    "DependencyResolver",
                    relativeFilePath,
                    ResolvingModuleType.Carthage.ToString()), "CarthageDependencyResolver: old tree");
        }

        /// <summary>
        /// Same flow as ResolveDependencies with the parameters in a different order; only the span
        /// label differs.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            CheckIfValid(resolveOptions, relativeFilePath);

            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
                _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync<IEnumerable<DependencyResolutionResult>>(
                    () => Resolve(baseDirectory, relativeFilePath, resolveOptions),
                    "DependencyResolver",
                    relativeFilePath,
                    ResolvingModuleType.Carthage.ToString()), "CarthageDependencyResolver: new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            var carthageResolveOptions = resolveOptions as CarthageResolveOptions;
            // The analyzer sets FileShouldNotBeResolved on a Cartfile that has a sibling
            // Cartfile.resolved. In that case no manifest is read, and the file is recorded with
            // status NotNeed so that the resolved file's own entry supplies the dependencies.
            if (carthageResolveOptions == null || carthageResolveOptions.FileShouldNotBeResolved)
            {
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotNeed);

                _logger.Debug($"{relativeFilePath} will be resolved with Cartfile.resolved");
            }
            else
            {
                // For example, baseDirectory "/repo" and relativeFilePath "ios/Cartfile" give the
                // manifest path "/repo/ios/Cartfile".
                var manifests = GetCarthageManifests(carthageResolveOptions, baseDirectory, relativeFilePath);

                await PopulateDependencyResolutionServiceTree(baseDirectory, relativeFilePath, manifests);
            }

            // Both branches end here, so the service is finalised whether the manifest was read,
            // skipped or failed.
            return EndDependencyResolution().ToArray();
        }

        /// <summary>
        /// Rejects options that are not CarthageResolveOptions, options whose dependency type is
        /// not Carthage, and a null or blank relative path; each check fails with its own message.
        /// </summary>
        private static void CheckIfValid(ResolveOptions resolveOptions, string relativeFilePath)
        {
            Ensure.That(nameof(resolveOptions) + " is not " + nameof(CarthageResolveOptions), resolveOptions is CarthageResolveOptions);
            Ensure.That($"{resolveOptions.DependencyType} is not CARTHAGE", resolveOptions.DependencyType == DependencyType.Carthage);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        }


        /// <summary>
        /// A blank path or a missing file yields an empty string instead of an exception, so the
        /// hierarchy builder receives empty content.
        /// </summary>
        private static async Task<string> GetContentFromOptionalManifestFile(string optionalPath)
        {
            if (!string.IsNullOrWhiteSpace(optionalPath) && File.Exists(optionalPath))
            {
                using (var reader = new StreamReader(optionalPath))
                {
                    return await reader.ReadToEndAsync();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The service is reset before the module type and file are set, so state from an earlier
        /// resolution on the same service does not carry into this file.
        /// </summary>
        private async Task PopulateDependencyResolutionServiceTree(
            string baseDirectory,
            string relativeFilePath,
            (string ManifestPath, bool IsPrivate) manifests)
        {
            _dependencyResolutionService.ResetDependencyResolution();

            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);

            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

            // For example, "/repo" and "ios/Cartfile" give "/repo/ios". A bare "Cartfile" has an
            // empty directory name, so the result is "/repo".
            var pathProject = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

            (string ManifestPath, bool IsPrivate) = manifests;

            // Any exception from reading the file or building the hierarchy is logged and recorded
            // as ErrorResolved with its message, so it does not propagate to the caller.
            try
            {
                var contentPath = await GetContentFromOptionalManifestFile(ManifestPath);

                var carthageProjectFilesContent = new CarthageProjectFilesContent(pathProject, contentPath, IsPrivate);

                await _carthageHierarchyBuilder.HierarchyBuilder(_dependencyResolutionService, carthageProjectFilesContent);

                // Reached only when the builder completed without throwing.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolved);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex.Message, ex);

                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ErrorResolved);
                _dependencyResolutionService.SetMessage($"CarthageDependencyResolver failed - {ex.Message}");
            }
        }
        /// <summary>
        /// IsPrivate falls back to false when the options are not CarthageResolveOptions.
        /// </summary>
        private static (string, bool) GetCarthageManifests(ResolveOptions resolveOptions, string baseDirectory,
            string relativeFilePath)
        {
            var carthageResolveOptions = resolveOptions as CarthageResolveOptions;

            return (Path.Combine(baseDirectory, relativeFilePath), carthageResolveOptions?.IsPrivate ?? false);
        }

        /// <summary>
        /// The two endings are called with the same null arguments; only the scan argument decides
        /// between the old and the new tree result.
        /// </summary>
        private DependencyResolutionResult EndDependencyResolution()
        {
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return _dependencyResolutionService.EndDependencyResolutionOldTree(null, null);
            }

            return _dependencyResolutionService.EndDependencyResolution(null, null);
        }
    }
}
