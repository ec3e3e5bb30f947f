/*
 * A RetryTimer whose limit grows after each timeout, roughly doubling, until it reaches the
 * threshold. The constructor throws InvalidOperationException when the threshold is below the
 * timeout.
 */
using System;

namespace Shared.Base.Types
{
    public class RetryTimerIncreasing : RetryTimer
    {
        private readonly TimePassed _threshold;

        public RetryTimerIncreasing(TimePassed timeout, TimePassed threshold, RetryTimer.Behavior behavior = Behavior.Normal) : base(timeout, behavior)
        {
            _threshold = threshold;
            if (threshold < timeout) throw new InvalidOperationException("Threshold can't be lower than timeout");
        }

        public override bool HasTimedOut(Time newTime)
        {
            var hasTimedOut = base.HasTimedOut(newTime);
            if (hasTimedOut && CurrentTimeLimit <= _threshold)
            {
                // The step is the smaller of the current limit and the gap to the threshold.
                // Example: with timeout 2 and threshold 10, the limits run 2, 4, 8, 10, then stay
                // at 10 because the gap is 0.
                var addition = CurrentTimeLimit.Min(_threshold - CurrentTimeLimit);
                AddTimeoutBuffer(addition);
            }
            
            return hasTimedOut;
        }
    }
}
