/*
 * Contract that turns a set of container files under a base directory into resolved images.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor;

public interface IImageExtractorStep
{
    IEnumerable<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles);
}
