/*
 * Converts Unix seconds to a UTC DateTime, and checks whether a time lies strictly more than N
 * seconds in the past.
 */
namespace Shared.Extensions;

public static class TimeExtensions
{
    public static DateTime UnixToUtc(this long seconds)
    {
        return DateTime.UnixEpoch.ToUniversalTime().AddSeconds(seconds);
    }

    public static bool IsEarlierThanSecondsAgo(this DateTime utcDateTime, int seconds)
    {
        return (DateTime.UtcNow - utcDateTime.ToUniversalTime()).TotalSeconds > seconds;
    }
}
