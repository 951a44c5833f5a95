/*
 * Resolves the dependency tree of one build.sbt file and reports it through the shared dependency
 * resolution service. A call resets that service, records the file, module type and a default
 * failure status, and checks that sbt runs in the file's folder. It then builds the tree under
 * execution-time measurement. If sbt fails with output, it retries once through the fallback
 * service, which writes helper files from that output, and marks the results partial. Each
 * returned text tree is fed back into the service, and EndDependencyResolution produces the final
 * results on every path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Services;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Sbt
{
    public sealed class SbtDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Holds the state of one resolution between ResetDependencyResolution and
        /// EndDependencyResolution, so the Set calls only count when made in between.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IExtendedLogger _logger;
        private readonly ISbtFallbackService _sbtFallbackService;
        private readonly IScanArguments _scanArguments;
        private readonly ISbtService _sbtService;
        private readonly ISbtCommandExecutor _sbtCommandExecutor;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IFileSystem _fileSystem;

        public SbtDependencyResolver(ISbtService sbtService,
            ISbtCommandExecutor sbtCommandExecutor,
            ISbtFallbackService sbtFallbackService,
            IScanArgumentsProvider scanArgumentsProvider,
            IDependencyResolutionService dependencyResolutionService,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector,
            IFileSystem fileSystem)
        {
            _sbtService = sbtService;
            _sbtCommandExecutor = sbtCommandExecutor;
            _sbtFallbackService = sbtFallbackService;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Entry point used by the scan; the options argument is not passed on.
        /// </summary>
        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions) => Resolve(baseDirectory, relativeFilePath);

        private Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory,
            string relativeFilePath)
        {
            // Both path parts must be non-blank before they are combined.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // Path.Combine returns relativeFilePath unchanged when it is rooted, so an absolute
            // path ignores baseDirectory.
            var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

            return TryResolveDependencies(relativeFilePath, fullFilePath);
        }

        private async Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(string relativeFilePath,
            string fullFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Sbt);
            // Preset so that the early return below, when sbt is missing, reports a compile
            // failure; the later branches overwrite it.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToCompilePackageManager);

            // The version check runs in the folder holding build.sbt, e.g. "/repo/app/build.sbt"
            // gives "/repo/app".
            var isSbtInstalled = await _sbtCommandExecutor.IsInstalled(_fileSystem.FileInfo.New(fullFilePath).DirectoryName);

            if (!isSbtInstalled)
            {
                _logger.Error("Sbt package manager is not installed");

                // Still closes the resolution so callers get a result carrying the preset failure
                // status.
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }

            try
            {
                // True only when the fallback flow produced the tree.
                var isPartialResults = await GenerateDependencyTree(fullFilePath, relativeFilePath);
                _dependencyResolutionService.SetDependencyResolverStatus(isPartialResults
                    ? DependencyResolverStatus.PartialTreeResult
                    : DependencyResolverStatus.Success);
            }
            catch (PackageManagerException exception)
            {
                // A package manager exception carries its own status; any other exception below is
                // reported as InternalError.
                exception.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(exception.Status);
                _dependencyResolutionService.SetMessage("Package manager error in SbtDependencyResolver - " + exception.Message);
            }
            catch (System.Exception exception)
            {
                _logger.Warning("SbtDependencyResolver failed.", exception);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InternalError);
                _dependencyResolutionService.SetMessage("SbtDependencyResolver failed - " + exception.Message);
            }

            // Reached after success or after either catch, so the resolution is always ended here.
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        /// <summary>
        /// Runs sbt normally first. A PackageManagerException with non-blank Output triggers one
        /// retry that passes that output to the fallback flow. An exception without output, or one
        /// from the retry, propagates to TryResolveDependencies. Both runs are timed under the same
        /// "PackageManager" = "Sbt" tag.
        /// </summary>
        private async Task<bool> GenerateDependencyTree(string fullFilePath,
            string relativeFilePath)
        {
            try
            {
                return await _executionTimeCollector
                    .CollectExecutionTimeForPackageManagerAsync(
                        () => ResolveTreeDependencies(fullFilePath), relativeFilePath, new Dictionary<string, string> { { "PackageManager", "Sbt" } });
            }
            catch (PackageManagerException exception) when (!string.IsNullOrWhiteSpace(exception.Output))
            {
                // Retry with the captured sbt output, which switches ResolveTreeDependencies to
                // the fallback flow.
                return await _executionTimeCollector
                    .CollectExecutionTimeForPackageManagerAsync(
                        () => ResolveTreeDependencies(fullFilePath, exception.Output), relativeFilePath, new Dictionary<string, string> { { "PackageManager", "Sbt" } });
            }
        }


        /// <summary>
        /// A null or blank output means a normal sbt run; any other output selects the fallback
        /// flow and marks the results partial.
        /// </summary>
        private async Task<bool> ResolveTreeDependencies(string fullFilePath,
            string output = null)
        {
            var isPartialResults = !string.IsNullOrWhiteSpace(output);

            var dependencyResults = isPartialResults
                ? await TryFallbackFlow(fullFilePath, output)
                : await _sbtService.ResolveDependencies(fullFilePath);

            // Each result's text tree is parsed into SbtTextTreeRow rows and added to the shared
            // resolution service.
            foreach (var dependencyResult in dependencyResults)
            {
                dependencyResult.IsPartialResult = isPartialResults;

                TextTreeDependencyResolver<SbtTextTreeRow>.ResolveTreeDependencies(
                    dependencyResult.Dependencies,
                    _dependencyResolutionService);
            }

            return isPartialResults;
        }

        /// <summary>
        /// Creates fallback files from the failed run's output, reruns the same sbt resolution, and
        /// in finally removes the folders it created, whether the rerun succeeds or throws.
        /// </summary>
        private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> TryFallbackFlow(
            string fullFilePath,
            string output)
        {
            var createdFolders = await _sbtFallbackService.GenerateFallbackFiles(output);

            try
            {
                return await _sbtService.ResolveDependencies(fullFilePath);
            }
            catch (System.Exception exception)
            {
                _logger.Warning(exception.Message, exception);

                // Rethrows with the original stack so GenerateDependencyTree's caller sees the
                // real failure.
                throw;
            }
            finally
            {
                _sbtFallbackService.RemoveFallbackFiles(createdFolders);
            }
        }
    }
}
