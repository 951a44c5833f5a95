namespace Peldera.SourceResolver.PackageManagersDomain;

/// <summary>
/// The package manager (module) that resolved a manifest or a dependency.
/// The names after the first block are other names the package managers use for the same module;
/// the results carry the first name of each value (DeclaredEnumNameConverter).
/// </summary>
public enum ResolvingModuleType
{
    Unknown,
    Bower,
    Maven,
    Npm,
    Nuget,
    Pip,
    Gradle,
    Yarn,
    Composer,
    Sbt,
    Ivy,
    CocoaPods,
    Carthage,
    SwiftPm,
    GoModules,
    RubyGems,
    Poetry,
    Unity,
    Cpan,
    Pnpm,
    Docker,

    Undefined = Unknown,
    DependencyResolver = Maven,
    Package = Maven,
    SourceCode = Maven,
    Regular = Npm,
    NugetDepsJson = Nuget,
    Python = Pip,
    PipSource = Pip,
    CommandExecutor = Pip,
    Production = Gradle,
    Dependencies = Yarn,
    COMPOSER = Composer,
    ComposerDependencyResolver = Composer,
    IVY = Ivy,
    CocoaPodsDependencyResolver = CocoaPods,
    PodsFile = CocoaPods,
    DependencyName = Carthage,
    RubyGem = RubyGems,
    PoetryFile = Poetry,
    PackageManager = Poetry,
    PackageJson = Unity
}
