using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Tools.Dmx.Fixtures;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brushes = Avalonia.Media.Brushes;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
/// One DMX channel, bound to its slider. Convention: the
/// slider mirrors what happens on the real fixture — dragging it follows the
/// fixture and its shortcut buttons perform the programmed ranges. The lane is
/// identified by its solid colour, the role letter and the channel name; the
/// (shared) LED.. label marks the software-LED recording drivers that light up
/// alongside this lane.
/// </summary>
public sealed partial class ChannelControl : ObservableObject
{
	private readonly Action<ChannelControl> _changed;
	private bool _quiet;

	public ChannelControl(int index, FixtureChannel channel, int value, Action<ChannelControl> changed, string ledText = "")
	{
		Index = index;
		Channel = channel;
		LedText = ledText;
		// Slider values are DMX bytes, so anything outside 0-255 is clamped here; the field is set
		// directly, bypassing OnValueChanged, so construction never fires the change callback.
		_value = Math.Clamp(value, 0, 255);
		_changed = changed;
		Accent = new SolidColorBrush(Color.Parse(ChannelRoles.LaneColor(channel.Role)));
		// One button per fixture range, built once; the list is fixed for the life of this
		// control.
		Ranges = channel.Ranges.Select(r => new RangeButton(this, r)).ToList();
	}

	public int Index { get; }
	public FixtureChannel Channel { get; }

	/// <summary>
	/// A blank channel name falls back to the role's display name, so every lane shows some label.
	/// </summary>
	public string Name => string.IsNullOrWhiteSpace(Channel.Name) ? ChannelRoles.DisplayName(Channel.Role) : Channel.Name;
	public string RoleText => ChannelRoles.DisplayName(Channel.Role);
	public string LedText { get; }
	public bool HasLed => LedText.Length > 0;
	public IBrush Accent { get; }

	/// <summary>The fixture's named ranges as drag-on shortcut buttons.</summary>
	public IReadOnlyList<RangeButton> Ranges { get; }
	public bool HasRanges => Ranges.Count > 0;

	/// <summary>
	/// Set once a Recorder value lands on this lane, so the slider mirrors it
	/// from then on and skips right over the dormant addresses in between
	/// (e.g. only slot 1 is recorded: 36, 45 … ).
	/// </summary>
	public bool Touched { get; set; }

	/// <summary>
	/// The slider works in doubles; rounding gives the byte used for range lookup and text, e.g.
	/// 127.6 shows as 128.
	/// </summary>
	public int IntValue => (int)Math.Round(Value);
	public string ValueText
	{
		get
		{
			var v = IntValue;
			var range = Channel.RangeFor(v);
			// Without a matching range the byte is shown with a percentage of 255, e.g. 128 gives
			// "128 · 50%".
			return range != null ? $"{range.Name} · {v}" : $"{v} · {Math.Round(v / 2.55)}%";
		}
	}

	/// <summary>
	/// Sets the value without raising the live-push / auto-record callback —
	/// used when a Recorder frame already carries the values, so an update is
	/// shown, not send.
	/// </summary>
	public void SetQuietly(int value)
	{
		// The flag must be set before Value changes, because OnValueChanged reads it
		// synchronously; finally clears it even if a handler throws, so later edits are not
		// silenced.
		_quiet = true;
		try { Value = Math.Clamp(value, 0, 255); }
		finally { _quiet = false; }
	}

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ValueText))]
	private double _value;

	partial void OnValueChanged(double value)
	{
		// Every button re-evaluates IsActive, since a move can leave one range and enter another.
		foreach (var button in Ranges) button.Refresh();
		// The callback runs only for user or button edits, never during SetQuietly.
		if (!_quiet) _changed(this);
	}
}

/// <summary>
/// A fixture range as a drag-on shortcut: dropping the chip on the lane sets
/// the channel to the range (e.g. stroboscope, pulse rainbow). The button
/// highlights while the channel value is inside the range.
/// </summary>
public sealed class RangeButton : ObservableObject
{
	public RangeButton(ChannelControl owner, FixtureRange range)
	{
		Owner = owner;
		Range = range;
	}

	public ChannelControl Owner { get; }
	public FixtureRange Range { get; }

	public string Name => Range.Name;
	public string ToolTip => $"{Range.Name}: {Range.From}-{Range.To}";
	/// <summary>
	/// Compares the rounded value, so it matches ValueText.
	/// </summary>
	public bool IsActive => Range.Contains(Owner.IntValue);

	/// <summary>Centre of the range — the value the button applies.</summary>
	public void Apply() => Owner.Value = Range.Value;

	/// <summary>
	/// IsActive is computed, so the owner must raise this whenever its value changes.
	/// </summary>
	public void Refresh() => OnPropertyChanged(nameof(IsActive));
}

/// <summary>A selectable software-LED record; Led 0 means "nothing".</summary>
public sealed record LedChoice(int Led, string Name)
{
	public override string ToString() => Name;
}

/// <summary>A named colour button that fills the selected live fixtures.</summary>
public sealed record ColorSwatch(string Name, Rgb Color)
{
	public Avalonia.Media.IBrush Brush { get; } = new SolidColorBrush(Avalonia.Media.Color.FromRgb(Color.R, Color.G, Color.B));

	/// <summary>
	/// The colour buttons, planned for business: effect colours only a colour
	/// mixer (or a UV strobe) can produce; plain white is always available since
	/// any wash, LED light or generic fixture reaches it at 255.
	/// </summary>
	public static IReadOnlyList<ColorSwatch> Defaults { get; } = new[]
	{
		new ColorSwatch("Red", new Rgb(0xFF, 0x00, 0x00)),
		new ColorSwatch("Orange", new Rgb(0xFF, 0x60, 0x00)),
		new ColorSwatch("Yellow", new Rgb(0xFF, 0xC8, 0x00)),
		new ColorSwatch("Green", new Rgb(0x00, 0xFF, 0x00)),
		new ColorSwatch("Cyan", new Rgb(0x00, 0xFF, 0xFF)),
		new ColorSwatch("Blue", new Rgb(0x00, 0x00, 0xFF)),
		new ColorSwatch("Purple", new Rgb(0x80, 0x00, 0xFF)),
		new ColorSwatch("Pink", new Rgb(0xFF, 0x00, 0xA0)),
		new ColorSwatch("Warm White", new Rgb(0xFF, 0xB4, 0x64)),
		new ColorSwatch("White", new Rgb(0xFF, 0xFF, 0xFF)),
	};
}
