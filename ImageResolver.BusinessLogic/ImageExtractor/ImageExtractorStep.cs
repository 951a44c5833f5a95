/*
 * Runs image resolution over a set of Dockerfiles inside a logging span. Build arguments are first
 * collected from the settings files, then each Dockerfile is resolved in the given order and its
 * stages are logged. Results come back in the order of containerFiles. An exception while
 * resolving any file propagates and ends the loop.
 */
using ImageResolver.BusinessLogic.BuildArguments;
using ImageResolver.Domain;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace ImageResolver.BusinessLogic.ImageExtractor;

public sealed class ImageExtractorStep : IImageExtractorStep
{
    private readonly IImageExtractor _imageExtractor;
    private readonly IExtendedLogger _logger;
    private readonly IBuildArgumentReplacementService _buildArgumentReplacementService;

    public ImageExtractorStep(IImageExtractor imageExtractor,
        IExtendedLogger logger,
        IBuildArgumentReplacementService buildArgumentReplacementService)
    {
        _imageExtractor = imageExtractor;
        _logger = logger;
        _buildArgumentReplacementService = buildArgumentReplacementService;
    }

    /// <summary>
    /// CaptureSpan wraps the whole extraction in a span named after this class and returns the
    /// result of Extract.
    /// </summary>
    public IList<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles, IEnumerable<string> settingsFiles)
        => _logger.CaptureSpan(nameof(ImageExtractorStep), () => Extract(baseDirectory, containerFiles, settingsFiles));

    private IList<ResolvedDockerImage> Extract(string baseDirectory, IEnumerable<string> containerFiles, IEnumerable<string> settingsFiles)
    {
        var dockerResults = new List<ResolvedDockerImage>();
        // This runs before any Dockerfile is resolved, because resolution calls ReplaceImageName
        // on a build-argument replacement service to fill in image names and tags.
        _buildArgumentReplacementService.CollectScanArguments(baseDirectory, settingsFiles);
        foreach (var containerFile in containerFiles)
        {
            _logger.Info($"Dockerfile Path: {containerFile}");
            var dockerInfo = _imageExtractor.ResolveDockerFile(baseDirectory, containerFile);
            foreach (var stage in dockerInfo.Stages)
            {
                _logger.Info($"Resolved stage: {stage.ImageName}:{stage.ImageTag}");
            }

            dockerResults.Add(dockerInfo);
        }

        return dockerResults;
    }
}
