/*
 * A duration in seconds, stored as a double, that pairs with Time. Doubles convert to it
 * implicitly, and every operator returns a double that is converted back through that implicit
 * operator. It supports addition, subtraction and ordering comparisons between durations, and
 * shifting a Time forward by a duration.
 */
using Shared.Debug;

namespace Shared.Base.Types
{
    public struct TimePassed
    {
        private readonly double _seconds;

        private TimePassed(double seconds)
        {
            _seconds = seconds;
        }

        public override string ToString()
        {
            return $"delta:{_seconds}";
        }

        /// <summary>
        /// Returns the shorter duration; on a tie it returns other, which holds the same value.
        /// </summary>
        public TimePassed Min(TimePassed other)
        {
            if (this < other) return this;
            return other;
        }
        
        public static TimePassed operator +(TimePassed start, TimePassed passed)
        {
            return start._seconds + passed._seconds;
        }
        
        public static TimePassed operator -(TimePassed start, TimePassed passed)
        {
            // Can yield a negative duration when passed is longer than start.
            return start._seconds - passed._seconds;
        }
        
        /// <summary>
        /// Moves a point in time forward by a duration.
        /// </summary>
        public static Time operator +(Time start, TimePassed passed)
        {
            // Declared here because it reads the private _seconds. The double result becomes a
            // Time through Time's implicit conversion, e.g. time 10 plus duration 2.5 gives time
            // 12.5.
            return start.SecondsSinceStart + passed._seconds;
        }

        /// <summary>
        /// Lets plain numbers such as 0 or 5 be used wherever a TimePassed is expected, as
        /// RetryTimer does with its buffer.
        /// </summary>
        public static implicit operator TimePassed(double seconds)
        {
            return new TimePassed(seconds);
        }

        public static bool operator >= (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds >= rhs._seconds;
        }

        public static bool operator <= (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds <= rhs._seconds;
        }
        
        public static bool operator > (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds > rhs._seconds;
        }

        public static bool operator < (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds < rhs._seconds;
        }
    }
}
