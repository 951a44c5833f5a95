/*
 * Builds the final container scan result from the resolved images, the layers per stage, the
 * packages per layer and the distribution per stage. For every stage of every image, it sets the
 * stage's distribution and top layer id in place. It adds each of the stage's layers to the result
 * once, with that layer's packages. Finally it attaches the images themselves, with their updated
 * stages.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ResultBuilder;

public sealed class ResultBuilderStep : IResultBuilderStep
{
    private readonly IExtendedLogger _logger;

    public ResultBuilderStep(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public ContainerResolutionResult BuildResult(
        IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
        IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage
    )
    {
        // Runs the build inside an APM span named after this step.
        return _logger.CaptureSpan(nameof(ResultBuilderStep),
            () => Build(resolvedDockerImages, layersPerStage, packagesPerLayer, distributionsPerStage),
            ApmSpanLabel.CustomSpan);
    }

    private ContainerResolutionResult Build(
        IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
        IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage)
    {
        var scanResult = new ContainerResolutionResult(null, null);

        // Stages are updated in place before the skip check below, so a stage with no layers still
        // gets empty strings for its distribution and layer id.
        foreach (var containerStage in resolvedDockerImages.SelectMany(image => image.Stages))
        {
            containerStage.Distribution = GetDistribution(containerStage, distributionsPerStage);
            containerStage.LayerId = GetLastLayerId(containerStage, layersPerStage);

            // A stage with no layer entry is skipped, and a layer with no package entry gets
            // no packages.
            if (!layersPerStage.TryGetValue(containerStage.GetKey(), out var stageLayers))
            {
                continue;
            }

            foreach (var layer in stageLayers)
            {
                // A layer shared by several stages is stored once, with the parent and packages
                // from the first stage that lists it.
                if (!scanResult.Layers.ContainsKey(layer.LayerId))
                {
                    var packages = packagesPerLayer.TryGetValue(layer.LayerId, out var layerPackages)
                        ? layerPackages
                        : Enumerable.Empty<SystemPackageDto>();
                    // Keeps the parent link so the stored layers can be chained from a stage's top
                    // layer back down.
                    var scanLayer = new ContainerLayer(layer.ParentLayerId, SystemPackageDto.ToPackage(packages));

                    scanResult.Layers.TryAdd(layer.LayerId, scanLayer);
                }
            }
        }

        // The images are added after the loop, so they carry the distributions and layer ids set
        // above.
        scanResult.ImagePaths.AddRange(resolvedDockerImages);

        return scanResult;
    }

    /// <summary>
    /// Looks up the distribution by stage key; a stage with no entry gets an empty string.
    /// </summary>
    private static string GetDistribution(ContainerStage containerStage,
        IDictionary<string, string> layersPerStage)
    {
        if (layersPerStage.TryGetValue(containerStage.GetKey(), out var distribution))
        {
            return distribution;
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes the last layer of the stage as its top layer: for layers [x, y, z] the result is z. A
    /// missing stage gives an empty string with no log, while a stage whose layer sequence yields
    /// no id logs a warning first.
    /// </summary>
    private string GetLastLayerId(ContainerStage containerStage,
        IDictionary<string, IEnumerable<LayerNode>> layersPerStage)
    {
        var stageKey = containerStage.GetKey();
        if (!layersPerStage.TryGetValue(stageKey, out var layers))
        {
            return string.Empty;
        }

        var layerId = layers.LastOrDefault()?.LayerId;
        if (layerId is not null)
        {
            return layerId;
        }

        _logger.Warning($"Could not find any layer for: {stageKey}");
        return string.Empty;
    }
}
