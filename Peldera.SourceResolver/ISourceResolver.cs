using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

namespace Peldera.SourceResolver;

/// <summary>
/// Prepares and clears the scan arguments and the project and user contexts around a scan.
/// </summary>
public interface IScanSettingsBuilder
{
    void SetupScanArguments(IScanArguments scanArguments);
    void SetupScanContexts(IProjectContext projectContext, IUserContext userContext);
    void CleanScanContexts();
    /// <summary>
    /// Builds the user and project contexts for the given project path from the client's scan
    /// arguments; the scan writes its temporary files below temporaryFilesPath.
    /// </summary>
    Task<(IUserContext UserContext, IProjectContext ProjectContext)> InitializeContexts(ScanArguments scanArguments,
        IPrivateDependencyInfo privateDependencyInfo, string projectPath, string temporaryFilesPath);
}

public interface ISourceResolver
{
    /// <summary>
    /// Scans the project at the given path using the arguments supplied by the client.
    /// </summary>
    Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments clientScanArguments);

    /// <summary>
    /// Scans the project at the given path; the scan's temporary files go to a folder named after
    /// internalExecutionId, removed when the scan ends.
    /// </summary>
    Task<SourceResolverResult> ScanProjectAsync(string projectPath, string internalExecutionId, ScanArguments clientScanArguments,
        IReadOnlyCollection<string> additionalFiles, IPrivateDependencyInfo? privateDependencyInfo = null);
}

public interface IScanExecutor
{
    /// <summary>
    /// Runs a scan with no arguments, relying on contexts set up beforehand.
    /// </summary>
    Task<SourceResolverResult> ScanProjectAsync();
}
