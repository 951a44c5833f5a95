/*
 * Declares dependency resolution for a project file, returning a lock file model wrapped in Maybe,
 * with the config path optional and defaulting to null.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Nuget.Models;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Services
{
    public interface INugetService
    {
        Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath,
            IScanMetadataCollectionScope scope, string nugetConfigPath = null);

        Task<bool> IsUnableToResolveThroughCli();
    }
}
