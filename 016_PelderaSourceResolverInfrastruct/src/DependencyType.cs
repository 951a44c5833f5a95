namespace Peldera.SourceResolver.Infrastructure;

/// <summary>
/// Package manager types. Should be consistent with the 'source' type in the SCA logic
/// </summary>
public enum DependencyType
{
    BOWER,
    MAVEN,
    NPM,
    NUGET,
    PYTHON,
    GRADLE,
    YARN,
    COMPOSER,
    SBT,
    DOCKER,
    LERNA,
    IVY,
    COCOAPODS,
    CARTHAGE,
    SWIFTPM,
    GOMODULES,
    RUBYGEMS
}
