/*
 * Extracts installed packages for every layer across all build stages and returns them keyed by
 * layer id. Layers whose packages are already cached are skipped. The public entry point wraps the
 * work in a logger span, and each layer path is handed to the package extractor one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using ImageResolver.Domain;
using ImageResolver.BusinessLogic.LayerDownloader;

namespace ImageResolver.BusinessLogic.PackageExtractor;

public sealed class PackageExtractorStep : IPackageExtractorStep
{
    private readonly IPackageExtractor _packageExtractor;
    private readonly IExtendedLogger _logger;

    public PackageExtractorStep(IPackageExtractor packageExtractor, IExtendedLogger logger)
    {
        _packageExtractor = packageExtractor;
        _logger = logger;
    }

    public IDictionary<string, IEnumerable<SystemPackageDto>> ExtractPackages(IDictionary<string, ICollection<LayerNode>> layersPerStage, 
                                                                              ICollection<string> layersFromCache)
        => _logger.CaptureSpan("PackageExtractorStep", () => Extract(layersPerStage, layersFromCache));

    private IDictionary<string, IEnumerable<SystemPackageDto>> Extract(IDictionary<string, ICollection<LayerNode>> layersPerStage, ICollection<string> layersFromCache) 
    {
        var packagesPerLayer = new Dictionary<string, IEnumerable<SystemPackageDto>>();
        // Stage names are dropped here; only the layers matter, in stage order and then list
        // order.
        var layers = layersPerStage.Values.SelectMany(layers => layers);

        foreach (var layer in layers) 
        {
            var layerId = layer.LayerId;
            // Cached layers get no entry at all in the returned dictionary.
            if (layersFromCache.Contains(layerId))
                continue;
                
            var packages = _packageExtractor.GetPackages(layer.LayerPath);
            // When a layer id repeats across stages, the first result is kept and TryAdd drops the
            // later one without throwing.
            packagesPerLayer.TryAdd(layerId, packages);
            _logger.Debug($"Found {packages.Count()} for layer {layerId}");
        }

        return packagesPerLayer;
    }
}
