/*
 * Immutable timing point stamped in UTC at construction. It holds the time since the previous
 * sample and the time since the given start.
 */
using System;

namespace Peldera.Infra
{
    public sealed class TrackingSample
    {
        public DateTime SampleTaken { get; }

        public string Name { get; }

        public TimeSpan SampleInterval { get; }

        /// <summary>
        /// The cast truncates, so 1.9 ms reads as 1.
        /// </summary>
        public int SampleIntervalMillisecond => (int)SampleInterval.TotalMilliseconds;

        public TimeSpan TimeFromStart { get; }

        public int TimeFromStartMillisecond => (int)TimeFromStart.TotalMilliseconds;

        public TrackingSample(string sampleName, TimeSpan sampleInterval, DateTime startTime)
        {
            SampleTaken = DateTime.UtcNow;
            Name = sampleName;
            SampleInterval = sampleInterval;
            // ActionPerformanceTracker passes its context's StartTime, which is set when the
            // tracker is constructed, not when tracking starts.
            TimeFromStart = SampleTaken - startTime;
        }
    }
}
