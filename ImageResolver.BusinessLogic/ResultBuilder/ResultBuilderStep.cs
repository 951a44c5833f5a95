/*
 * Builds the final resolution result from the resolved images and per-stage lookups, inside an APM
 * span named after the class. For every stage of every image, it writes the stage's distribution
 * and top layer id onto the stage itself. It then copies that stage's layers, with their packages,
 * into the result's layer map. Finally, all images are appended to the result's image paths. Stage
 * lookups use the stage's GetKey value, and package lookups use the layer id.
 */
using System.Collections.Generic;
using System.Linq;
using ImageResolver.BusinessLogic.LayerDownloader;
using ImageResolver.Domain;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Infra;

namespace ImageResolver.BusinessLogic.ResultBuilder
{
    /// <summary>
    /// This Step is responsible for the result of a containers dependencies and the containers structure.
    /// </summary>
    public sealed class ResultBuilderStep : IResultBuilderStep
    {
        private readonly IExtendedLogger _logger;

        public ResultBuilderStep(IExtendedLogger logger)
        {
            _logger = logger;
        }
        
        public ContainerResolutionResult BuildResult(IEnumerable<ResolvedDockerImage> resolvedDockerImages, IDictionary<string, ICollection<LayerNode>> layersPerStage, IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer, IDictionary<string, string> distributionsPerStage) =>
            _logger.CaptureSpan(nameof(ResultBuilderStep), () => Build(resolvedDockerImages, layersPerStage, packagesPerLayer, distributionsPerStage));

        private ContainerResolutionResult Build(IEnumerable<ResolvedDockerImage> resolvedDockerImages, IDictionary<string, ICollection<LayerNode>> layersPerStage, IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer, IDictionary<string, string> distributionsPerStage)
        {
            var containerResolutionResult = new ContainerResolutionResult();

            foreach (var containerStage in from image in resolvedDockerImages from containerStage in image.Stages select containerStage)
            {
                // Stages are changed in place, so the caller's image objects carry these values
                // afterwards.
                containerStage.Distribution = GetDistribution(containerStage, distributionsPerStage);
                containerStage.LayerId = GetLastLayerId(containerStage, layersPerStage);
                
                // A stage with no layer entry keeps its distribution and an empty LayerId but adds
                // no layers.
                if (!layersPerStage.TryGetValue(containerStage.GetKey(), out var stageLayers)) continue;

                foreach (var layerNode in stageLayers)
                {
                    // Layers are keyed by id across all stages, so a layer shared by several
                    // stages is stored once, with the parent id and packages from the first stage
                    // that lists it.
                    if (containerResolutionResult.Layers.ContainsKey(layerNode.LayerId)) continue;
                    // A layer without package data gets an empty package list rather than being
                    // skipped.
                    var packages = packagesPerLayer.TryGetValue(layerNode.LayerId, out var layerPackages) ? layerPackages : Enumerable.Empty<SystemPackageDto>();
                    var containerLayer = new ContainerLayer(layerNode.ParentLayerId, SystemPackageDto.ToPackage(packages));
                    containerResolutionResult.Layers.TryAdd(layerNode.LayerId, containerLayer);
                }
            }

            containerResolutionResult.ImagePaths.AddRange(resolvedDockerImages);

            return containerResolutionResult;
        }
        
        private static string GetDistribution(ContainerStage containerStage, IDictionary<string, string> layersPerStage)
        {
            // A stage missing from the dictionary maps to an empty string, not null.
            return layersPerStage.TryGetValue(containerStage.GetKey(), out string distroName) ? distroName : string.Empty;
        }

        /// <summary>
        /// Takes the last node in the collection's order as the stage's top layer, so layers [a, b,
        /// c] give c. An absent stage gives an empty string silently, while a present but empty
        /// collection logs a warning and also gives an empty string.
        /// </summary>
        private string GetLastLayerId(ContainerStage containerStage, IDictionary<string, ICollection<LayerNode>> layersPerStage)
        {
            var stageKey = containerStage.GetKey();

            if (!layersPerStage.TryGetValue(stageKey, out var layers))
            {
                return string.Empty;
            }

            var lastLayerNode = layers.LastOrDefault();

            if (lastLayerNode != null)
            {
                return lastLayerNode.LayerId;
            }
            
            _logger.Warning($"Could not find any layer for: {stageKey}");
            return string.Empty;
        }
    }
}
