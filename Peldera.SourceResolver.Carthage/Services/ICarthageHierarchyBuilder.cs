/*
 * Contract for building the Carthage dependency hierarchy from project file contents into a
 * resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage.Services;

public interface ICarthageHierarchyBuilder
{
    Task HierarchyBuilder(IDependencyResolutionService dependencyResolutionService, CarthageProjectFilesContent projectFilesContent);
}
