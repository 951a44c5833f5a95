/*
 * Resolves one setuptools manifest with pip for the Pip package manager. ResolveDependencies times
 * the work per file. Resolve first resets the resolution service and sets the file, the
 * command-executor module type and an Errored status. It then either marks the file Skipped or
 * builds a pip executor with the file's Python version order and runs the setuptools resolution
 * service. Both paths end by collecting the service's results into an array.
 */
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.DependencyResolution;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pip
{
    internal sealed class PipSetupToolsDependencyResolver : IDependencyResolver
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IPipResolutionService _pipResolutionService;
        private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;
        private readonly IScanArguments _scanArguments;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IFileSystem _fileSystem;

        public PipSetupToolsDependencyResolver(
            IIndex<string, IPipResolutionService> pipResolutionServices,
            IDependencyResolutionService dependencyResolutionService,
            IPipCommandExecutorFactory pipCommandExecutorFactory,
            IScanArgumentsProvider scanArguments,
            IExecutionTimeCollector executionTimeCollector,
            IFileSystem fileSystem)
        {
            // Picks the setuptools implementation out of the keyed set of pip resolution services.
            _pipResolutionService = pipResolutionServices[nameof(PipResolutionServices.SetupToolsResolution)];
            _dependencyResolutionService = dependencyResolutionService;
            _pipCommandExecutorFactory = pipCommandExecutorFactory;
            _scanArguments = scanArguments.GetScanArguments();
            _executionTimeCollector = executionTimeCollector;
            _fileSystem = fileSystem;
        }

        /// <inheritdoc/>
        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
        {
            // Timed under the DependencyResolver label for each manifest file and tagged Pip.
            return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
                Resolve(resolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver", relativeFilePath, nameof(DependencyType.Pip), false);
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {         
            // This must run first: it clears state left by the previous file and sets Errored,
            // which remains the status unless a later step changes it, for example if creating the
            // executor throws.
            SetupDependencyResolutionService(relativeFilePath);
            // A ResolveOptions of any other type makes this cast throw InvalidCastException.
            var options = (PipResolveOptions)resolveOptions;
            // Files the analyzer flagged (setup.cfg, or a setup.py beside a pyproject.toml) and
            // every partial-results scan skip running pip entirely.
            if (options.FileShouldNotBeResolved || _scanArguments.ShouldResolvePartialResults)
            {
                // Running the pip setup tools takes a significant amount of time, so for the partial run we will skip this stage.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }

            var pythonVersions = options.VersionsByPriority;
            // The executor is created for this single file with the versions in priority order,
            // for example Python3 then Python2 by default, or the one pinned version.
            var pipExecutor = await _pipCommandExecutorFactory.Create(baseDirectory, new[] { relativeFilePath }, pythonVersions);
            var fullPath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            // The resolution service receives the absolute path, while the executor was created
            // from the relative one.
            await _pipResolutionService.ResolveDependencies(_dependencyResolutionService, pipExecutor, baseDirectory, fullPath);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        private void SetupDependencyResolutionService(string relativeFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.CommandExecutor);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Errored);
        }
    }
}
