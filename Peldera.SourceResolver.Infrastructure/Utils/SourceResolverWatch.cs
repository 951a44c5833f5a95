/*
 * Process-wide stopwatch started lazily by the first read of ElapsedMilliseconds; each later read
 * reports milliseconds since that first read. The private constructor means the static property is
 * the only way to use it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public class SourceResolverWatch
{
    private static readonly object Mutex = new();
    private static Stopwatch? _watch;

    [ExcludeFromCodeCoverage]
    private SourceResolverWatch()
    {
    }

    public static long ElapsedMilliseconds
    {
        get
        {
            // Once started, reads skip the lock entirely.
            if (_watch != null)
            {
                return _watch.ElapsedMilliseconds;
            }

            lock (Mutex)
            {
                // Second null test under the lock, so only one stopwatch is created when several
                // threads make the first read together; that first read returns about 0.
                if (_watch == null)
                {
                    _watch = new Stopwatch();
                    _watch.Start();
                }
            }

            return _watch.ElapsedMilliseconds;
        }
    }
}
