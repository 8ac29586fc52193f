using System.Diagnostics;

namespace Processing;

/// <summary>
/// Data of one tick of a HighResolutionTimer.
/// </summary>
public class HighResolutionTimerElapsedEventArgs : EventArgs
{
}

/// <summary>
/// A timer that ticks on its own thread, timed by a Stopwatch instead of the coarse system
/// timers. Ticks that fall behind are skipped, not queued.
/// </summary>
public class HighResolutionTimer
{
    Thread _thread;
    volatile bool _running;
    volatile float _interval;

    /// <summary>
    /// Creates a stopped timer with the interval in milliseconds.
    /// </summary>
    public HighResolutionTimer(float interval) => _interval = interval;

    /// <summary>
    /// Milliseconds between ticks; 0 or less pauses the ticks until it is set again.
    /// </summary>
    public float Interval
    {
        get => _interval;
        set => _interval = value;
    }

    /// <summary>
    /// Raised on the timer's thread at each tick.
    /// </summary>
    public event EventHandler<HighResolutionTimerElapsedEventArgs> Elapsed;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = nameof(HighResolutionTimer) };
        _thread.Start();
    }

    /// <summary>
    /// Ends the ticks. With joinThread it waits for the current tick to finish, unless it is
    /// called from that tick itself.
    /// </summary>
    public void Stop(bool joinThread)
    {
        _running = false;
        var thread = _thread;
        if (joinThread && thread != null && thread != Thread.CurrentThread) thread.Join();
    }

    void Run()
    {
        var clock = Stopwatch.StartNew();
        double next = _interval;

        while (_running)
        {
            double interval = _interval, now = clock.Elapsed.TotalMilliseconds;
            if (interval <= 0)
            {
                Thread.Sleep(1);
                next = clock.Elapsed.TotalMilliseconds;
                continue;
            }

            // An interval changed to a shorter one takes effect at once.
            if (next - now > interval) next = now + interval;
            double wait = next - now;
            if (wait > 2) { Thread.Sleep(1); continue; }
            if (wait > 0) { Thread.Yield(); continue; }

            Elapsed?.Invoke(this, new HighResolutionTimerElapsedEventArgs());
            next += interval;
            // A late tick does not cause a burst of catch-up ticks.
            if (next < clock.Elapsed.TotalMilliseconds) next = clock.Elapsed.TotalMilliseconds + interval;
        }
    }
}
