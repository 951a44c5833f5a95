/*
 * Holds the manifest model read from JSON and the LayerNode records built from it. LayerDto
 * compares by BlobSum so that Distinct can drop repeated layers. ManifestDto maps the fsLayers
 * array onto those DTOs.
 */
using Newtonsoft.Json;

namespace ImageResolver.BusinessLogic.LayerDownloader;

public sealed class LayerNode
{
    public string LayerPath { get; }
    public string LayerId { get; }
    /// <summary>
    /// An empty string for a manifest's first layer; otherwise the id of the layer listed before
    /// it.
    /// </summary>
    public string ParentLayerId { get; }

    public LayerNode(string layerPath, string layerId, string parentLayerId)
    {
        LayerPath = layerPath;
        LayerId = layerId;
        ParentLayerId = parentLayerId;
    }
}

internal sealed class LayerDto : IEquatable<LayerDto>
{
    [JsonProperty("blobSum")]
    public string BlobSum { get; }

    [JsonConstructor]
    public LayerDto(string blobSum) => BlobSum = blobSum;

    public bool Equals(LayerDto? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return BlobSum == other.BlobSum;
    }

    public override bool Equals(object? obj) => ReferenceEquals(this, obj) || (obj is LayerDto other && Equals(other));

    /// <summary>
    /// A null BlobSum hashes to 0, which matches Equals treating two null BlobSums as equal.
    /// </summary>
    public override int GetHashCode() => BlobSum?.GetHashCode() ?? 0;
}

internal sealed class ManifestDto
{
    [JsonProperty("fsLayers")]
    public IEnumerable<LayerDto>? Layers { get; set; }
}
