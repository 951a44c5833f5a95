/*
 * Read-only holder of one layer's cached package list and distribution name, either of which may
 * be null.
 */
using ImageResolver.Domain;

namespace ImageResolver.BusinessLogic.Cache;

public sealed class DockerCacheDto
{
    public IEnumerable<SystemPackageDto>? Packages { get; }
    public string? Distribution { get; }

    public DockerCacheDto(IEnumerable<SystemPackageDto>? packages, string? distribution)
    {
        Packages = packages;
        Distribution = distribution;
    }
}
