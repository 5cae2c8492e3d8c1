/*
 * Delays an action until calls stop arriving for the given interval, restarting the wait on each
 * call, but runs it at once after too many calls so a steady stream still gets through.
 */
using System;
using Avalonia.Threading;

namespace NortaRio.Utils;

public class DebounceTimer
{
    private int _callbackCount;
    private int _breakthroughCount;
    private DispatcherTimer? _timer;
    private TimeSpan _interval;

    public DebounceTimer(TimeSpan interval, int breakthroughCount = 10)
    {
        _interval = interval;
        _breakthroughCount = breakthroughCount;
    }

    public void Debounce(Action action)
    {
        _timer?.Stop();
        _timer = null;

        _callbackCount++;
        // With the default of 10, the eleventh call since the action last ran fires it immediately
        // and resets the count.
        if (_callbackCount > _breakthroughCount)
        {
            action();
            _callbackCount = 0;
            return;
        }

        _timer = new DispatcherTimer
        {
            Interval = _interval
        };

        _timer.Tick += (s, args) =>
        {
            _timer.Stop();
            action();
            _callbackCount = 0;
        };

        _timer.Start();
    }
}
