/*
 * Holds application-wide window state in static members: a snackbar reference, an unsaved-changes
 * flag with a running change counter, and a loading flag. The loading flag shows or hides a
 * LoadingBlocker in the dialog host named "DialogHost". Setting IsLoading from any thread moves
 * the blocker update onto the UI thread, and OnLoadingStateChanged is then raised with the new
 * state.
 */
using NortaRio.Contracts.Devices;
using NortaRio.Logging;
using NortaRio.Services;
using Avalonia.Threading;
using AvaloniaDialogs.Views;
using DialogHostAvalonia;
using System;

namespace NortaRio.Utils
{
    public static class WindowUtils
    {
        private const string DIALOG_HOST = "DialogHost";

        public static Snackbar Snackbar { get; set; }

        private static bool _IsLoading;
        private static LoadingBlocker _loadingBlocker;

        public static int ChangeCount { get; private set; }
        public static event Action UnsavedChangesChanged;
        
        private static bool _unsavedChanges = false;
        public static bool UnsavedChanges
        {
            get => _unsavedChanges;
            set
            {
                // Every assignment of true adds to ChangeCount, even when the flag is already set,
                // and assigning false never resets the count. The event fires only when the flag
                // actually changes.
                if (value)
                    ChangeCount++;

                if (value == _unsavedChanges)
                    return;
                
                _unsavedChanges = value;
                UnsavedChangesChanged?.Invoke();
            }
        }

        public static bool IsLoading
        {
            get => _IsLoading;
            set
            {
                _IsLoading = value;

                // DialogHost needs to be manipulated on the UI thread
                if (Dispatcher.UIThread.CheckAccess())
                {
                    UpdateLoadingBlocker(value);
                }
                else
                {
                    // The update is posted asynchronously, so IsLoading already reads the new
                    // value before the blocker appears or closes.
                    Dispatcher.UIThread.Post(() => UpdateLoadingBlocker(value));
                }
            }
        }

        private static void UpdateLoadingBlocker(bool loading)
        {
            try
            {
                var session = DialogHost.GetDialogSession(DIALOG_HOST);
                // Any open session counts as blocking, including dialogs other than the loading
                // blocker, and in that case no blocker is stacked on top.
                bool blocked = session != null && !session.IsEnded;

                if (loading)
                {
                    if (!blocked)
                    {
                        _loadingBlocker = new LoadingBlocker();
                        DialogHost.Show(_loadingBlocker, DIALOG_HOST);
                    }
                }
                else
                {
                    // don't leave a stale session behind once loading stops
                    if (blocked && _loadingBlocker != null && session?.Content == _loadingBlocker)
                    {
                        // The host is closed only when its open content is this blocker, so ending
                        // a load does not dismiss an unrelated dialog.
                        DialogHost.Close(DIALOG_HOST);
                    }
                    _loadingBlocker = null;
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings rather than thrown, and the event below is still
                // raised.
                LoggingService.GetLogger().Warning(e, "Failed to update the loading blocker");
            }

            // This is raised with a null sender, always on the UI thread, because both callers run
            // this method there.
            OnLoadingStateChanged?.Invoke(null, loading);
        }

        public static event EventHandler<bool>? OnLoadingStateChanged;
    }
}
