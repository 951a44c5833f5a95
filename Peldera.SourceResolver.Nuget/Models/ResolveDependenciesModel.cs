/*
 * Pairs an optionally parsed lock file with a resolver status that defaults to Success. The file
 * cannot be changed after construction, while the status can be reassigned later.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ResolveDependenciesModel
{
    public Maybe<ProjectLockFile> ProjectLockFile { get; }
    
    public DependencyResolverStatus DependencyResolverStatus { get; set; }

    public ResolveDependenciesModel(Maybe<ProjectLockFile> projectLockFile, DependencyResolverStatus dependencyResolverStatus = DependencyResolverStatus.Success)
    {
        ProjectLockFile = projectLockFile;
        DependencyResolverStatus = dependencyResolverStatus;
    }
}
