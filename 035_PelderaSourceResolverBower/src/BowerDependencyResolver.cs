/*
 * Resolves the dependency tree of one bower.json. It first checks that the bower command runs,
 * then runs the bower service in the manifest's directory and feeds the returned text-tree rows
 * into the shared dependency resolution service. Both public entry points wrap the same Resolve
 * call in a logging span and an execution-time measurement, and they differ only in the span
 * label. The old or new result shape is chosen by the scan arguments, not by which entry point is
 * called. The resolution service holds state between calls, so it must be reset, given file,
 * module type and status, loaded with rows and then ended, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Bower.Services;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Read once, at construction; its ShouldUseNewTreeStructure flag selects which end call
        /// builds the results on every return path.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        /// <summary>
        /// Holds per-resolution state from the reset to the end call, so one instance should finish
        /// one Resolve before another starts.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IBowerService _bowerService;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public BowerDependencyResolver(IDependencyResolutionService dependencyResolutionService,
                                       IScanArgumentsProvider scanArgumentsProvider,
                                       IBowerService bowerService,
                                       IExtendedLogger logger,
                                       IExecutionTimeCollector executionTimeCollector)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
            _bowerService = bowerService;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            return await _logger.CaptureSpanAsync<IEnumerable<DependencyResolutionResult>>(
                "File: " + relativeFilePath,
                () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync<IEnumerable<DependencyResolutionResult>>(
                    () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver", relativeFilePath, ResolvingModuleType.Bower.ToString(), false),
                "BowerDependencyResolver: old tree");
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return await _logger.CaptureSpanAsync<IEnumerable<DependencyResolutionResult>>(
                "File: " + relativeFilePath,
                () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync<IEnumerable<DependencyResolutionResult>>(
                    () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver", relativeFilePath, ResolvingModuleType.Bower.ToString(), false),
                "BowerDependencyResolver: new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            // Nests a metadata scope under the caller's scope; it is disposed when Resolve
            // returns, on every path including the early one.
            using var internalScope = scope.StartNewScope(nameof(BowerDependencyResolver));

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // The prerequisite result is only inspected for its status and is never returned; the
            // results come from the resolution service below.
            var preRequisitesResult = await CheckPreRequisites(baseDirectory, relativeFilePath);

            // The reset must come before the setters, or data left from a previous manifest would
            // appear in this result.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Bower);
            // Status starts as Failed, so any path that never sets it reports failure.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            // When bower is missing, the results are built right away with status
            // PackageManagerNotInstalled, without running any bower command and without loading
            // any rows.
            if (preRequisitesResult == null || preRequisitesResult.DependencyResolverStatus == DependencyResolverStatus.PackageManagerNotInstalled)
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PackageManagerNotInstalled);
                return _scanArguments.ShouldUseNewTreeStructure
                    ? _dependencyResolutionService.EndDependencyResolution(null, null).ToArray()
                    : _dependencyResolutionService.EndDependencyResolutionOldTree(null, null).ToArray();
            }

            // This check sits outside the try block, so a failure here is not turned into a Failed
            // status by the handlers below.
            Ensure.That("resolveOptions is not BowerResolveOptions", resolveOptions is BowerResolveOptions);
            var bowerResolveOptions = resolveOptions as BowerResolveOptions;

            try
            {
                // Bower runs in the manifest's own directory; for example, base /repo and file
                // web/bower.json give /repo/web.
                var workingDirectory = Path.GetDirectoryName(fullFilePath);
                // The tree command gets its own span named after the manifest file name, so its
                // time shows apart from the whole resolution.
                var rows = await _logger.CaptureSpanAsync<IReadOnlyCollection<BowerTextTreeRow>>(
                    Path.GetFileName(fullFilePath),
                    () => _bowerService.ResolveDependencyTree(workingDirectory, bowerResolveOptions?.ConfigFilePath),
                    "ResolveDependencyTree");

                // Status is set before the rows are loaded; if loading throws, a catch below
                // overwrites it.
                _dependencyResolutionService.SetDependencyResolverStatus(_bowerService.IsPartialResults()
                    ? DependencyResolverStatus.PartialSuccess
                    : DependencyResolverStatus.Success);

                // Turns the parsed text-tree rows into dependency records held inside the
                // resolution service, which the end call later reads.
                TextTreeDependencyResolver<BowerTextTreeRow>.ResolveTreeDependencies(rows, _dependencyResolutionService);
            }
            catch (PackageManagerException packageManagerException)
            {
                // Package manager exceptions carry their own status, which is kept instead of
                // plain Failed; this handler must stay before the general one so it still gets the
                // chance to run.
                packageManagerException.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
                _dependencyResolutionService.SetMessage("Bower package manager failed - " + packageManagerException.Message);
            }
            catch (Exception ex)
            {
                // Any other error is logged as a warning and reported as Failed, with the
                // exception message appended to the result message.
                _logger.Warning("BowerDependencyResolver failed.", ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage("BowerDependencyResolver failed - " + ex.Message);
            }

            // Reached after success or after a caught error; the results are built from whatever
            // the service holds at this point.
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution(null, null).ToArray()
                : _dependencyResolutionService.EndDependencyResolutionOldTree(null, null).ToArray();
        }

        /// <summary>
        /// Throws before any command runs when either path is blank; otherwise it returns a
        /// standalone result whose status is Success when bower runs, else
        /// PackageManagerNotInstalled.
        /// </summary>
        private async Task<DependencyResolutionResult> CheckPreRequisites(string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace("baseDirectory", baseDirectory);
            Ensure.NotNullOrWhitespace("relativeFilePath", relativeFilePath);

            // The status defaults to not installed and is raised to Success only after the install
            // check passes.
            DependencyResolutionResult dependencyResolutionResult = new DependencyResolutionResultV2(null, null)
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Bower,
                DependencyResolverStatus = DependencyResolverStatus.PackageManagerNotInstalled
            };

            if (!await _bowerService.IsInstalled())
            {
                _logger.Error("Bower package manager is not installed");
                return dependencyResolutionResult;
            }

            dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Success;
            return dependencyResolutionResult;
        }
    }
}
