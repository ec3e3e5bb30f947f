namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        public const int DefaultTimeoutMilliseconds = 30000;

        /// <summary>
        /// A token source that cancels after the given time, or after DefaultTimeoutMilliseconds
        /// when none is given.
        /// </summary>
        public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
        {
            return new CancellationTokenSource(timeoutMilliseconds ?? DefaultTimeoutMilliseconds);
        }
    }
}
