/*
 * Describes one image layer: where its .tar lives on disk, its digest hash, and the hash of the
 * layer below it, which is empty for the base layer.
 */
namespace Peldera.SourceResolver.Docker.LayerDownloader;

public sealed class LayerNode
{
    public string LayerPath { get; }
    public string LayerId { get; }
    public string ParentLayerId { get; }
        
    public LayerNode(string layerPath, string layerId, string parentLayerId)
    {
        LayerPath = layerPath;
        LayerId = layerId;
        ParentLayerId = parentLayerId;
    }
}
