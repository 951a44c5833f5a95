/*
 * Per-file settings handed from the options analyzer to PoetryDependencyResolver. The base always
 * gets Poetry and the resolver's name, so the resolver's dependency type check passes for
 * every instance.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string? LockFile { get; }
    
    /// <summary>
    /// True when ManifestFile is its own lock file, in which case the resolver reports Skip.
    /// </summary>
    public bool FileShouldNotBeResolved { get; }
    public ExecutionEnvironment TargetExecutionEnvironment { get; }

    public PoetryResolveOptions(string manifestFile, ExecutionEnvironment targetExecutionEnvironment, string? lockFile = null,
                                bool fileShouldNotBeResolved = false) : base(DependencyType.Poetry, nameof(PoetryDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        FileShouldNotBeResolved = fileShouldNotBeResolved;
        TargetExecutionEnvironment = targetExecutionEnvironment;
    }
}
