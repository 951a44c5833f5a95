/*
 * Supplies StackExchange.Redis databases and the connection multiplexer they come from, and is
 * disposable.
 */
using StackExchange.Redis;

namespace Peldera.Distributed.Cache.Redis.Db
{
    public interface IRedisCacheDatabaseProvider : IDisposable
    {
        IDatabase GetDatabase(int db = -1, object? asyncState = null);

        IConnectionMultiplexer ConnectionMultiplexer { get; }
    }
}
