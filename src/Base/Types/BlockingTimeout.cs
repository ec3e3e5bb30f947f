using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types
{
    // This is a helper class which is meant to be re-used within a blocking thread.
    // Typical use:
    //    var to = new BlockingTimeout();
    //    while(true)
    //        to.Timeout();
    // If this method is called from a thread (blocking callback or blocking loop within a thread), it
    // will timeout in increasing intervals, starting with 1 sec. It will also throw an exception
    // if it is cancelled. 
    // When the caller detects that something has changed for example, it should call to.Reset()
    // Note! This class blocks which is OK since it should be executing in its own thread. 
    internal class BlockingTimeout
    {
        /// <summary>
        /// Upper bound on the wait; doubling stops here.
        /// </summary>
        private readonly int _maxTimeoutMilliseconds;
        private const int DefaultTimeoutMilliseconds = 1000;
        private CancellationTokenSource _timeoutCancellationTokenSource;
        private int _currentTimeout;

        /// <summary>
        /// With the defaults the waits are 1, 2, 4, 8, 16, 32 seconds, then 60 seconds for every
        /// later call.
        /// </summary>
        public BlockingTimeout(int maxTimeoutMilliseconds = 60000 /* 1 minute */)
        {
            _maxTimeoutMilliseconds = maxTimeoutMilliseconds;
            _timeoutCancellationTokenSource = new CancellationTokenSource();
            _currentTimeout = DefaultTimeoutMilliseconds;
        }

        /// <summary>
        /// Wakes a thread blocked in Timeout, which then throws OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            _timeoutCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// After Dispose the source is null, so a later Timeout call fails; Cancel and Dispose
        /// themselves tolerate the null.
        /// </summary>
        public void Dispose()
        {
            _timeoutCancellationTokenSource?.Dispose();
            _timeoutCancellationTokenSource = null;
        }

        public void Timeout()
        {
            Log.Debug("Starting timeout");
            // WaitOne returns true only when the token was cancelled, and false when the full
            // interval passed.
            if (_timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout)))
            {
                Log.Debug("Timeout was cancelled!");

                // Dispose and recreate CancellationTokenSource. A cancelled CancellationTokenSource never recovers and will cause
                // the loop to spin forever.
                _timeoutCancellationTokenSource.Dispose();
                _timeoutCancellationTokenSource = new CancellationTokenSource();
                throw new OperationCanceledException();
            }

            // The interval doubles only after a wait that ran to the end; a cancelled wait leaves
            // it unchanged.
            _currentTimeout *= 2;
            if (_currentTimeout > _maxTimeoutMilliseconds)
            {
                _currentTimeout = _maxTimeoutMilliseconds;
            }

            Log.Debug($"Timeout increased to '{_currentTimeout}'");
        }

        /// <summary>
        /// Call after progress so the next wait starts again at one second.
        /// </summary>
        public void Reset()
        {
            // The logged value is the interval before the reset, not the default it is being reset
            // to.
            Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
            _currentTimeout = DefaultTimeoutMilliseconds;
        }

    }
}
