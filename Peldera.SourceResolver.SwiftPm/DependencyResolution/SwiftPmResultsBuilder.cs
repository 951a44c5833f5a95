/*
 * Turns SwiftPm outputs into DependencyResolutionResult values through a shared, stateful
 * IDependencyResolutionService. Each public method resets the service, sets the manifest path and
 * the SwiftPm module type, sets a status and then calls EndDependencyResolution. Calls on one
 * service therefore must not interleave. GetResolutionResults parses show-dependencies output, and
 * GetPackageResolvedResults reads and parses a lock file from disk; the other three record fixed
 * statuses. Parser exceptions are not caught into a result. GetResolutionResults lets them
 * propagate, and GetPackageResolvedResults marks failure and then rethrows.
 */
using System;
using System.IO.Abstractions;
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
        private readonly IFileSystem _fileSystem;
        public SwiftPmResultsBuilder(IDependencyResolutionService dependencyResolutionService, ISwiftPmReportParser reportParser, IFileSystem fileSystem)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _reportParser = reportParser;
            _fileSystem = fileSystem;
        }

        public DependencyResolutionResult GetResolutionResults(string manifestFileRelativePath, string commandOutput)
        {
            return BuildDependencyResolutionResult(manifestFileRelativePath, commandOutput);
        }

        /// <summary>
        /// The relative path names the file that is read, so it must point at the lock file itself;
        /// the read is synchronous.
        /// </summary>
        public DependencyResolutionResult GetPackageResolvedResults(string baseDirectory, string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            try
            {
                var fileFullPath = _fileSystem.Path.Combine(baseDirectory, manifestFileRelativePath);
                var reportContent = _fileSystem.File.ReadAllText(fileFullPath);
                _reportParser.ResolveReportLockFile(reportContent, _dependencyResolutionService);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (Exception)
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);
                throw;
            }
            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// The message is set after the reset so it is kept; the status is
        /// DependencyResolutionFailure.
        /// </summary>
        public DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);
            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Records no message and no dependencies, only the ShouldNotBeResolved status.
        /// </summary>
        public DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ShouldNotBeResolved);
            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Like GetFailedResult, but with the SwiftPmIsNotAvailable status so callers can tell a
        /// missing toolchain from a failed resolution.
        /// </summary>
        public DependencyResolutionResult GetSwiftPmNotAvailableResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SwiftPmIsNotAvailable);
            return _dependencyResolutionService.EndDependencyResolution();
        }

        private DependencyResolutionResult BuildDependencyResolutionResult(string manifestFileRelativePath, string commandOutput)
        {
            PopulateDependencyResolutionService(manifestFileRelativePath, commandOutput);
            return _dependencyResolutionService.EndDependencyResolution();
        }

        private void PopulateDependencyResolutionService(string manifestFileRelativePath, string commandOutput)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            // Set before parsing, so the failure status is left on the service if ResolveReport
            // throws; the exception still propagates.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);

            // A path ending with the resolved-file name (case-sensitive) is not parsed. The
            // command output is ignored and the status becomes ShouldNotBeResolved.
            if (manifestFileRelativePath.EndsWith(Constants.ResolvedManifestFileName))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ShouldNotBeResolved);
                return;
            }

            _reportParser.ResolveReport(commandOutput, _dependencyResolutionService);

            // Reached only when ResolveReport returns without throwing.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
    }
}
