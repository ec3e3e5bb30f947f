/*
 * Tells a polling caller whether a retry interval has elapsed since its last reset point.
 * HasTimedOut is called repeatedly with the current time: the first normal call starts the
 * interval, and each timeout moves the start to that call's time. The limit is the base timeout
 * plus a buffer that AddTimeoutBuffer grows. The Behavior mode can force the answer to always
 * timed-out or never timed-out.
 */
namespace Shared.Base.Types
{
    public class RetryTimer
    {
        private TimePassed _timeout;
        /// <summary>
        /// Effective limit used by InternalHasTimedOut: the constructor timeout plus any buffer
        /// added since the last Reset.
        /// </summary>
        protected TimePassed CurrentTimeLimit => _timeout + _timeLimitAddition;
        private TimePassed _timeLimitAddition;
        private readonly Behavior _defaultBehavior;
        private Time? _resetTime = null;

        public RetryTimer(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
        {
            _timeout = timeout;
            _timeLimitAddition = 0;
            _defaultBehavior = timeoutBehavior;
            TimeoutBehavior = timeoutBehavior;
        }
        
        public Behavior TimeoutBehavior { get; set; }

        public void RestartTimer(Time newTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            // Sets the start of the next interval explicitly, so it is measured from newTime
            // instead of from the next poll.
            _resetTime = newTime;
        }

        public enum Behavior
        {
            Inactive,
            Normal,
            ForceNeverTimeout
        }

        public virtual bool HasTimedOut(Time newTime)
        {
            return TimeoutBehavior switch
            {
                Behavior.Inactive => true,
                Behavior.ForceNeverTimeout => false,
                _ => InternalHasTimedOut(newTime)
            };
        }

        private bool InternalHasTimedOut(Time newTime)
        {
            // A null reset point, as after construction or Reset, starts the interval at this
            // call, so the first normal call never times out with a positive limit.
            _resetTime ??= newTime;
            var timeDiff = newTime - _resetTime;
            // Example: with timeout 5 and reset point 10, a call at 14 returns false, and a call
            // at 15 returns true and moves the reset point to 15.
            if (timeDiff >= CurrentTimeLimit)
            {
                _resetTime = newTime;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Restores the constructor behavior, drops every added buffer, and clears the reset point
        /// so the next poll starts a fresh interval.
        /// </summary>
        public void Reset()
        {
            TimeoutBehavior = _defaultBehavior;
            _timeLimitAddition = 0;
            _resetTime = null;
        }

        public void AddTimeoutBuffer(TimePassed addedTime)
        {
            _timeLimitAddition += addedTime;
        }
        
    }
}
