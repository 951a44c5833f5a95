/*
 * Holds immutable per-package.json settings that NpmResolveOptionsAnalyzer computes for the npm
 * resolver. The base type is fixed to DependencyType.Npm and the resolver name
 * "NpmDependencyResolver", the same name NpmRegistrarModule uses to register
 * NpmDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolveOptions : ResolveOptions
{
    public NpmResolveOptions(bool useLerna,
        bool lernaHoist,
        bool hasWorkspaces,
        string packageLockDirectory,
        bool packageLockOnlyNotAllowed,
        bool installDependenciesAllowed,
        string? configFileFullPath = null) : base(DependencyType.Npm, "NpmDependencyResolver")
    {
        UseLerna = useLerna;
        LernaHoist = lernaHoist;
        HasWorkspaces = hasWorkspaces;
        ConfigFileFullPath = configFileFullPath;
        PackageLockDirectory = packageLockDirectory;
        PackageLockOnlyNotAllowed = packageLockOnlyNotAllowed;
        InstallDependenciesAllowed = installDependenciesAllowed;
    }

    public bool UseLerna { get; }
    public bool LernaHoist { get; }

    public string? ConfigFileFullPath { get; }
    /// <summary>
    /// Empty when the analyzer skipped the npm lock-folder query, which happens for a package.json
    /// that has only a yarn.lock beside it.
    /// </summary>
    public string PackageLockDirectory { get; }
    public bool PackageLockOnlyNotAllowed { get; }
    public bool InstallDependenciesAllowed { get; }
    public bool HasWorkspaces { get; }
}
