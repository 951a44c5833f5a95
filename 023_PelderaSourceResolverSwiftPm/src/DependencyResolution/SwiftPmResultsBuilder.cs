/*
 * Turns SwiftPm outcomes into DependencyResolutionResult values by driving the shared dependency
 * resolution service. Every public path resets the service, then sets the manifest path, module
 * type and status (plus a message where given). It then ends the result in the new or old tree
 * shape, using scan arguments read once at construction. GetResolutionResults is the only path
 * that parses Swift command output; the other three only set Skipped, UnknownError or
 * SystemNotAvailable.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.SwiftPm.Parser;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmResultsBuilder : ISwiftPmResultsBuilder
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ISwiftPmReportParser _reportParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        public SwiftPmResultsBuilder(IDependencyResolutionService dependencyResolutionService,
            ISwiftPmReportParser reportParser, 
            IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _dependencyResolutionService = dependencyResolutionService;
            // Scan arguments are captured once, so every result from this instance uses the same
            // tree-shape choice.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _reportParser = reportParser;
            _logger = logger;
        }

        public DependencyResolutionResult GetResolutionResults(string manifestFileRelativePath, string commandOutput)
        {
            // Runs synchronously inside a logging span named after this class. A parser exception
            // propagates to the caller, and no result is ended for it.
            return _logger.CaptureSpan(nameof(SwiftPmResultsBuilder), () => BuildDependencyResolutionResult(manifestFileRelativePath, commandOutput));
        }

        /// <summary>
        /// Reset first, so no dependencies from an earlier call appear in the failed result.
        /// </summary>
        public DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnknownError);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Skipped carries no message.
        /// </summary>
        public DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Marks the toolchain as missing, a status distinct from the UnknownError used by
        /// GetFailedResult.
        /// </summary>
        public DependencyResolutionResult GetSwiftPmNotAvailableResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SystemNotAvailable);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Populating must finish before the End call, which builds the result from the service's
        /// current state.
        /// </summary>
        private DependencyResolutionResult BuildDependencyResolutionResult(string manifestFileRelativePath, string commandOutput)
        {
            PopulateDependencyResolutionService(manifestFileRelativePath, commandOutput);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private void PopulateDependencyResolutionService(string manifestFileRelativePath,
            string commandOutput)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            // A provisional status that Success replaces only after ResolveReport returns.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnknownError);
            // A path ending in Package.resolved, such as `app/Package.resolved`, is marked Skipped
            // and commandOutput is not parsed.
            if (manifestFileRelativePath.EndsWith(Constants.ResolvedManifestFileName))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
                return;
            }

            _reportParser.ResolveReport(commandOutput, _dependencyResolutionService);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
    }
}
