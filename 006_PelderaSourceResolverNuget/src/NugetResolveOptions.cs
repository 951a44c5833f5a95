/*
 * Carries an optional config file path for project resolution, with the dependency type fixed to
 * NuGet and the resolver name to NugetDependencyResolver. Equality compares the path, type and
 * resolver name, and the hash code combines those same three values.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using System;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetResolveOptions : ResolveOptions
{
    public NugetResolveOptions(Maybe<string> nugetConfigFullPath) : base(Infrastructure.DependencyType.Nuget,
        nameof(NugetDependencyResolver))
    {
        NugetConfigFullPath = nugetConfigFullPath;
    }

    public Maybe<string> NugetConfigFullPath { get; }

    public override bool Equals(object obj)
    {
        if (obj is NugetResolveOptions options)
        {
            return Equals(NugetConfigFullPath, options.NugetConfigFullPath) &&
                   DependencyType.Equals(options.DependencyType) &&
                   DependencyResolver.Equals(options.DependencyResolver);
        }

        return false;
    }
    
    public override int GetHashCode()
    {
        return HashCode.Combine(NugetConfigFullPath, DependencyResolver, DependencyType);
    }
}
