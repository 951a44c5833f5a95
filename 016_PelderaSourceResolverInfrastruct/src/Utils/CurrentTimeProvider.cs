/*
 * Returns the current UTC time from DateTime.UtcNow through the ICurrentTimeProvider interface.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class CurrentTimeProvider : ICurrentTimeProvider
{
    public DateTime GetCurrentUtc()
    {
        return DateTime.UtcNow;
    }
}
