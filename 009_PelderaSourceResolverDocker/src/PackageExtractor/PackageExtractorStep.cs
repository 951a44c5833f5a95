/*
 * Extracts system packages from every downloaded layer of every stage inside an APM span, skipping
 * layers already cached. Stages are flattened, so the result is keyed by layer id alone and no
 * longer says which stage a layer came from.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.LayerDownloader;

namespace Peldera.SourceResolver.Docker.PackageExtractor;

public sealed class PackageExtractorStep : IPackageExtractorStep
{
    private readonly IPackageExtractor _packageExtractor;
    private readonly IExtendedLogger _logger;

    public PackageExtractorStep(IPackageExtractor packageExtractor, IExtendedLogger logger)
    {
        _packageExtractor = packageExtractor;
        _logger = logger;
    }

    public IDictionary<string, IEnumerable<SystemPackageDto>> ExtractPackages(IDictionary<string, IEnumerable<LayerNode>> layersPerStage, ICollection<string> layersFromCache)
    {
        return _logger.CaptureSpan("PackageExtractorStep", () => Extract(layersPerStage, layersFromCache));
    }
        
    private IDictionary<string, IEnumerable<SystemPackageDto>> Extract(IDictionary<string, IEnumerable<LayerNode>> layersPerStage, ICollection<string> layersFromCache)
    {
        var packagesPerLayer = new Dictionary<string, IEnumerable<SystemPackageDto>>();
        // A layer shared by several stages is extracted once per stage, and TryAdd keeps the first
        // result.
        foreach (var layer in layersPerStage.Values.SelectMany(layers => layers))
        {
            var layerId = layer.LayerId;
            // Ids here are the digest hashes that LayerNode carries, the same form the download
            // step checks against the cache.
            if (layersFromCache.Contains(layerId))
                continue;

            var packages = _packageExtractor.GetPackages(layer.LayerPath);
            packagesPerLayer.TryAdd(layerId, packages);
            _logger.Debug($"Found {packages.Count()} for layer {layerId}");
        }

        return packagesPerLayer;
    }
}
