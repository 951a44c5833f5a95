/*
 * Builds a dependency resolution result from the Package.resolved file in the manifest's
 * directory, without running a command. It reads the file and hands its content to the report
 * parser, which fills the shared dependency resolution service. The resolution then ends in the
 * new or old tree form chosen by the scan arguments. Errors raised while building are logged as
 * warnings and turned into a failed result; a prerequisite exception keeps its own status.
 */
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.SwiftPm.Parser;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution;

public sealed class SwiftPmFallbackSystem : ISwiftPmFallbackSystem
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ISwiftPmReportParser _reportParser;
    private readonly IProjectContext _projectContext;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public SwiftPmFallbackSystem(IDependencyResolutionService dependencyResolutionService,
        IProjectContextProvider projectContextProvider, ISwiftPmReportParser reportParser, IExtendedLogger logger, IFileSystem fileSystem)
    {
        _projectContext = projectContextProvider.GetProjectContext();
        _dependencyResolutionService = dependencyResolutionService;
        _reportParser = reportParser;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<DependencyResolutionResult> GetResolutionResults(IScanMetadataCollectionScope scope,
        string relativeFilePath)
        => await _logger.CaptureSpanAsync(nameof(SwiftPmFallbackSystem),
            () => BuildDependencyResolutionResult(scope, relativeFilePath));

    private async Task<DependencyResolutionResult> BuildDependencyResolutionResult(
        IScanMetadataCollectionScope scope, string relativeFilePath)
    {
        // The child scope receives the diagnostic written when the lock file is empty.
        var fallbackScope = scope.StartNewScope(nameof(SwiftPmFallbackSystem));
        try
        {
            // For example, "ios/App/Package.swift" gives ProjectPath/ios/App/Package.resolved. The
            // manifest's own file name is dropped and replaced by the lock file name.
            var lockFilePath = Path.Combine(
                Path.Combine(
                    _projectContext.ProjectPath,
                    Path.GetDirectoryName(relativeFilePath) ?? ""
                ),
                Constants.ResolvedManifestFileName);

            // A missing file throws a PrerequisiteException, which is caught below and reported
            // with the ManifestIsNotExisting status.
            CheckLockFile(lockFilePath);

            var lockFileContent = await _fileSystem.ReadFileAsync(lockFilePath);

            PopulateDependencyResolutionService(fallbackScope, relativeFilePath, lockFileContent);
            // Reached both after a successful parse and after a parser error swallowed in
            // PopulateDependencyResolutionService. In the second case the status set there is what
            // this result reports.
            return _projectContext.ScanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
        catch (PrerequisiteException e)
        {
            _logger.Warning(e.Message, e);
            // Passes the exception's own status, such as ManifestIsNotExisting, instead of the
            // default.
            return GetFailedResult(relativeFilePath, e.Message, e.Status);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
            // Also handles the empty lock file case, whose InstallDependenciesFailureException is
            // reported with the default DependencyCouldNotBeResolved status.
            return GetFailedResult(relativeFilePath, e.Message);
        }
    }

    /// <summary>
    /// The service is shared and stateful, so it is reset before the file path, module type and
    /// status are set.
    /// </summary>
    private void PopulateDependencyResolutionService(IScanMetadataCollectionScope fallbackScope,
        string relativeFilePath, string lockFileContent)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
        // Set before parsing so that every exit short of success reports a resolution that could
        // not be resolved.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyCouldNotBeResolved);

        // An empty lock file adds a diagnostic and throws. The throw is caught in
        // BuildDependencyResolutionResult, where GetFailedResult resets the service again.
        if (lockFileContent.IsNullOrEmpty())
        {
            fallbackScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            throw new InstallDependenciesFailureException("Package.resolve is empty", ResolvingModuleType.SwiftPm);
        }

        try
        {
            // Parser exceptions are absorbed here: the message and failure status are stored, and
            // the caller still ends the resolution normally instead of going through
            // GetFailedResult.
            _reportParser.ResolveReportLockFile(lockFileContent, _dependencyResolutionService);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SuccessfulFallbackResolution);
        }
        catch (Exception exception)
        {
            _logger.Warning(exception.Message, exception);
            _dependencyResolutionService.SetMessage(exception.Message);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DependencyCouldNotBeResolved);
        }
    }

    /// <summary>
    /// Resets the service first, so partial state left by an interrupted population is discarded
    /// before the failure is recorded.
    /// </summary>
    private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage,
        DependencyResolverStatus status = DependencyResolverStatus.DependencyCouldNotBeResolved)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetMessage(errorMessage);
        _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
        _dependencyResolutionService.SetDependencyResolverStatus(status);


        return _projectContext.ScanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }

    private void CheckLockFile(string lockFilePath)
    {
        if (!_fileSystem.FileExists(lockFilePath))
        {
            throw new PrerequisiteException("The necessary lock file does not exist",
                ResolvingModuleType.SwiftPm,
                DependencyResolverStatus.ManifestIsNotExisting);
        }
    }
    
}
