using Peldera.Distributed.Redis.Common;

namespace Peldera.Distributed.Cache.Redis;

/// <summary>
/// It represents an object to be stored in Redis, containing its payload and its size.
/// </summary>
internal record RedisCacheObject : IDeferredPayload
{
    /// <inheritdoc />
    public bool IsInStorage { get; init; }

    /// <inheritdoc />
    public string Payload { get; init; } = null!;

    /// <inheritdoc />
    public long PayloadSize { get; init; }
}
