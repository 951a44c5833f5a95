/*
 * Pairs an optionally parsed assets file with a resolver status. ProjectAssetsParser returns None
 * with InvalidFile when the file belongs to another project, and otherwise returns the parsed file
 * with Success.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ResolveAssetsDependenciesModel
{
    public Maybe<ProjectAssetsFile> ProjectAssetsFile { get; }
    
    public DependencyResolverStatus DependencyResolverStatus { get; set; }

    public ResolveAssetsDependenciesModel(Maybe<ProjectAssetsFile> projectAssetsFile, DependencyResolverStatus dependencyResolverStatus)
    {
        ProjectAssetsFile = projectAssetsFile;
        DependencyResolverStatus = dependencyResolverStatus;
    }
}
