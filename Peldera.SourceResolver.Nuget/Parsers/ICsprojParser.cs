/*
 * Declares a contract for reading a csproj file's package references into a set of packages.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Parsers;

public interface ICsprojParser
{
    Task<ISet<Package>> GetPackageReferences(string csProjPath);
}
