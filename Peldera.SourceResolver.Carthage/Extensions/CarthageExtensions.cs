using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.Carthage.PackageDownloader;

namespace Peldera.SourceResolver.Carthage.Extensions;

public static class CarthageExtensions
{
    /// <summary>The requirement of a Cartfile line from its sign (">=", "~>", "==" or none) and its version text.</summary>
    public static CarthageVersionConstraint ToCarthageVersionConstraint(this string sign, string version) => sign switch
    {
        ">=" => new CarthageVersionConstraint(PackageVersionConstraint.AtLeast, version),
        "~>" => new CarthageVersionConstraint(PackageVersionConstraint.Compatible, version),
        "==" => new CarthageVersionConstraint(PackageVersionConstraint.Exactly, version),
        _ when string.IsNullOrWhiteSpace(version) => new AnyVersion(),
        _ => new CarthageVersionConstraint(PackageVersionConstraint.GitReference, version)
    };

    public static PackageRepositoryType ToCarthagePackageRepositoryType(this string repositoryType) => repositoryType switch
    {
        "github" => PackageRepositoryType.Github,
        "git" => PackageRepositoryType.Git,
        "binary" => PackageRepositoryType.Binary,
        _ => PackageRepositoryType.Unknown
    };

    public static PackageOrigin ToCarthagePackageOrigin(this string fileName, bool isPrivate) =>
        isPrivate ? PackageOrigin.Private : PackageOrigin.Public;

    /// <summary>One package per line of a Cartfile's content; blank lines and comments are skipped.</summary>
    public static CarthageManifestFile ToCarthagePackageManifestFile(this string content, PackageOrigin origin,
        ManifestOrigin manifestOrigin, string fileName) =>
        new(content
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => PackageFactory.LoadPackage(origin, line))
            .Where(package => package != null)
            .ToList());

    /// <summary>The folder name Carthage checks a package out to: the last part of its URL, without ".git".</summary>
    public static string FolderPath(this CarthagePackage package)
    {
        var url = package.Url.Trim('"', '\'').TrimEnd('/');
        var name = url[(url.LastIndexOf('/') + 1)..];
        return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
