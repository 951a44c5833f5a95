/*
 * Supplies the current UTC time to callers through ICurrentTimeProvider.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class CurrentTimeProvider : ICurrentTimeProvider
    {
        public DateTime GetCurrentUtc()
        {
            return DateTime.UtcNow;
        }
    }
}
