using ImageResolver.Domain.Syft;

namespace ImageResolver.Domain.PackageNameExtractor;

public interface IPackageInfoEnricher
{
    /// <summary>The package's name as its package manager knows it (syft names some packages otherwise).</summary>
    string GetPackageName(SyftArtifact artifact);
}

public interface IPackageInfoMapper
{
    /// <summary>The syft package type this mapper names.</summary>
    string PackageType { get; }

    string GetPackageName(SyftArtifact artifact);
}

public class PackageInfoEnricher : IPackageInfoEnricher
{
    private readonly IEnumerable<IPackageInfoMapper> _mappers;

    public PackageInfoEnricher(IEnumerable<IPackageInfoMapper> mappers)
    {
        _mappers = mappers;
    }

    public string GetPackageName(SyftArtifact artifact)
    {
        var mapper = _mappers.FirstOrDefault(m => m.PackageType == artifact.Type);
        var name = mapper?.GetPackageName(artifact);
        return string.IsNullOrEmpty(name) ? artifact.Name : name;
    }
}
