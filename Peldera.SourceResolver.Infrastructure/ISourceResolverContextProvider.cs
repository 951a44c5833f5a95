/*
 * Builds per-scan contexts. A user context comes from the scan arguments, and a project context is
 * built asynchronously from root and temporary paths, the concrete ScanArguments and private
 * dependency info.
 */
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure
{
    public interface ISourceResolverContextProvider
    {
        IUserContext GetUserContext(IScanArguments scanArguments);
        Task<IProjectContext> CreateProjectContext(string projectRootPath, string temporaryFilesPath,
                                                   ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo);
    }
}
