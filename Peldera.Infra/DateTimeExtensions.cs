/*
 * Converts between DateTime and Unix time in seconds or milliseconds; the From methods always
 * return UTC, and ToUnixTime truncates fractional seconds toward zero, e.g. 1.9 becomes 1.
 */
using System;

namespace Peldera.Infra
{
    public static class DateTimeExtensions
    {
        public static readonly DateTime UnixMinTime = new(1970, 1, 1);

        public static long ToUnixTime(this DateTime value) => (long)((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - UnixMinTime).TotalSeconds;
        public static DateTime FromUnixTimeSeconds(this long unixTime) => DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;
        public static DateTime FromUnixTimeMilliseconds(this long unixTime) => DateTimeOffset.FromUnixTimeMilliseconds(unixTime).UtcDateTime;
    }
}
