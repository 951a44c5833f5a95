/*
 * Declares an asynchronous read of package references from a project file path, returned as a set.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget.Parsers;

public interface ICsprojParser
{
    Task<ISet<Package>> GetPackageReferences(string csProjPath);
}
