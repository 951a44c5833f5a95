/*
 * Works out distribution strings first for image layers and then for stages. ExtractDistributions
 * runs inside a tracing span and asks the extractor about every layer not already served from
 * cache, mapping layer ID to distribution. ExtractDistributionByImage then takes each stage's last
 * layer and looks its distribution up in a map from the caller. That map must therefore hold an
 * entry for every such last layer, including layers that came from the cache.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.LayerDownloader;

namespace Peldera.SourceResolver.Docker.DistributionExtractor;

public sealed class DistributionExtractorStep : IDistributionExtractorStep
{
    private readonly IDistributionExtractor _distributionExtractor;
    private readonly IExtendedLogger _logger;

    public DistributionExtractorStep(IDistributionExtractor distributionExtractor, IExtendedLogger logger)
    {
        _distributionExtractor = distributionExtractor;
        _logger = logger;
    }

    public IDictionary<string, string> ExtractDistributions(IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
        ICollection<string> layersFromCache) =>
        _logger.CaptureSpan(nameof(DistributionExtractorStep), () => Extract(layersPerStage, layersFromCache));

    private IDictionary<string, string> Extract(IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
        ICollection<string> layersFromCache)
    {
        var distributionsForAllLayers = new Dictionary<string, string>();
        foreach (var (stage, layers) in layersPerStage)
        {
            // A stage with a null or empty layer list is logged and skipped.
            if (layers.IsNullOrEmpty())
            {
                _logger.Warning("Could not find any layer for: " + stage);
                continue;
            }

            foreach (var layer in layers)
            {
                // Layers listed as cached are not parsed, so their distributions have to come from
                // elsewhere.
                if (layersFromCache.Contains(layer.LayerId))
                {
                    continue;
                }

                var distribution = _distributionExtractor.GetDistribution(layer.LayerPath);
                // A layer shared by several stages is parsed each time, but only the first result
                // is kept.
                distributionsForAllLayers.TryAdd(layer.LayerId, distribution);
                _logger.Debug($"Found {distribution} for layer {layer.LayerId}");
            }
        }

        return distributionsForAllLayers;
    }

    public IDictionary<string, string> ExtractDistributionByImage(IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
        IDictionary<string, string> distributionsForAllLayers)
    {
        var distributionPerStage = new Dictionary<string, string>();
        
        foreach (var (stage, layers) in layersPerStage)
        {
            var layersList = layers.ToList();
            // The stage's last listed layer alone decides its distribution; a stage with no layers
            // is skipped.
            var lastLayer = layersList.LastOrDefault();
            if (lastLayer is not null)
            {
                // The indexer throws KeyNotFoundException if that layer ID has no entry in the
                // supplied map.
                var distribution = distributionsForAllLayers[lastLayer.LayerId];
                distributionPerStage.TryAdd(stage, distributionsForAllLayers[lastLayer.LayerId]);
                _logger.Debug($"Found {distribution} for stage {stage}");
            }
        }

        return distributionPerStage;
    }
}
