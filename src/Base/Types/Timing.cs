/*
 * Measures elapsed wall-clock UTC time from construction to Stop. DiffString formats it as seconds
 * with two decimals, e.g. 1.236 s becomes "1.24". Call Stop before DiffString.
 */
using System;

namespace Shared.Base.Types
{
    public class Timing
    {
        private DateTime _end;
        private readonly DateTime _start;

        public Timing()
        {
            _start = DateTime.UtcNow;
        }

        public void Stop() => _end = DateTime.UtcNow;

        public string DiffString() => TimeDiffString(_start, _end);

        private static double TimeDiff(DateTime start, DateTime now) => Math.Round((now - start).TotalSeconds, 2);
        private static string TimeDiffString(DateTime start, DateTime now) => $"{TimeDiff(start, now):0.00}";
    }
}
