/*
 * Holds one manifest layer entry, read from its blobSum JSON property. Equality is by value on
 * that digest, so duplicates collapse under Distinct and in hash sets.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader;

internal sealed class LayerDto : IEquatable<LayerDto>
{
    [JsonProperty("blobSum")]
    public string BlobSum { get; }

    [JsonConstructor]
    public LayerDto(string blobSum)
    {
        BlobSum = blobSum;
    }

    public bool Equals(LayerDto? other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return BlobSum == other.BlobSum;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj))
            return true;

        return obj is LayerDto model && Equals(model);
    }

    public override int GetHashCode()
    {
        // A null digest hashes to 0, which matches Equals treating two null digests as equal.
        return BlobSum == null ? 0 : BlobSum.GetHashCode();
    }
}
