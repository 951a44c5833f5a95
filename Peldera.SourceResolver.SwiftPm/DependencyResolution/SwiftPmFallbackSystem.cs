/*
 * Builds a SwiftPm dependency result from the lock file named by
 * Constants.ResolvedManifestFileName, which sits in the manifest's folder, without running Swift.
 * It resolves the folder from the project path, requires the lock file to exist and reads it with
 * the scan's cancellation token. The text then goes to the report parser, which fills a shared
 * IDependencyResolutionService. The service is used as a stateful builder, so each result follows
 * the order reset, set fields and status, then EndDependencyResolution. An exception during
 * lookup, reading or an empty file is logged and turned into a failed result. A parser error is
 * instead recorded on the service, and the partial result is returned.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.SwiftPm.Parser;
using System;
using System.IO.Abstractions;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmFallbackSystem : ISwiftPmFallbackSystem
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ISwiftPmReportParser _reportParser;
        private readonly IProjectContext _projectContext;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly CancellationTokenContext _cancellationToken;
        public SwiftPmFallbackSystem(IDependencyResolutionService dependencyResolutionService,
            IProjectContextProvider projectContextProvider,
            ISwiftPmReportParser reportParser,
            IExtendedLogger logger,
            IFileSystem fileSystem,
            ICancellationTokenProvider cancellationTokenProvider)
        {
            _projectContext = projectContextProvider.GetProjectContext();
            _dependencyResolutionService = dependencyResolutionService;
            _reportParser = reportParser;
            _fileSystem = fileSystem;
            _logger = logger;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }
        public async Task<DependencyResolutionResult> GetResolutionResults(string relativeFilePath)
        {
            return await BuildDependencyResolutionResult(relativeFilePath);
        }

        /// <summary>
        /// The try covers the path build, the existence check, the read and
        /// PopulateDependencyResolutionService, so each failure among them ends in GetFailedResult.
        /// </summary>
        private async Task<DependencyResolutionResult> BuildDependencyResolutionResult(string relativeFilePath)
        {
            try
            {
                var workingDirectory = _fileSystem.Path.Combine(_projectContext.ProjectPath, _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? "");
                var lockFilePath = _fileSystem.Path.Combine(workingDirectory, Constants.ResolvedManifestFileName);
                // A missing lock file throws a PrerequisiteException, which the catch below turns
                // into a failed result carrying that message.
                CheckLockFile(lockFilePath);

                var lockFileContent = await _fileSystem.ReadFileAsync(lockFilePath, _logger, _cancellationToken.CombinedCancellationToken);

                // EndDependencyResolution returns whatever the populate step left on the service,
                // including a failure status when the parser threw.
                PopulateDependencyResolutionService(relativeFilePath, lockFileContent);
                return _dependencyResolutionService.EndDependencyResolution();
            }
            catch (Exception e)
            {
                // GetFailedResult resets the service first, so anything populated before the
                // exception is discarded.
                _logger.Warning(e.Message, e);
                return GetFailedResult(relativeFilePath, e.Message);
            }
        }

        private void PopulateDependencyResolutionService(string relativeFilePath, string lockFileContent)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            // Starts as failure, so the status stays failure unless the parser returns normally.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);

            // This throw sits outside the inner try, so it reaches
            // BuildDependencyResolutionResult's catch and yields a failed result with this
            // message.
            if (lockFileContent.IsNullOrEmpty())
            {
                throw new InstallDependenciesFailureException(
                    $"Package.resolve is empty",
                    ResolvingModuleType.SwiftPm);
            }

            // Parser exceptions are caught here and the service is not reset. Whatever the parser
            // added before failing stays in the ended result, together with the error message.
            try
            {
                _reportParser.ResolveReportLockFile(lockFileContent, _dependencyResolutionService);
                // Success from the lock file is reported as ConfigurationFileParseSuccess, not the
                // Success status that SwiftPmResultsBuilder sets.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ConfigurationFileParseSuccess);
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
                _dependencyResolutionService.SetMessage(e.Message);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);
            }
        }

        /// <summary>
        /// The message is set after the reset so that it survives into the ended result.
        /// </summary>
        private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyResolutionFailure);
            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Only existence is checked; an empty file is handled later in
        /// PopulateDependencyResolutionService.
        /// </summary>
        private void CheckLockFile(string lockFilePath)
        {
            if (!_fileSystem.File.Exists(lockFilePath))
            {
                throw new PrerequisiteException(
                    $"The necessary lock file does not exist",
                    ResolvingModuleType.SwiftPm,
                    DependencyResolverStatus.NecessaryFileDoesNotExist
                );
            }
        }
    }
}
