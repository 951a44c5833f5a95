/*
 * Maps target framework strings to DotNetPlatform values, with a separate legacy mapping, and
 * turns a platform back into the project-assets format.
 */
namespace Peldera.SourceResolver.Nuget.TargetFramework;

public interface ITargetFrameworkProvider
{
    DotNetPlatform UniformedTargetFramework(string targetFramework);

    DotNetPlatform UniformedLegacyTargetFramework(string targetFramework);

    string ParseFrameworkToProjectAssetsFormat(DotNetPlatform dotNetPlatform);
}
