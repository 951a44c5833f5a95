/*
 * Contracts for turning Dockerfiles into their FROM stages: one reads a single Dockerfile or built
 * image, the other runs over many files with settings files supplying build arguments.
 */
using ImageResolver.Domain;
using ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

namespace ImageResolver.BusinessLogic.ImageExtractor;

public interface IImageExtractor
{
    ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile);
    ResolvedDockerImage GetResolvedDockerFromBuiltImage(string builtImage);
}

public interface IImageExtractorStep
{
    IList<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles, IEnumerable<string> settingsFiles);
}
