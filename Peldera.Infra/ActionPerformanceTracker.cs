using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Peldera.Infra
{
    public sealed class ActionPerformanceTracker
    {
        private Stopwatch _stopwatch;
        private readonly PerformanceTrackingContext _trackingContext;

        public IPerformanceTrackingContext TrackingContext => _trackingContext;

        private readonly List<TrackingSample> _samples = new List<TrackingSample>();
        private readonly object _sampleLock = new object();

        public ActionPerformanceTracker(string actionId, object actionMetadata = null)
        {
            _trackingContext = new PerformanceTrackingContext
                               {
                                   Status = ActionStatus.Started,
                                   CorrelationId = Guid.NewGuid(),
                                   ActionId = actionId,
                                   Metadata = actionMetadata
                               };
        }

        /// <summary>
        /// Returns a new ActionPerformanceTracker that is already tracking
        /// </summary>
        public static ActionPerformanceTracker StartNewTracker(string actionId, object actionMetadata = null)
        {
            var tracker = new ActionPerformanceTracker(actionId, actionMetadata);
            tracker.StartTracking();
            return tracker;
        }

        /// <summary>
        /// Explicitly start the tracking, for trackers that were not immediately started at their construction time
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Will be thrown in case this tracker has already been started</exception>
        public void StartTracking()
        {
            if (IsRunning())
            {
                throw new InvalidOperationException("Tried to start an already running tracker");
            }

            _stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Takes a new sample from the tracker
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Will be thrown if not tracking yet</exception>
        /// <returns>An immutable copy of the created sample</returns>
        public TrackingSample TakeSample(string sampleName)
        {
            lock (_sampleLock)
            {
                if (!IsRunning())
                {
                    throw new InvalidOperationException("Tried to sample non-running tracker");
                }

                // Find the time from the last sample or from the start
                var sampleInterval = _samples.None() ? _stopwatch.Elapsed : DateTime.UtcNow - _samples.Last().SampleTaken;
                var result = new TrackingSample(sampleName, sampleInterval, TrackingContext.StartTime);
                _samples.Add(result);
                return result;
            }
        }

        /// <summary>
        /// Stops the tracker from tracking further and update the tracking context with the changes
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Will be thrown if not running</exception>
        public void StopTracking(ActionStatus status)
        {
            if (!IsRunning())
            {
                throw new InvalidOperationException("Tried to stop non-running tracker");
            }

            _stopwatch.Stop();
            _trackingContext.ElapsedMilliseconds = (int)_stopwatch.Elapsed.TotalMilliseconds;
            _trackingContext.Status = status;
        }

        public bool IsRunning() =>
            _stopwatch != null && _stopwatch.IsRunning;
    }
}
