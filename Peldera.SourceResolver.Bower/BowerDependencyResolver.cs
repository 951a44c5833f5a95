/*
 * Resolves the Bower dependencies of one manifest file and times the work under the
 * "DependencyResolver" flow. The injected resolution service holds the state of the current run.
 * Resolve resets that state and sets a status, lets the Bower dependency handler fill it, and then
 * reads the results back with EndDependencyResolution. When the handler throws, the service is
 * reset again, so only a failure status and a message are returned in place of any partial data.
 */
#region

using System;
using System.IO.Abstractions;
using System.Threading.Tasks;
using System.Collections.Generic;
using Peldera.SourceResolver.Bower.CommandExecution;
using Peldera.SourceResolver.Bower.DependencyResolution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerDependencyResolver : IDependencyResolver
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IBowerDependencyHandler _bowerDependencyHandler;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IBowerCommandExecutor _bowerCommandExecutor;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public BowerDependencyResolver(IDependencyResolutionService dependencyResolutionService,
            IBowerDependencyHandler bowerDependencyHandler, IExecutionTimeCollector executionTimeCollector,
            IBowerCommandExecutor bowerCommandExecutor, IExtendedLogger logger, IFileSystem fileSystem)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _bowerDependencyHandler = bowerDependencyHandler;
            _executionTimeCollector = executionTimeCollector;
            _bowerCommandExecutor = bowerCommandExecutor;
            _logger = logger;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// The returned task is the collector's own, wrapping Resolve and tagged with the
        /// manifest's relative path and "Bower".
        /// </summary>
        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
            string relativeFilePath, ResolveOptions resolveOptions)
        {
            return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => Resolve(resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver",
                relativeFilePath, "Bower");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
            string baseDirectory, string relativeFilePath)
        {
            var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

            // The reset must come before the prerequisite check, because it sets the status to
            // Failed and CheckPreRequisites then replaces it with Pending or
            // PackageManagerNotInstalled.
            InitializeDependencyResolutionService(relativeFilePath);
            await CheckPreRequisites(relativeFilePath);

            // Options of another type, or with a DependencyType other than Bower, end the run as
            // Skipped. Because this check runs after the installation check, Skipped replaces
            // PackageManagerNotInstalled. The pattern variable options is only usable past this
            // check.
            if (resolveOptions is not BowerResolveOptions options ||
                resolveOptions.DependencyType != DependencyType.Bower)
            {
                _logger.PackageManagerShouldNotResolve(nameof(Bower), relativeFilePath);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
                return _dependencyResolutionService.EndDependencyResolution()
                    .ToArray();
            }

            // When Bower is missing, the handler is never called and the result carries only the
            // PackageManagerNotInstalled status.
            if (_dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.PackageManagerNotInstalled)
                return _dependencyResolutionService.EndDependencyResolution()
                    .ToArray();

            try
            {
                // The handler gets the directory that holds the manifest, not the manifest path,
                // plus the config path from the options. That path is an empty string when no
                // .bowerrc was found.
                var manifestFileDir = _fileSystem.Path.GetDirectoryName(fullFilePath);
                await _bowerDependencyHandler.PopulateDependencies(_dependencyResolutionService, manifestFileDir,
                    options.ConfigFilePath);
            }
            catch (PackageManagerException ex)
            {
                _logger.PackageManagerFailed(nameof(Bower), nameof(BowerDependencyResolver), nameof(Resolve),
                    ex.Message, ex);
                // Re-initialising discards anything the handler had already added before it threw.
                // The status is then taken from the exception itself.
                InitializeDependencyResolutionService(relativeFilePath);
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Bower package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.PackageManagerFailed(nameof(Bower), nameof(BowerDependencyResolver), nameof(Resolve),
                    ex.Message, ex);
                // Any other exception gets the generic Failed status and a message prefix that
                // differs from the PackageManagerException case.
                InitializeDependencyResolutionService(relativeFilePath);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage($"Bower package manager dependency resolver failed - {ex.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution()
                .ToArray();
        }

        /// <summary>
        /// Puts the shared service into a clean state for this manifest. The status defaults to
        /// Failed, so any path that does not overwrite it reports a failure.
        /// </summary>
        private void InitializeDependencyResolutionService(string relativeFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Bower);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        }

        /// <summary>
        /// Validates the relative path, then records Pending if the Bower command reports it is
        /// installed and PackageManagerNotInstalled if not; Resolve reads that status back.
        /// </summary>
        private async Task CheckPreRequisites(string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            if (await _bowerCommandExecutor.IsInstalled())
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Pending);
                return;
            }

            _logger.PackageManagerNotInstalled(nameof(Bower));
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PackageManagerNotInstalled);
        }
    }
}
