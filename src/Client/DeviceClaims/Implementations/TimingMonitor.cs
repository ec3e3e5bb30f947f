/*
 * Watches from a background thread for a sleep interval that takes much longer than requested. The
 * thread sleeps _sleepTimeMillis at a time and reads the ITimeProvider clock. If more than sleep
 * plus buffer has passed since the last check, it sets the detected flag and ends. Start launches
 * the thread and SleepDetected reads the flag. Stop ends the thread and clears it so Start can run
 * again. Dispose calls Stop once.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class TimingMonitor : IDisposable
{
    private Thread _monitoringThread;
    /// <summary>
    /// volatile so writes from Stop reach the monitoring thread, and writes from that thread reach
    /// callers, without locks.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile bool _sleepDetected;
    private bool _disposed;
    private readonly int _sleepTimeMillis;
    private readonly int _maxRunTime;
    private readonly ITimeProvider _timeProvider;

    public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
    {
        _sleepTimeMillis = sleepTimeMillis;
        // Example: the defaults give 1000 + 500 = 1500 ms, so a check 1600 ms after the previous
        // one counts as detected.
        _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    /// <summary>
    /// Throws before Start and after Stop, since both leave no thread; after detection the flag
    /// stays true until the next Start.
    /// </summary>
    public bool SleepDetected()
    {
        if (_monitoringThread == null)
        {
            throw new ThreadStateException("Monitoring thread not started.");
        }

        return _sleepDetected;
    }

    public void Start()
    {
        if (_monitoringThread != null)
        {
            throw new InvalidOperationException("Monitor is already started.");
        }

        // Reset before the thread starts so a monitor started again after Stop begins with cleared
        // flags.
        _stopRequested = false;
        _sleepDetected = false;

        _monitoringThread = new Thread(() =>
                                           {
                                               try
                                               {
                                                   DateTime lastCheck = _timeProvider.UtcNow;
                                                   while (!_stopRequested)
                                                   {
                                                       Thread.Sleep(_sleepTimeMillis);

                                                       // Checked again after sleeping so a Stop during the
                                                       // sleep ends the loop without another time check.
                                                       if (_stopRequested)
                                                       {
                                                           break;
                                                       }

                                                       var now = _timeProvider.UtcNow;
                                                       double elapsed = (now - lastCheck).TotalMilliseconds;

                                                       if (elapsed > _maxRunTime)
                                                       {
                                                           _sleepDetected = true;
                                                           break;
                                                       }

                                                       // lastCheck moves forward every round, so each gap
                                                       // covers a single sleep.
                                                       lastCheck = now;
                                                   }
                                               }
                                               catch (ThreadInterruptedException)
                                               {
                                                   Log.Debug("Monitoring thread interrupted.");
                                               }
                                               catch (Exception ex)
                                               {
                                                   Log.Error("Unexpected error while monitoring: " + ex.Message);
                                               }
                                           })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "TimingMonitorThread"
        };

        _monitoringThread.Start();
    }

    public void Stop()
    {
        // A thread that already ended after detecting sleep is cleared too, so Start can run again.
        if (_monitoringThread is not { IsAlive: true })
        {
            _monitoringThread = null;
            return;
        }

        _stopRequested = true;

        // Waits up to two sleep intervals, more than one loop round. If the thread is still
        // running, Interrupt wakes it from Thread.Sleep with ThreadInterruptedException, and the
        // second Join waits without limit.
        if (!_monitoringThread.Join(_sleepTimeMillis * 2))
        {
            Log.Warn("Thread join timeout reached. Interrupting thread...");
            _monitoringThread.Interrupt();
        }

        _monitoringThread.Join();
        _monitoringThread = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // _disposed is set only after Stop returns, so a second Dispose does nothing.
        Stop();
        _disposed = true;
    }
}
