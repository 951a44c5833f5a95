/*
 * Wraps reading the current UTC time in an interface, letting a fixed clock replace the real one.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public interface ICurrentTimeProvider
    {
        DateTime GetCurrentUtc();
    }
}
