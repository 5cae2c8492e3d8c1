using System;
using Avalonia.Headless;
using Avalonia.Threading;

namespace NortaRio.Tests;

internal static class UiWait
{
    // Runs the UI, ten milliseconds at a time, until the value shows up.
    public static T For<T>(Func<T?> find, int attempts) where T : class
    {
        for (int i = 0; i < attempts; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (find() is { } found)
                return found;
            System.Threading.Thread.Sleep(10);
        }
        throw new TimeoutException("What the test waited for didn't show up");
    }
}
