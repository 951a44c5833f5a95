/*
 * Mutable record of one tracked action. StartTime is taken in UTC when the context is constructed,
 * and ActionPerformanceTracker later writes the elapsed milliseconds and final status.
 */
using System;

namespace Peldera.Infra
{
    public sealed class PerformanceTrackingContext : IPerformanceTrackingContext
    {
        public PerformanceTrackingContext()
        {
            StartTime = DateTime.UtcNow;
        }

        public DateTime StartTime { get; set; }

        public Guid CorrelationId { get; set; }

        public string ActionId { get; set; }

        public ActionStatus Status { get; set; }

        public int ElapsedMilliseconds { get; set; }

        public object Metadata { get; set; }
    }
}
