using System;

namespace Shared.Base.Types
{
 /// <summary>
 /// Seconds since this type was first used, held as a double; ToDateTimeOffset maps it back to UTC.
 /// </summary>
 public struct Time
    {
        /// <summary>
        /// Set once per process, so values taken in different runs cannot be compared.
        /// </summary>
        private static readonly DateTime StartTime = DateTime.UtcNow;
        internal readonly double SecondsSinceStart;
        
        private Time(double secondsSinceStart = 1)
        {
            SecondsSinceStart = secondsSinceStart;
        }
        
        public DateTimeOffset ToDateTimeOffset()
        {
            return new DateTimeOffset(StartTime.AddSeconds(SecondsSinceStart), TimeSpan.Zero);
        }

        public override string ToString()
        {
            return $"[time:{SecondsSinceStart}]";
        }

        /// <summary>
        /// Gets the current time in seconds since the start of the program
        /// </summary>
        /// <returns>The current time in seconds</returns>
        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time((DateTime.UtcNow - StartTime).TotalSeconds);
        }

        /// <summary>
        /// Advances by exactly one second.
        /// </summary>
        public static Time operator ++(Time currentTime)
        {
            return new Time(currentTime.SecondsSinceStart + 1);
        }

        public static implicit operator Time(double seconds)
        {
            return new Time(seconds);
        }

        /// <summary>
        /// Adding two points gives their sum of offsets as a duration.
        /// </summary>
        public static TimePassed operator +(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart + rhs.SecondsSinceStart;
        }

        public static TimePassed operator -(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart - rhs.SecondsSinceStart;
        }

        public static bool operator >= (Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
        }

        public static bool operator <= (Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
        }

        // Jitter serves to prevent retry storms from having a deterministic backoff schedule, that would for 
        // sure result in subsequent thundering herd attacks. Retries are based on sleeps, and now we randomly
        // decide the sleep length, so the next retry moments will get spread out.  
        public static TimeSpan ComputeBackoff(int attempt)
        {
            // Base delay 5, 10, 20, 40, 80 seconds for attempts 1 to 5, capped at 120 from attempt
            // 6.
            var exponential = Math.Min(5 * Math.Pow(2, attempt - 1), 120);
            // The delay lies between half the base and the full base; for example, attempt 3 gives
            // 10 to 20 seconds.
            return TimeSpan.FromSeconds(exponential / 2 + Random.Shared.NextDouble() * exponential / 2);
        }
    }
}
