/*
 * Contract for reading cached entries for a set of layer identifiers, and for storing packages and
 * distributions keyed by string.
 */
using Peldera.SourceResolver.Docker.PackageExtractor;

namespace Peldera.SourceResolver.Docker.Cache
{
    public interface IDockerCacheHandler
    {
        Task<IDictionary<string, DockerCacheDto>> GetData(IEnumerable<string> allExistingLayers);
        Task PutData(IDictionary<string, IEnumerable<SystemPackageDto>> packages,
            IDictionary<string, string> distributions);
    }
}
