/*
 * Lists the images a scan would look at without asking any registry. Dockerfile stages come from
 * the extractor step, then the user's images are appended, and each entry is tagged with where it
 * came from.
 */
using ImageResolver.BusinessLogic.ImageExtractor;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.Registry;
using Peldera.Infra;

namespace ImageResolver.BusinessLogic;

public interface IOfflineImageResolver
{
    /// <summary>The images the Dockerfiles' FROM lines name (build arguments replaced) and the images given, without asking a registry.</summary>
    List<ImagePath> GetImageNamesAndPaths(string baseDirectory, List<string> dockerfiles, IEnumerable<string> images, List<string> settingsFiles);
}

public class OfflineImageResolver : IOfflineImageResolver
{
    private readonly IImageExtractorStep _imageExtractorStep;

    public OfflineImageResolver(IImageExtractorStep imageExtractorStep)
    {
        _imageExtractorStep = imageExtractorStep;
    }

    public List<ImagePath> GetImageNamesAndPaths(string baseDirectory, List<string> dockerfiles, IEnumerable<string> images, List<string> settingsFiles)
    {
        // Each FROM stage becomes one entry. Docker Hub stages carry no host and others get
        // "host/" in front, so a Docker stage nginx with tag 1.25 gives "nginx:1.25" and the same
        // stage with host H gives "H/nginx:1.25". Duplicates are kept.
        var imagePaths = _imageExtractorStep.ExtractImages(baseDirectory, dockerfiles.EmptyIfNull(), settingsFiles)
            .SelectMany(dockerfile => dockerfile.Stages.Select(stage => new ImagePath
            {
                Image = $"{(stage.ContainerRegistry == ContainerRegistry.Docker ? "" : stage.ContainerRegistryHost + "/")}{stage.ImageName}:{stage.ImageTag}",
                Path = dockerfile.DockerfilePath,
                ImageOrigin = ImageOrigins.Dockerfile
            }))
            .ToList();

        // Blank or whitespace-only entries are dropped and the rest are trimmed; user images have
        // an empty Path and come after all Dockerfile images.
        imagePaths.AddRange(images.EmptyIfNull()
            .Where(image => !string.IsNullOrWhiteSpace(image))
            .Select(image => new ImagePath { Image = image.Trim(), Path = string.Empty, ImageOrigin = ImageOrigins.UserInput }));

        return imagePaths;
    }
}
