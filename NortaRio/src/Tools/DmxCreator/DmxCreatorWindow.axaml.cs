/*
 * Connects a DMX creator view model to the window's controls and passes user input on to it. The
 * constructor sets the data context, builds the fixture rows in code, gives the editor to the
 * ruler, lanes and stage, and listens for property changes so the effect options panel follows the
 * selected effect. Button clicks and a tunnelling key handler call editor methods directly. Async
 * actions go through Run, which logs any failure and shows it in a dialog. Window events drive the
 * editor too: zoom to fit after opening, refresh targets on activation, dispose on closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using NortaRio.Logging;
using Serilog;
using NortaRio.Tools.Common;
using NortaRio.Tools.DmxCreator.Controls;
using NortaRio.Tools.DmxCreator.Dialogs;
using NortaRio.Utils;

namespace NortaRio.Tools.DmxCreator
{
    public partial class DmxCreatorWindow : Window
    {
        private readonly DmxCreatorViewModel _editor;

        public DmxCreatorViewModel Editor => _editor;

        public DmxCreatorWindow(DmxCreatorViewModel editor)
        {
            _editor = editor;
            DataContext = editor;
            InitializeComponent();
            // The fixture rows are built in code (DmxCreatorWindow.FixtureRows).
            FixtureList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PatchedFixture>((_, _) => BuildFixtureRow());
            editor.Attach(this);
            Ruler.View = editor;
            Lanes.Editor = editor;
            Stage.Editor = editor;
            editor.PropertyChanged += OnEditorPropertyChanged;
            ShowEffectOptions();
            // Tunnel routing lets the window see key presses before the focused child control, so
            // shortcuts such as Space reach the editor first.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            // Posting at Loaded priority runs ZoomToFit after the work already queued at higher
            // priority, such as layout, so it sees the sizes the controls end up with.
            Opened += (_, _) => Dispatcher.UIThread.Post(editor.ZoomToFit, DispatcherPriority.Loaded);
            Activated += (_, _) => _editor.RefreshTargets();
            Closing += (_, _) => _editor.Dispose();
        }

        /// <summary>
        /// Gives the window a parameterless form by building its own editor over a DesignToolHost
        /// and a fixture library created from a null path.
        /// </summary>
        public DmxCreatorWindow() : this(new DmxCreatorViewModel(new DesignToolHost(), new DmxCreatorSession(new Dmx.Fixtures.FixtureLibrary((string?)null))))
        {
        }

        private void OnEditorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DmxCreatorViewModel.SelectedEffect)) ShowEffectOptions();
        }

        private void ShowEffectOptions()
        {
            // With no effect selected, an empty list is rendered, so the panel is emptied and then
            // hidden because Count is 0.
            var options = _editor.SelectedEffect?.Options ?? new System.Collections.Generic.List<NortaRio.Contracts.Devices.ConfigOptions.ConfigBase>();
            ConfigOptionRenderer.Render(EffectOptions, options);
            EffectOptions.IsVisible = options.Count > 0;
        }

        private void AddFixture_Click(object? sender, RoutedEventArgs e) => Run(AddFixtureAsync);

        private async Task AddFixtureAsync()
        {
            // Without a target there is nothing to patch into, so playback is left running and no
            // dialog opens.
            if (_editor.Target == null) return;
            _editor.Stop();
            var request = await AddFixtureDialog.ShowAsync(this, _editor);
            // A null request means the dialog was dismissed without adding anything.
            if (request != null) _editor.AddFixtures(request);
        }

        private void Play_Click(object? sender, RoutedEventArgs e) => Run(_editor.TogglePlayAsync);
        private void Record_Click(object? sender, RoutedEventArgs e) => Run(_editor.ToggleRecordAsync);
        private void Undo_Click(object? sender, RoutedEventArgs e) => _editor.Undo();
        private void Redo_Click(object? sender, RoutedEventArgs e) => _editor.Redo();
        private void ZoomIn_Click(object? sender, RoutedEventArgs e) => _editor.ZoomIn();
        private void ZoomOut_Click(object? sender, RoutedEventArgs e) => _editor.ZoomOut();
        private void ZoomFit_Click(object? sender, RoutedEventArgs e) => _editor.ZoomToFit();

        private void FixtureRow_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only rows bound to a PatchedFixture and only left-button presses select; Ctrl or Cmd
            // makes the selection additive, and Shift is passed as its own flag.
            if (sender is not Control { DataContext: PatchedFixture fixture }) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var additive = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            _editor.SelectFixture(fixture, additive, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }

        private void Remove_Click(object? sender, RoutedEventArgs e) => Run(_editor.RemoveSelectedAsync);

        private void Swatch_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { DataContext: ColorSwatch swatch }) _editor.ApplySwatch(swatch);
        }

        private void Range_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { DataContext: RangeButton range }) range.Apply();
        }

        private void LookFull_Click(object? sender, RoutedEventArgs e) => _editor.LookFull();
        private void LookOff_Click(object? sender, RoutedEventArgs e) => _editor.LookOff();
        private void LookReset_Click(object? sender, RoutedEventArgs e) => _editor.ResetLook();
        private void LookPickUp_Click(object? sender, RoutedEventArgs e) => _editor.PickUpFromPlayhead();
        private void Add_Click(object? sender, RoutedEventArgs e) => _editor.AddToTimeline();
        private void Clear_Click(object? sender, RoutedEventArgs e) => _editor.ClearTime();

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Keys typed into a text box stay with that text box and never trigger shortcuts.
            if (e.Source is TextBox) return;
            var command = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Space when !command: Run(_editor.TogglePlayAsync); break;
                case Key.R when !command: Run(_editor.ToggleRecordAsync); break;
                case Key.Enter when !command && _editor.EffectsExpanded: _editor.AddToTimeline(); break;
                case Key.Delete or Key.Back when !command && _editor.EffectsExpanded: _editor.ClearTime(); break;
                // This case must come before the plain Cmd+Z case, because the switch takes the
                // first case that matches and Cmd+Shift+Z would otherwise undo.
                case Key.Z when command && shift: _editor.Redo(); break;
                case Key.Z when command: _editor.Undo(); break;
                case Key.Y when command: _editor.Redo(); break;
                case Key.A when command: _editor.SelectAll(); break;
                // Home stops playback and moves both the playhead and the view back to second 0.
                case Key.Home: _editor.Stop(); _editor.Playhead = 0; _editor.ScrollSeconds = 0; break;
                // Escape does one thing per press, in this order: stop playing or recording, else
                // clear the time selection, else clear the fixture selection.
                case Key.Escape when _editor.IsPlaying || _editor.IsRecording: _editor.Stop(); break;
                case Key.Escape when _editor.HasTimeSelection: _editor.ClearTimeSelection(); break;
                case Key.Escape: _editor.ClearSelection(); break;
                // Keys not listed return without setting Handled, so they keep routing to other
                // controls.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Click handlers cannot await, so this starts the task and catches what it throws, logging
        /// the exception and then showing its message to the user.
        /// </summary>
        private async void Run(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex)
            {
                LoggingService.GetLogger().Error(ex, "DMX Creator action failed");
                await ConfirmDialog.TellAsync(this, "Something went wrong", ex.Message);
            }
        }
    }
}
