/*
 * Holds a byte limit, an entry limit and a ratio limit, and tracks the bytes still allowed. Each
 * Consume call deducts from that running total and throws once a request would exceed it.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure
{
    public sealed class ExtractionBudget
    {
        public const long DefaultMaxAllowedSize = 10_737_418_240; // 10 GB
        public const int DefaultMaxEntries = 10_000;
        public const float DefaultMaxRatio = 100.0f;

        public long MaxAllowedSize { get; }
        public int MaxEntries { get; }
        public float MaxRatio { get; }
        public long Remaining { get; private set; }

        public ExtractionBudget(
            long maxAllowedSize = DefaultMaxAllowedSize,
            int maxEntries = DefaultMaxEntries,
            float maxRatio = DefaultMaxRatio)
        {
            MaxAllowedSize = maxAllowedSize;
            MaxEntries = maxEntries;
            MaxRatio = maxRatio;
            Remaining = maxAllowedSize;
        }

        public void Consume(long bytes)
        {
            // A request equal to Remaining still succeeds and leaves zero. On failure, Remaining
            // is left unchanged.
            if (bytes > Remaining)
            {
                throw new InvalidOperationException("Cumulative extraction size exceeded the maximum allowed size.");
            }

            Remaining -= bytes;
        }
    }
}
