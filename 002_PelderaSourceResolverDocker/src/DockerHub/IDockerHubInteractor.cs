/*
 * Contract for fetching a Docker Hub pull token and, with that token, an image manifest as text or
 * a layer blob as a stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public interface IDockerHubInteractor
    {
        Task<BearerTokenDto> GetBearerToken(string imageName, string service = "registry.docker.io", string action = "pull");
        Task<string> DownloadManifest(string imageName, string imageTag, BearerTokenDto token);
        Task<Stream> DownloadLayer(string imageName, string layerBlobSum, BearerTokenDto token);
    }
}
