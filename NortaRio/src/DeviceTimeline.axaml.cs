using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Devices;
using NortaRio.Devices.Hardware;
using NortaRio.Models;
using NortaRio.Resources;
using NortaRio.Services;
using NortaRio.Services.History;
using NortaRio.Utils;
using NortaRio.ViewModels;
using NortaRio.ViewModels.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using System.ComponentModel;

namespace NortaRio;

public partial class DeviceTimeline : UserControl
{
  public new DeviceTimelineViewModel? DataContext
  {
    get => (DeviceTimelineViewModel?)base.DataContext;
    set => base.DataContext = value;
  }

  private IDeviceProgram DeviceProgramInfo { get; }

  private TimelineState MyTimelineState { get; set; }

  private int SelectedRecording { get; set; }

  private async void SendOverAbyssBus(object? sender, RoutedEventArgs e) // Handled
  {
    e.Handled = true;
    await DataContext!.SendToDeviceAsync();
  }

  private async void OpenBridgeDialog(object? sender, RoutedEventArgs e) // Handled
  {
    e.Handled = true;
    await DialogService.ShowDialogAsync<bool>(new AbyssBridgeDialog(this.DataContext!.DeviceProgramInfo, this.DataContext!.Program, false));
  }

  public void UpdateStickyHeader(ScrollViewer scroller)
  {
    // Updates the sticky transform without raising a layout invalidation per
    // scroll, which would make every timeline on the page redo its entire layout
    // and lag. Only call this on a change that really moved the scroll.
    if (TimelineHeaderRow == null || scroller.Content is not Control content || !IsEffectivelyVisible)
      return;

    TranslateTransform? translateTransform = TimelineHeaderRow.RenderTransform as TranslateTransform;

    // Measure where things are now, ignoring the transform left from a previous frame.
    double? rowTop = TimelineHeaderRow
      .TranslatePoint(new Point(), content)
      ?.Y - (translateTransform?.Y ?? 0);
    double expanderTop = this
      .TranslatePoint(new Point(0, this.Bounds.Height), content)
      ?.Y ?? 0;

    // Don't know where it is yet, nothing to do.
    if (rowTop == null)
      return;

    // rowOffset is how far the header can slide before its bottom meets the bottom of this
    // control, so the pinned header never pokes out below its own device. Example: control bottom
    // at 900, row top at 100, row height 50 gives 750.
    double rowOffset = expanderTop - rowTop.Value - TimelineHeaderRow.Bounds.Height;
    // The slide is how far the scroll has gone past the row's natural top, held between 0 and
    // rowOffset. Scrolled to 400 with the row at 100 pins it 300 down; scrolled above the row
    // gives 0 and it sits in place.
    double target = Math.Clamp(scroller.Offset.Y - rowTop.Value, 0, Math.Max(0, rowOffset));

    // While pinned the row is lifted above the rows it slides over, so they don't draw on top of
    // it.
    TimelineHeaderRow.ZIndex = target > 0 ? 1 : 0;

    // The first pin makes the transform; after that it is changed in place, and only when it moves
    // more than half a pixel, so tiny scroll jitter sets nothing.
    if (translateTransform == null)
      TimelineHeaderRow.RenderTransform = new TranslateTransform(0, target);
    else if (Math.Abs(translateTransform.Y - target) > 0.5)
      translateTransform.Y = target;
  }

  public DeviceTimeline(DeviceTimelineViewModel deviceVM)
  {
    this.DataContext = deviceVM;
    DeviceProgramInfo = deviceVM.DeviceProgramInfo;
    MyTimelineState = deviceVM.MyTimelineState;
    SelectedRecording = deviceVM.SelectedRecording;
    InitializeComponent();

    deviceVM.PropertyChanged += this.OnViewModelPropertyChanged;

    // The recording is shown on Loaded rather than here, so the first render happens once the
    // named parts and sizes exist.
    this.Loaded += (_, _) => HandleNewRecordingIndex(DataContext!.SelectedRecording);
    // The global messages are heard only while the timeline is shown, so a timeline that is
    // removed or rebuilt, as on reloading a program, stops rendering and can be freed.
    Action<string> rerenderDevice = deviceId =>
    {
      if (deviceId == DeviceProgramInfo.Hardware.DeviceId)
        RenderEverything();
    };

    Action<string> redrawFrames = deviceId =>
    {
      if (deviceId != DeviceProgramInfo.Hardware.DeviceId)
        return;

      foreach (DeviceTimelineOutputRow row in OutputsPanel.Children.OfType<DeviceTimelineOutputRow>())
        row.RedrawFrames();
    };

    Action<OutputsWritten> redrawOutputs = written =>
    {
      if (written.DeviceId != DeviceProgramInfo.Hardware.DeviceId)
        return;

      foreach (DeviceTimelineOutputRow row in OutputsPanel.Children.OfType<DeviceTimelineOutputRow>())
      {
        // Each row knows whether its output is a fixed output or a DMX channel, so it
        // only redraws when its own kind of output was among the ones written.
        IReadOnlyCollection<int> changed = row.IsFixedOutput ? written.Outputs : written.DynamicOutputs;
        if (changed.Contains(row.OutputIndex))
          row.RedrawFrames();
      }
    };

    Action<string> recordingChanged = deviceId =>
    {
      if (deviceId == DeviceProgramInfo.Hardware.DeviceId)
        // Turning records back on puts this timeline on the new recording, so the timeline
        // should be shown rather than keep whatever it was left showing.
        DeviceExpander.IsExpanded = LiveRecordingService.Records(deviceId);
    };

    this.Loaded += (_, _) =>
    {
      PubSubService.Subscribe(PubSubService.RERENDER_DEVICE, rerenderDevice);
      PubSubService.Subscribe(PubSubService.REDRAW_FRAMES, redrawFrames);
      PubSubService.Subscribe(PubSubService.REDRAW_OUTPUTS, redrawOutputs);
      PubSubService.Subscribe(PubSubService.DEVICE_RECORDING_CHANGED, recordingChanged);
    };
    this.Unloaded += (_, _) =>
    {
      PubSubService.Unsubscribe(PubSubService.RERENDER_DEVICE, rerenderDevice);
      PubSubService.Unsubscribe(PubSubService.REDRAW_FRAMES, redrawFrames);
      PubSubService.Unsubscribe(PubSubService.REDRAW_OUTPUTS, redrawOutputs);
      PubSubService.Unsubscribe(PubSubService.DEVICE_RECORDING_CHANGED, recordingChanged);
    };

    AddDMXBtn.IsVisible = deviceVM.DeviceProgramInfo.Hardware.HasDMX;
    TimelineScrollBar.ValueChanged += OnScrollBarValueChanged;
    TimelineScrollBar.SizeChanged += (_, _) => UpdateScrollBar();
    MyTimelineState.ScrollOffsetChanged += (_, _) => UpdateScrollBar();
    MyTimelineState.FrameWidthChanged += (_, _) => UpdateScrollBar();
    MyTimelineState.FinalFrameChanged += (_, _) => UpdateScrollBar();
    MyTimelineState.FinalFrameChanged += (_, _) => ShowLength();
    ShowLength();

    int fps = DeviceProgramInfo.Hardware.FPS;
    ToolTip.SetTip(this.LengthBox, "How long this recording is in hours, minutes and seconds, such as 01:00:00 for an hour. " +
        $"Up to {TimelineUtils.FormatLengthHms(DeviceProgramInfo.Hardware.MaxFrames, fps)} on this device.");
  }

  private void ShowLength()
  {
    LengthBox.Text = TimelineUtils.FormatLengthHms(MyTimelineState.FinalFrame, DeviceProgramInfo.Hardware.FPS);
  }

  private void OnLengthBoxLostFocus(object? sender, RoutedEventArgs e)
  {
    int fps = DeviceProgramInfo.Hardware.FPS;
    string text = LengthBox.Text ?? "";

    // The box still shows its own length, nothing was changed.
    if (text == TimelineUtils.FormatLengthHms(MyTimelineState.FinalFrame, fps))
      return;

    if (TimelineUtils.TryParseLength(text, fps, out int frames))
    {
      // A typed length is held between 0 and the device's MaxFrames; text that doesn't parse
      // changes nothing.
      frames = Math.Clamp(frames, 0, DeviceProgramInfo.Hardware.MaxFrames);

      if (frames != MyTimelineState.FinalFrame)
      {
        // History is recorded before FinalFrame changes, so the old end can be restored when
        // undone.
        TimelineHistory.RecordEndMove(MyTimelineState, frames, new object());
        MyTimelineState.FinalFrame = frames;
        // A cursor at or past the new end would point beyond the recording, so it is cleared to
        // -1.
        if (MyTimelineState.CursorFrame >= frames)
          MyTimelineState.CursorFrame = TimelineState.NoCursor;
      }
    }

    // Show the length as the program has it, whatever was typed.
    ShowLength();
  }

  private void OnLengthBoxKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.Escape)
      ShowLength();
  }

  private void OnLengthLockClick(object? sender, RoutedEventArgs e)
  {
    Recording? recording = DataContext!.CurrentRecording;
    if (recording == null)
      return;

    bool locked = !recording.IsLengthLocked;

    // The history entry is pushed before the lock flips, so the entry records the state it undoes.
    TimelineEdit history = new(locked ? "Lock End" : "Unlock End", DeviceProgramInfo, recording, null);
    history.Parts.Add(new LockPart(recording));
    TimelineHistory.Push(history);

    recording.IsLengthLocked = locked;
    WindowUtils.UnsavedChanges = true;
    ShowLengthLock(locked);
  }

  private void ShowLengthLock(bool locked)
  {
    LengthLockIcon.Path = locked ? "/Assets/svg/locked.svg" : "/Assets/svg/unlocked.svg";
    // A locked end can't be typed over; the box is disabled along with the icon.
    LengthBox.IsEnabled = !locked;
  }

  private void FitShow(object sender, RoutedEventArgs e)
  {
    double width = TimelineScrollBar.Bounds.Width;
    int length = MyTimelineState.FinalFrame;
    // A scroll bar not yet laid out or an empty recording would divide by zero, so nothing
    // changes.
    if (width <= 0 || length <= 0)
      return;

    // A touch of margin past the end so the last frame is not right at the edge
    MyTimelineState.FrameWidth = width / (length * 1.05);
    MyTimelineState.ScrollOffset = 0;
  }

  /// <summary>
  /// Only there for the designer and parameterless construction; it builds a throwaway program for
  /// a stand-alone device.
  /// </summary>
  public DeviceTimeline() : this(new DeviceTimelineViewModel(new DeviceProgram(new PC800(){DeviceId = "Howdy"}), null))
  {
  }

  private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    switch (e.PropertyName)
    {
      case nameof(DeviceTimelineViewModel.SelectedRecording):
        HandleNewRecordingIndex(DataContext!.SelectedRecording);
        break;
      case nameof(DeviceTimelineViewModel.CurrentRecording):
        HandleNewRecordingIndex(DataContext!.SelectedRecording);
        break;
    }

  }

  /// <summary>
  /// Index -1 means the recording can't be shown, so the unsupported notice replaces the timeline
  /// and nothing is rendered. The selection is dropped either way, since it belonged to the
  /// previous recording.
  /// </summary>
  private void HandleNewRecordingIndex(int index)
  {
    SelectedRecording = index;

    MyTimelineState.Selection = null;

    BadInputContent.IsVisible = index == -1;
    NormalDeviceConent.IsVisible = !(index == -1);

    if (NormalDeviceConent.IsVisible)
      RenderEverything();
  }

  private void CreateMissingVariation(object sender, RoutedEventArgs e)
  {
    e.Handled = true;
    DataContext!.SetAsActiveDevice();
    PubSubService.Publish(PubSubService.CREATE_VARIATIONS_UP_TO, DeviceProgramInfo.Hardware.DeviceId);
  }


  public void RenderEverything()
  {
    // Without a recording there is nothing to draw, the timeline stays as it is.
    if (DataContext!.CurrentRecording is not Recording recording)
      return;

    IDeviceProgram program = DeviceProgramInfo;

    ShowLengthLock(recording.IsLengthLocked);

    // Every row is rebuilt from scratch on each render, so rows never outlive the outputs they
    // show.
    OutputsPanel.Children.Clear();

    // The fixed outputs and then the DMX channels each get a row. Outputs that share a
    // group are shown under a group row that can collapse them together.
    AddRows(
      program.OutputInfo,
      output => !output.ExcludedRecordings.Contains(recording.KnownRecordingId),
      (output, index, group) => new DeviceTimelineOutputRow(
        MyTimelineState, program, output, recording, index,
        (o, _) => o.HardwareName,
        (o, _) => NameInGroup(o.Name, group),
        true),
      outputs => DescribeFixedGroup(outputs));

    AddRows(
      recording.DynamicOutputInfo,
      null,
      (output, index, group) => new DeviceTimelineOutputRow(
        MyTimelineState, program, output, recording, index,
        (o, _) => $"DMX Channel {((DMXInfo)o).Slot}",
        (o, _) => $"{NameInGroup(o.Name, group)} ({((DMXInfo)o).Slot})",
        false),
      outputs => DescribeDmxGroup(outputs));
  }

  /// <summary>
  /// Outputs are laid out in the order OutputGroups.Arrange gives. A lone output gets a single row;
  /// a group gets a header row followed by its members, and the header keeps its collapsed state in
  /// the timeline state by group id, so it survives a re-render.
  /// </summary>
  private void AddRows<T>(
    IReadOnlyList<T> outputs,
    Func<OutputInfo, bool>? include,
    Func<T, int, string?, DeviceTimelineOutputRow> createRow,
    Func<IReadOnlyList<T>, string> describeGroup) where T : OutputInfo
  {
    foreach (OutputGroupEntry entry in OutputGroups.Arrange(outputs, include))
    {
      if (!entry.IsGroup)
      {
        int index = entry.Indexes[0];
        OutputsPanel.Children.Add(Indent(createRow(outputs[index], index, null)));
        continue;
      }

      string groupId = entry.GroupId!;
      List<Control> members = entry.Indexes
        .Select(i => Indent(createRow(outputs[i], i, entry.Name)))
        .ToList<Control>();

      DeviceTimelineGroupRow header = new(
        entry.Name!,
        describeGroup(entry.Indexes.Select(i => outputs[i]).ToList()),
        members,
        MyTimelineState.IsGroupCollapsed(groupId),
        collapsed => MyTimelineState.SetGroupCollapsed(groupId, collapsed))
      {
        Margin = new Thickness(-10, 0, 0, 0)
      };

      OutputsPanel.Children.Add(header);
      OutputsPanel.Children.AddRange(members);
    }
  }

  private static DeviceTimelineOutputRow Indent(DeviceTimelineOutputRow row)
  {
    row.Margin = new Thickness(-10, 0, 0, 0);
    return row;
  }

  // A member shows "Balls · Colours"; in its group row it is just "Colours"
  private static string NameInGroup(string name, string? group)
  {
    if (group == null)
      return name;

    string prefix = group + " · ";
    // The prefix is only dropped when something is left after it, so a name equal to the prefix
    // stays whole.
    return name.StartsWith(prefix) && name.Length > prefix.Length
      ? name[prefix.Length..]
      : name;
  }

  private static string DescribeFixedGroup(IReadOnlyList<OutputInfo> outputs) =>
    outputs.Count == 1
      ? outputs[0].HardwareName
      : $"{outputs[0].HardwareName} to {outputs[^1].HardwareName}";

  private static string DescribeDmxGroup(IReadOnlyList<DMXInfo> channels)
  {
    // Min and Max are used rather than first and last, since group members need not be in slot
    // order.
    int first = channels.Min(c => c.Slot);
    int last = channels.Max(c => c.Slot);
    return first == last ? $"DMX {first}" : $"DMX {first}-{last}";
  }

  public async void SaveToSDCard(object sender, RoutedEventArgs e)
  {
    DataContext!.ExportToSDCard();
  }

  public void ZoomIn(object o, PointerPressedEventArgs args)
  {
    MyTimelineState.FrameWidth *= 1.5;
  }

  public void ZoomOut(object o, PointerPressedEventArgs args)
  {
    MyTimelineState.FrameWidth /= 1.5;
  }

  public void OnTimelineWheel(object? sender, PointerWheelEventArgs e)
  {
    // Ctrl or cmd held down zooms the timeline, anchored on the mouse
    if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
    {
      ZoomAroundMouse(e);
      e.Handled = true;
      return;
    }

    // Otherwise a sideways wheel, or the wheel with shift held down, pans the timeline
    // about ten percent of the visible view at a time
    double delta = 0;
    if (e.Delta.X != 0)
      delta = e.Delta.X;
    else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
      delta = e.Delta.Y;

    if (delta == 0) return;

    // One wheel notch pans a tenth of the view and never less than one frame, so it still moves
    // when zoomed far out.
    int step = Math.Max(1, VisibleFrames() / 10);
    ScrollTo(MyTimelineState.ScrollOffset - (int)Math.Round(delta * step));
    e.Handled = true;
  }

  // Zooming in or out keeps the frame the pointer is over in the same place on screen
  private void ZoomAroundMouse(PointerWheelEventArgs e)
  {
    double mouseX = Math.Max(0, e.GetPosition(TimelineScrollBar).X);
    double oldWidth = MyTimelineState.FrameWidth;
    double factor = e.Delta.Y > 0 ? 1.3 : 1 / 1.3;
    // The width is held between 0.001 and 30 pixels per frame, so repeated zooming can't reach
    // zero or grow without end.
    double newWidth = Math.Clamp(oldWidth * factor, 0.001, 30);

    // The frame under the pointer, before and after the zoom
    double frame = mouseX / oldWidth + MyTimelineState.ScrollOffset;

    MyTimelineState.FrameWidth = newWidth;
    // Puts the frame that was under the pointer back under it. Example: pointer at 300, width 2 to
    // 2.6, offset 100: frame 250, new offset (int)(250 - 115.38) = 134.
    ScrollTo((int)(frame - mouseX / newWidth));
  }

  /// <summary>
  /// Whole frames only; with no width laid out yet this is 0, which UpdateScrollBar uses to skip.
  /// </summary>
  private int VisibleFrames() => (int)(TimelineScrollBar.Bounds.Width / MyTimelineState.FrameWidth);

  // The far edge of what the scroll bar can reach. At least half the view is left
  // over at the end, so the last frames can still be scrolled out of the way
  // instead of clinging to the left.
  private int ScrollEnd()
  {
    int visible = VisibleFrames();
    // Example: final frame 1000 and 200 visible gives 1100, unless the current view already
    // reaches further. It is capped at MaxFrames.
    int end = Math.Max(MyTimelineState.FinalFrame + (visible / 2), MyTimelineState.ScrollOffset + visible);
    return Math.Min(end, DeviceProgramInfo.Hardware.MaxFrames);
  }

  private void ScrollTo(int frame)
  {
    // With less to scroll than one view, max is 0 and the offset stays at the start.
    int max = Math.Max(0, ScrollEnd() - VisibleFrames());
    MyTimelineState.ScrollOffset = Math.Clamp(frame, 0, max);
  }

  private void UpdateScrollBar()
  {
    int visible = VisibleFrames();
    if (visible <= 0)
      return;

    // The flag stops the ValueChanged that setting Value raises from being written back as a user
    // scroll.
    _updatingScrollBar = true;
    TimelineScrollBar.Maximum = Math.Max(0, ScrollEnd() - visible);
    TimelineScrollBar.ViewportSize = visible;
    TimelineScrollBar.SmallChange = Math.Max(1, visible / 10);
    // Example: 200 frames visible gives arrow steps of 20 and page steps of 180, so a page keeps a
    // little of the old view in sight.
    TimelineScrollBar.LargeChange = Math.Max(1, visible * 9 / 10);
    TimelineScrollBar.Value = MyTimelineState.ScrollOffset;
    _updatingScrollBar = false;
  }

  private bool _updatingScrollBar;

  private void OnScrollBarValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
  {
    if (_updatingScrollBar)
      return;

    MyTimelineState.ScrollOffset = (int)Math.Round(e.NewValue);
  }

  public async void AddDMX(object sender, RoutedEventArgs e)
  {
    bool result = await DataContext!.ShowAddDMXDialog();
    if (result)
      RenderEverything();
  }

  public async void OpenDeviceSettings(object sender, RoutedEventArgs e)
  {
    bool result = await DataContext!.ShowDeviceSettings();
  }

  private async void UploadAudioBtnClick(object? sender, RoutedEventArgs e)
  {
    bool result = await DataContext!.BrowseForAudio();
    if (result)
      DeviceAudioTimeline.RenderAudio();
  }

  private void OpenSoundEditorBtnClick(object? sender, RoutedEventArgs e)
  {
    DataContext!.OpenSoundEditor();
  }

  private void MouseClickOnDevice(object? sender, PointerPressedEventArgs e)
  {
    DataContext!.SetAsActiveDevice();
  }

  public void Reveal(bool audioChanged)
  {
    DeviceExpander.IsExpanded = true;
    RenderEverything();
    if (audioChanged)
      DeviceAudioTimeline.RenderAudio();
  }

  private void OnExpanded(object? sender, RoutedEventArgs e)
  {
    this.DataContext!.SetAsActiveDevice();
    // Expanding a device makes it the active one and turns recording back on for it, the reverse
    // of OnCollapsed.
    LiveRecordingService.SetRecords(DeviceProgramInfo.Hardware.DeviceId, true);
  }

  private void OnCollapsed(object? sender, RoutedEventArgs e)
  {
    this.DataContext!.ClearAsActiveDevice();
    // Hiding the timeline also stops recording onto it. Expanding again records once more.
    LiveRecordingService.SetRecords(DeviceProgramInfo.Hardware.DeviceId, false);
  }
}
