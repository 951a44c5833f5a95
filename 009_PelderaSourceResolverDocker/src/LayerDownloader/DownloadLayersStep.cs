/*
 * Collects the layers of every stage of a set of resolved images, then downloads the layers that
 * are not already cached, using the injected downloader for the per-stage work.
 * GetLayersFromImages is meant to run first: it reads each stage's manifest into a map from blob
 * digest to LayerNode. DownloadLayers walks that map afterwards. Both public methods share one
 * working folder under the base directory, which is created on first use and kept in _imagesFolder
 * until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using System.IO;

namespace Peldera.SourceResolver.Docker.LayerDownloader;

public sealed class DownloadLayersStep : IDownloadLayersStep, IDisposable
{
    private readonly ILayerDownloader _layerDownloader;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    /// <summary>
    /// Created lazily by CreateLocalRepository and reused by every later call on this instance;
    /// Dispose disposes it.
    /// </summary>
    private DisposableFolder? _imagesFolder;
        
    public DownloadLayersStep(ILayerDownloader layerDownloader, IExtendedLogger logger, IOperatingSystemProvider operatingSystemProvider)
    {
        _layerDownloader = layerDownloader;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
    }
        
    public async Task<IDictionary<ContainerStage, IDictionary<string, LayerNode>>> GetLayersFromImages(IEnumerable<ResolvedDockerImage> resolvedDockerImages, string baseDirectory, ResolveOptions options)
    {
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers = new Dictionary<ContainerStage, IDictionary<string, LayerNode>>();
        foreach (var resolvedDockerImage in resolvedDockerImages)
        {
            // Only the first iteration creates a folder; later images get the same one back, so
            // all manifests land under a single folder.
            _imagesFolder = CreateLocalRepository(baseDirectory);
            await GetLayersPerStage(resolvedDockerImage, _imagesFolder, allLayers);
        }

        return allLayers;
    }

    private async Task GetLayersPerStage(ResolvedDockerImage resolvedDockerImage, DisposableFolder imagesPath, IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers)
    {
        foreach (var stage in resolvedDockerImage.Stages)
        {
            var layers = await _layerDownloader.GetAllLayersFromStage(stage, imagesPath.Path);
            var retrievedLayers = new Dictionary<string, LayerNode>();
                
            foreach(var (key, value) in layers)
                retrievedLayers.Add(key, value);
                    
            // TryAdd keeps the first entry when two images yield an equal stage, so a repeated
            // stage does not throw.
            allLayers.TryAdd(stage, retrievedLayers);
        }
    }

    public Task<IDictionary<string, IEnumerable<LayerNode>>> DownloadLayers(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers, ICollection<string> layersFromCache, string baseDirectory)
    {
        // Wraps the work in an APM span named after this step.
        return _logger.CaptureSpanAsync("DownloadLayersStep", () => DownloadLayersPerStage(allLayers, layersFromCache, baseDirectory));
    }

    private async Task<IDictionary<string, IEnumerable<LayerNode>>> DownloadLayersPerStage(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers, ICollection<string> layersFromCache, string baseDirectory)
    {
        IDictionary<string, IEnumerable<LayerNode>> downloadedLayers = new Dictionary<string, IEnumerable<LayerNode>>();
        _imagesFolder = CreateLocalRepository(baseDirectory);
        await DownloadLayer(allLayers, layersFromCache, downloadedLayers);
        return downloadedLayers;
    }

    private async Task DownloadLayer(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers, ICollection<string> layersFromCache, IDictionary<string, IEnumerable<LayerNode>> downloadedLayers)
    {
        foreach (var (containerStage, layersPerBlob) in allLayers)
        {
            // The result holds every layer of the stage, cached ones included; only the download
            // below is skipped for cached layers.
            downloadedLayers.TryAdd(containerStage.GetKey(), layersPerBlob.Values);
            foreach (var (blobSum, layerNode) in layersPerBlob)
            {
                // Cache entries are compared to LayerId, the digest without its algorithm prefix,
                // not to the blob key. Layers download one after another.
                if (!layersFromCache.Contains(layerNode.LayerId))
                    await _layerDownloader.DownloadLayer(containerStage, blobSum, layerNode);
            }
        }
    }
        
    /// <summary>
    /// Returns the existing folder if one is set; otherwise it makes a folder named by a new GUID
    /// under baseDirectory and calls Create on it.
    /// </summary>
    private DisposableFolder CreateLocalRepository(string baseDirectory)
    {
        if (_imagesFolder != null)
            return _imagesFolder;
            
        var guid = Guid.NewGuid();
        var localRepositoryPath = Path.Combine(baseDirectory, $"{guid}");
        var repository = new DisposableFolder(localRepositoryPath, _logger, _operatingSystemProvider);
        return repository.Create();
    }

    public void Dispose() => _imagesFolder?.Dispose();
}
