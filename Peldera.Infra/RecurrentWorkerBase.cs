/*
 * Keeps the interval given at construction and leaves the work itself to subclasses through
 * WorkAsync.
 */
using System;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public abstract class RecurrentWorkerBase : IRecurrentWorker
    {
        public TimeSpan WorkInterval { get; }

        protected RecurrentWorkerBase(TimeSpan workInterval)
        {
            WorkInterval = workInterval;
        }

        public abstract Task WorkAsync();
    }
}
