/*
 * Resolve options for one NuGet manifest: the NuGet.Config path to use, if any, and the project's
 * execution environment. It always names NugetDependencyResolver as the resolver.
 */
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetResolveOptions : ResolveOptions
{
    public Maybe<string> NugetConfigFullPath { get; }
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public NugetResolveOptions(Maybe<string> nugetConfigFullPath, ExecutionEnvironment executionEnvironment) : base(
        DependencyType.Nuget, nameof(NugetDependencyResolver))
    {
        NugetConfigFullPath = nugetConfigFullPath;
        ExecutionEnvironment = executionEnvironment;
    }
    
    /// <summary>
    /// Equality compares the config path, dependency type and resolver name only.
    /// ExecutionEnvironment takes no part, so two options that differ only in environment are equal
    /// and hash alike.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is NugetResolveOptions options)
        {
            if (Equals(NugetConfigFullPath, options.NugetConfigFullPath))
            {
                if (DependencyType.Equals(options.DependencyType))
                {
                    return DependencyResolver.Equals(options.DependencyResolver);
                }
            }
        }
        return false;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(NugetConfigFullPath, DependencyResolver, DependencyType);
    }
}
