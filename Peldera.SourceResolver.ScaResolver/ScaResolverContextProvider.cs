/*
 * Builds user and project contexts for a scan from the scan arguments and the given paths, using
 * the injected operating system provider and file system. No I/O happens here: both methods just
 * construct default context objects.
 */
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using Task = System.Threading.Tasks.Task;

namespace Peldera.SourceResolver.ScaResolver;

internal sealed class ScaResolverContextProvider : ISourceResolverContextProvider
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IFileSystem _fileSystem;

    public ScaResolverContextProvider(IOperatingSystemProvider operatingSystemProvider, IFileSystem fileSystem)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// A new DefaultUserContext is created on every call, so no user context is shared between
    /// scans.
    /// </summary>
    public IUserContext GetUserContext(IScanArguments scanArguments)
        => new DefaultUserContext(scanArguments, _operatingSystemProvider, _fileSystem);

    public Task<IProjectContext> CreateProjectContext(string projectRootPath, string temporaryFilesPath,
        ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo)
    {
        // The result is already complete when returned. The cast is needed because Task is not
        // covariant, so Task.FromResult on a ProjectContext would give a Task<ProjectContext>,
        // which does not convert to Task<IProjectContext>.
        return Task.FromResult((IProjectContext)new ProjectContext(projectRootPath, temporaryFilesPath, scanArguments, privateDependencyInfo));
    }
}
