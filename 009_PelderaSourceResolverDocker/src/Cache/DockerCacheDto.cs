/*
 * Carries the system packages and the distribution string kept in the distributed cache for one
 * image layer.
 */
using Peldera.SourceResolver.Docker.PackageExtractor;

namespace Peldera.SourceResolver.Docker.Cache;

public sealed class DockerCacheDto
{
    public IEnumerable<SystemPackageDto> Packages { get; }
    public string Distribution { get; }
    
    public DockerCacheDto(IEnumerable<SystemPackageDto> packages, string distribution)
    {
        Packages = packages;
        Distribution = distribution;
    }
}
