/*
 * Assembles the final container result from the resolved images, the per-stage layers, the
 * per-layer packages and the per-stage distributions. BuildResult runs Build inside a tracing
 * span. Build sets each stage's distribution and top layer id, then adds one ContainerLayer per
 * distinct layer id with its parent id and packages. Finally it appends all the images to
 * ImagePaths.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.Docker.LayerDownloader;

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
        IDictionary<string,IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage)
    {
        return _logger.CaptureSpan(nameof(ResultBuilderStep),() =>
            Build(resolvedDockerImages, layersPerStage, packagesPerLayer, distributionsPerStage)); }
    
    private ContainerResolutionResult Build(
        IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        IDictionary<string, IEnumerable<LayerNode>> layersPerStage, 
        IDictionary<string,IEnumerable<SystemPackageDto>> packagesPerLayer,
        IDictionary<string, string> distributionsPerStage)
    {
        var containerResolutionResult = new ContainerResolutionResult(null, null);

        foreach (var containerStage in resolvedDockerImages.SelectMany(image => image.Stages))
        {
            // Both values are set even for stages absent from layersPerStage, falling back to an
            // empty string.
            containerStage.Distribution = GetDistribution(containerStage, distributionsPerStage);
            containerStage.LayerId = GetLastLayerId(containerStage, layersPerStage);
            if (!layersPerStage.TryGetValue(containerStage.GetKey(), out var stageLayers))
            {
                continue;
            }

            foreach (var layerNode in stageLayers)
            {
                // A layer shared by several stages is added only once; its packages depend only on
                // the layer id, so the first occurrence is enough.
                if (containerResolutionResult.Layers.ContainsKey(layerNode.LayerId))
                {
                    continue;
                }
                    
                // A layer with no package entry still gets a ContainerLayer, with an empty package
                // list.
                var systemPackageDtos = packagesPerLayer.TryGetValue(layerNode.LayerId, out var layerPackages)
                    ? layerPackages
                    : Enumerable.Empty<SystemPackageDto>();
                
                var containerLayer = new ContainerLayer(layerNode.ParentLayerId, SystemPackageDto.ToPackage(systemPackageDtos));
                
                containerResolutionResult.Layers.TryAdd(layerNode.LayerId, containerLayer);
            }
        }
        
        containerResolutionResult.ImagePaths.AddRange(resolvedDockerImages);

        return containerResolutionResult;
    }

    private static string GetDistribution(
        ContainerStage containerStage,
        IDictionary<string, string> layersPerStage)
    {   
        // Here layersPerStage holds distributions keyed by stage key; a stage without one gets an
        // empty string.
        if (layersPerStage.TryGetValue(containerStage.GetKey(), out var val))
        {
            return val;
        }

        return string.Empty;
    }

    private string GetLastLayerId(ContainerStage containerStage, IDictionary<string, IEnumerable<LayerNode>> layersPerStage)
    {
        var containerStageKey = containerStage.GetKey();
      
        if (!layersPerStage.TryGetValue(containerStageKey, out var nodesPerStage))
            return string.Empty;

        // The last node in the stage's sequence is taken as its top layer. A missing stage key
        // returns an empty string silently, while a present key with no nodes logs a warning
        // first.
        var nodeLast = nodesPerStage.LastOrDefault();
        
        if (nodeLast is not null)
            return nodeLast.LayerId;
            
        _logger.Warning("Could not find any layer for: " + containerStageKey);
        return string.Empty;
    }
}
