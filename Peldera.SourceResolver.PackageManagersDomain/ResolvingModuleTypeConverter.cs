/*
 * Extension method that maps a DependencyType to the ResolvingModuleType used further on.
 */
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain;

public static class ResolvingModuleTypeConverter
{
    public static ResolvingModuleType DependencyTypeToResolvingModuleType(this DependencyType value)
    {
        // YarnV1 and Npm both become ResolvingModuleType.Npm, while Yarn keeps its own value; for
        // example, DependencyType.YarnV1.DependencyTypeToResolvingModuleType() returns Npm. Any
        // value not listed, including undefined casts, yields Unknown instead of throwing.
        return value switch
        {
            DependencyType.Bower => ResolvingModuleType.Bower,
            DependencyType.Maven => ResolvingModuleType.Maven,
            DependencyType.YarnV1 => ResolvingModuleType.Npm,
            DependencyType.Nuget => ResolvingModuleType.Nuget,
            DependencyType.Pip => ResolvingModuleType.Pip,
            DependencyType.Gradle => ResolvingModuleType.Gradle,
            DependencyType.Yarn => ResolvingModuleType.Yarn,
            DependencyType.Composer => ResolvingModuleType.Composer,
            DependencyType.Sbt => ResolvingModuleType.Sbt,
            DependencyType.Npm => ResolvingModuleType.Npm,
            DependencyType.Ivy => ResolvingModuleType.Ivy,
            DependencyType.CocoaPods => ResolvingModuleType.CocoaPods,
            DependencyType.Carthage => ResolvingModuleType.Carthage,
            DependencyType.SwiftPm => ResolvingModuleType.SwiftPm,
            DependencyType.GoModules => ResolvingModuleType.GoModules,
            DependencyType.RubyGems => ResolvingModuleType.RubyGems,
            DependencyType.Poetry => ResolvingModuleType.Poetry,
            DependencyType.Unity => ResolvingModuleType.Unity,
            DependencyType.Cpan => ResolvingModuleType.Cpan,
            _ => ResolvingModuleType.Unknown,
        };
    }
}
