/*
 * Runs the Dockerfile extractor over a list of container files inside a custom APM span, logging
 * each file path and every resolved stage as image:tag. Files are resolved one after another
 * against the same base directory. An exception from any file, such as an unsupported registry,
 * propagates, and no partial list is returned.
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.ImageResolver;
using Peldera.SourceResolver.Infrastructure.Attributes;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.Logging.Apm.Configuration;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Docker.ImageExtractor;

public sealed class ImageExtractorStep : IImageExtractorStep
{
    private readonly IImageExtractor _imageExtractor;
    private readonly IExtendedLogger _logger;

    public ImageExtractorStep(IImageExtractor imageExtractor,
        IExtendedLogger logger)
    {
        _imageExtractor = imageExtractor;
        _logger = logger;
    }
    public IEnumerable<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles)
    {
        // Extract returns a filled List rather than a lazy sequence, so the Dockerfiles are read
        // when Extract runs, not when the caller enumerates the result.
        return _logger.CaptureSpan("ImageExtractorStep", () => Extract(baseDirectory, containerFiles), ApmTraceType.CustomSpan);
    }
    
    private IEnumerable<ResolvedDockerImage> Extract(string baseDirectory, IEnumerable<string> containerFiles)
    {
        var resolvedDockerImages = new List<ResolvedDockerImage>();
        foreach (var containerFile in containerFiles)
        {
            _logger.Info($"Dockerfile Path: {containerFile}");
            var dockerImageResult = _imageExtractor.ResolveDockerFile(baseDirectory, containerFile);
            foreach (var stage in dockerImageResult.Stages)
            {
                _logger.Info($"Resolved stage: {stage.ImageName}:{stage.ImageTag}");
            }

            resolvedDockerImages.Add(dockerImageResult);
        }
            
        return resolvedDockerImages;
    }
}
