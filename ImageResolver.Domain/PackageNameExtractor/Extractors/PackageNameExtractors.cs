using ImageResolver.Domain.Syft;

namespace ImageResolver.Domain.PackageNameExtractor.Extractors;

/// <summary>Java archives: groupId:artifactId from the archive's pom.properties.</summary>
public class MavenPackageNameExtractor : IPackageInfoMapper
{
    public string PackageType => "java-archive";

    public string GetPackageName(SyftArtifact artifact)
    {
        var pom = artifact.Metadata?.PomProperties;
        return string.IsNullOrEmpty(pom?.GroupId) || string.IsNullOrEmpty(pom.ArtifactId) ? null : $"{pom.GroupId}:{pom.ArtifactId}";
    }
}

/// <summary>Go modules: the module path, as the package URL (pkg:golang/...) gives it.</summary>
public class GoLangPackageNameExtractor : IPackageInfoMapper
{
    private const string PurlPrefix = "pkg:golang/";

    public string PackageType => "go-module";

    public string GetPackageName(SyftArtifact artifact) =>
        artifact.Purl?.StartsWith(PurlPrefix) == true ? Uri.UnescapeDataString(artifact.Purl[PurlPrefix.Length..].Split('@', '?', '#')[0]) : null;
}

/// <summary>CocoaPods: the pod, without a subspec ("Firebase/Core" is pod "Firebase").</summary>
public class IosPackageNameExtractor : IPackageInfoMapper
{
    public string PackageType => "pod";

    public string GetPackageName(SyftArtifact artifact) => artifact.Name?.Split('/')[0];
}
