using System.Buffers;

using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Tools.Dmx.Fixtures;

using Avalonia;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
///  One patched fixture. A loose one is a lane of its own, a grouped one is one of the
///  channels inside a universe's lane.
/// </summary>
public sealed partial class PatchedFixture(string id, bool isLoose, string name, string model, string profileId, Rgb tint, IReadOnlyList<FixtureChannel> channels, IReadOnlyList<DMXInfo> outputs, IReadOnlyList<List<int>> frames, NortaRio.Contracts.Devices.Recordings.Recording recording, IReadOnlyList<string>? ledNames = null) : ObservableObject
{
    public int LedCount { get; } = FixtureLook.LedCount(channels);
    public IReadOnlyList<string> LedNames { get; } = ledNames ?? [];
    public string LedName(int led) => LedNaming.Name(LedNames, led);
    /// <summary>The pixel colours of the latest live frame, one per LED</summary>
    public Rgb[] LiveColors { get; } = new Rgb[FixtureLook.LedCount(channels)];

    public const double LaneHeight = 56;
    public const double ChannelHeight = 32;

    [ObservableProperty] private string _name = name;
    //the lane grows to fit its channels once it is opened
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowHeight))]
    private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _showArm;
    [ObservableProperty] private bool _isArmed = true;
    [ObservableProperty] private IBrush _previewBrush = Brushes.Black;

    private readonly int[] _scratch = new int[channels.Count];
    //what ShowLive left on screen, a frame nearly always decodes to the same
    private readonly Rgb[] _shown = [.. Enumerable.Repeat(new Rgb(1, 2, 3), FixtureLook.LedCount(channels))];

    public string Id { get; } = id;
    public bool IsLoose { get; } = isLoose;
    public string Model { get; } = model;
    public string ProfileId { get; } = profileId;
    /// <summary>What white came out as, picked from the profile for this fixture</summary>
    public Rgb Tint { get; set; } = tint;
    public IReadOnlyList<FixtureChannel> Channels { get; } = channels;
    public IReadOnlyList<DMXInfo> Outputs { get; } = outputs;
    public IReadOnlyList<List<int>> Frames { get; } = frames;
    /// <summary>
    /// Channels and outputs are read by the same index, so outputs needs an entry for every
    /// channel. LED names only show on fixtures with more than one LED.
    /// </summary>
    public IReadOnlyList<FixtureChannelRow> ChannelRows { get; } = [.. channels.Select((c, i) => new FixtureChannelRow(c.Name, $"DMX {outputs[i].Slot}", new SolidColorBrush(Color.Parse(ChannelRoles.LaneColor(c.Role))), recording.IsLocked(outputs[i].HardwareId), FixtureLook.LedCount(channels) > 1 && c.Led > 0 ? LedNaming.Name(ledNames ?? [], c.Led) : ""))];

    public int[] Live { get; } = new int[channels.Count];
    public Rgb LiveColor { get; private set; }
    /// <summary>Red, green and blue channels are all there</summary>
    public bool HasRgb => Channels.Any(c => c.Role == ChannelRole.Red) && Channels.Any(c => c.Role == ChannelRole.Green) && Channels.Any(c => c.Role == ChannelRole.Blue);
    public bool HasColor => Channels.Any(c => ChannelRoles.IsColor(c.Role));

    /// <summary>The lane's height, taller once opened to show its channels</summary>
    public double RowHeight => LaneHeight + (IsExpanded ? Channels.Count * ChannelHeight : 0);

    /// <summary>
    /// A fixture with no outputs reads as DMX 0.
    /// </summary>
    public int FirstSlot => Outputs.Count == 0 ? 0 : Outputs.Min(o => o.Slot);
    public int LastSlot => Outputs.Count == 0 ? 0 : Outputs.Max(o => o.Slot);
    public string AddressText => FirstSlot == LastSlot ? $"DMX {FirstSlot}" : $"DMX {FirstSlot}-{LastSlot}";
    public string Subtitle => $"{Model} · {AddressText}";

    public int ValueAt(int channel, int frame)
    {
        List<int> frames = Frames[channel];
        // Frames outside the recording read as 0 rather than throwing.
        return frame < 0 || frame >= frames.Count ? 0 : frames[frame];
    }

    /// <summary>Every channel of this fixture at one frame</summary>
    public void ReadFrame(int frame, int[] into)
    {
        // Stops at the shorter of the buffer and the channel list, so a short buffer gets only its
        // first channels.
        for (int channel = 0; channel < into.Length && channel < Frames.Count; channel++)
            into[channel] = ValueAt(channel, frame);
    }

    public Rgb PreviewAt(int frame)
    {
        // Shares one scratch buffer, so these previews are not to be run at the same time.
        ReadFrame(frame, _scratch);
        return FixtureLook.Preview(Channels, _scratch, Tint);
    }

    /// <summary>The colour and intensity of every LED at one frame</summary>
    public void PreviewLedsAt(int frame, Span<Rgb> into)
    {
        ReadFrame(frame, _scratch);
        FixtureLook.PreviewLeds(Channels, _scratch, Tint, into);
    }

    public void ShowLive()
    {
        //one colour per LED
        FixtureLook.PreviewLeds(Channels, Live, Tint, LiveColors);
        LiveColor = FixtureLook.Preview(Channels, Live, Tint);

        // Only a changed frame makes a new brush, which keeps property change events to real
        // changes.
        if (LiveColors.AsSpan().SequenceEqual(_shown))
            return;
        // Copied, not kept by reference, because LiveColors is written over on the next frame.
        LiveColors.CopyTo(_shown, 0);

        PreviewBrush = LedBrush(LiveColors);
    }

    /// <summary>One colour for a single LED, the whole fixture as one striped bar otherwise</summary>
    public static IBrush LedBrush(IReadOnlyList<Rgb> leds)
    {
        // An empty list falls through and gives a gradient with no stops.
        if (leds.Count == 1)
            return new SolidColorBrush(Color.FromRgb(leds[0].R, leds[0].G, leds[0].B));

        LinearGradientBrush brush = new() { StartPoint = new RelativePoint(.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(.5, 1, RelativeUnit.Relative) };
        for (int led = 0; led < leds.Count; led++)
        {
            Color color = Color.FromRgb(leds[led].R, leds[led].G, leds[led].B);
            // Two stops at each band's edges give hard stripes instead of blends; with 4 LEDs the
            // second spans 0.25 to 0.5.
            brush.GradientStops.Add(new GradientStop(color, (double)led / leds.Count));
            brush.GradientStops.Add(new GradientStop(color, (double)(led + 1) / leds.Count));
        }
        return brush;
    }

    /// <summary>The address changed, tell whatever render it</summary>
    public void NotifyAddressChanged()
    {
        // The address texts are computed from Outputs and raise no change of their own, so slot
        // edits must call this.
        OnPropertyChanged(nameof(AddressText));
        OnPropertyChanged(nameof(Subtitle));
    }

    /// <summary>Raised when the user edits the name, so it can be kept on the file</summary>
    public event Action<PatchedFixture>? NameEdited;

    partial void OnNameChanged(string value) => NameEdited?.Invoke(this);
}
