using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using DialogHostAvalonia;
using NortaRio.Tools.SoundEditor;
using NortaRio.Utils;

namespace NortaRio.Tests;

internal static class UiWait
{
    // Far beyond what a busy machine takes; a wait that reaches it has failed.
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    // An async test still running after this waits on something that never ends (a dialog nobody
    // answers, say); xunit fails it then, and the run goes on.
    public const int Hung = 300_000;

    // Runs the UI, ten milliseconds at a time, until the value shows up.
    public static T WaitFor<T>(Func<T?> find, [CallerArgumentExpression(nameof(find))] string what = "") where T : class
    {
        for (var end = DateTime.UtcNow + Bound; ; System.Threading.Thread.Sleep(10))
        {
            if (Found(find, what, end) is { } found)
                return found;
        }
    }

    public static void Until(Func<bool> done, [CallerArgumentExpression(nameof(done))] string what = "") =>
        WaitFor(() => done() ? "" : null, what);

    // The same, awaiting in between, so the dispatcher's timers run too.
    public static async Task<T> WaitForAsync<T>(Func<T?> find, [CallerArgumentExpression(nameof(find))] string what = "") where T : class
    {
        for (var end = DateTime.UtcNow + Bound; ; await Task.Delay(10))
        {
            if (Found(find, what, end) is { } found)
                return found;
        }
    }

    public static Task UntilAsync(Func<bool> done, [CallerArgumentExpression(nameof(done))] string what = "") =>
        WaitForAsync(() => done() ? "" : null, what);

    private static T? Found<T>(Func<T?> find, string what, DateTime end) where T : class
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        if (find() is { } found)
            return found;
        if (DateTime.UtcNow > end)
            throw new TimeoutException($"Waited {Bound.TotalSeconds} s in vain for: {what}");
        return null;
    }

    /// <summary>
    /// The program's desktop lifetime. The headless session has none and Avalonia won't take one once
    /// set up, hence the reflection; it is set once, before the first window opens, so it knows them all.
    /// </summary>
    public static ClassicDesktopStyleApplicationLifetime Desktop
    {
        get
        {
            if (Application.Current!.ApplicationLifetime is null)
                typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
            return (ClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime!;
        }
    }

    /// <summary>
    /// Starts a test as the program starts: what an earlier test left open is closed the program's
    /// way (its dialogs dismissed, its windows closed with nothing unsaved or unsent, so nobody is
    /// asked), and nothing is loading.
    /// </summary>
    public static void FreshStart()
    {
        WindowUtils.UnsavedChanges = false;
        foreach (var window in Desktop.Windows.Reverse().ToList())
        {
            if (window is SoundEditorWindow editor)
                foreach (var track in editor.Editor.Project.Tracks) track.Clips.Clear();
            window.Close();
        }
        Until(() =>
        {
            // A dialog still awaited by an earlier test's work would stay up, and keep later
            // dialogs and undo from the windows of this one.
            while (DialogHost.IsDialogOpen(null)) DialogHost.Close(null);
            return Desktop.Windows.Count == 0;
        }, "the windows and dialogs of earlier tests to close");
        Desktop.MainWindow = null;
        WindowUtils.IsLoading = false;
    }
}
