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
            {
                var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                typeof(Application).GetField("_applicationLifetime", hidden)!.SetValue(Application.Current, desktop);
                // What a start with this lifetime does first: from then on it keeps the list of open windows.
                typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("BeforeInit", hidden)!.Invoke(desktop, null);
            }
            return (ClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime!;
        }
    }

    /// <summary>
    /// Starts a test as the program starts: what an earlier test left open is closed the program's
    /// way (its dialogs dismissed, its tool and dialog windows closed with nothing unsent, so nobody
    /// is asked), nothing has the keyboard focus and nothing is loading.
    /// </summary>
    public static void FreshStart()
    {
        WindowUtils.UnsavedChanges = false;
        var focus = Desktop.Windows.FirstOrDefault()?.FocusManager;
        // A main window is left open: closing it is the program's exit (the MIDI pad service, for
        // one, can't be started again after it).
        foreach (var window in Desktop.Windows.Reverse().Where(w => w is not MainProgram).ToList())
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
            return Desktop.Windows.All(w => w is MainProgram);
        }, "the windows and dialogs of earlier tests to close");
        Desktop.MainWindow = null;
        // Key presses go to the focused element whatever window they come to, so none is kept.
        focus?.ClearFocus();
        WindowUtils.IsLoading = false;
    }
}
