using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Nuget package resolver options
/// DependencyType value provide the type of file to read. To check supported dependency types: <code>DependencyType</code>
/// DependencyResolver value indicates for which resolver options to add
/// NugetConfigFullPath value provide string that holds the path to nuget config file, if present <see cref="NugetResolveOptionsAnalyzer"/> for more information
/// </summary>
public sealed class NugetResolveOptions : ResolveOptions
{
    public Maybe<string> NugetConfigFullPath { get; } // If not present, container Maybe none

    public NugetResolveOptions(Maybe<string> nugetConfigFullPath) : base(DependencyType.Nuget, nameof(NugetDependencyResolver))
    {
        NugetConfigFullPath = nugetConfigFullPath;
    }

    public override bool Equals(object? obj)
    {
        return obj is NugetResolveOptions other && Equals(NugetConfigFullPath, other.NugetConfigFullPath) &&
               DependencyType.Equals(other.DependencyType) && DependencyResolver.Equals(other.DependencyResolver);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(NugetConfigFullPath, DependencyResolver, DependencyType);
    }
}
