/*
 * Process-wide elapsed time, counted from the first read of ElapsedMilliseconds, so that first
 * read returns about zero.
 */
using System.Diagnostics;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public class SourceResolverWatch
    {
        private static readonly object Mutex = new object();
        private static Stopwatch _watch;

        private SourceResolverWatch() {}

        public static long ElapsedMilliseconds
        {
            get
            {
                // The fast path skips the lock once the watch exists. The second null check inside
                // the lock stops two threads from both creating it.
                if (_watch != null) { return _watch.ElapsedMilliseconds; }

                lock (Mutex)
                {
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
}
