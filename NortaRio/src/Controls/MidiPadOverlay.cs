/*
 * Draws the currently shown MIDI pad as a grid of pads, buttons and faders, and lets a click on an
 * assignable control choose which project outputs it plays. Refresh rebuilds the visual tree only
 * when MidiPadService.Shown is a different pad object, then reapplies each control's binding
 * (border colour, label, tooltip) and its light. ShowLights reads light colours and fader values
 * from MidiPadService, and a 400 ms blink timer also calls it, but only while the overlay is
 * attached to the visual tree. Menu clicks change bindings through the provider and
 * RecordingPadService, then mark the project unsaved and refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Midi;
using NortaRio.Midi.Pads;
using NortaRio.Services;
using NortaRio.Utils;

namespace NortaRio.Controls;

public sealed partial class MidiPadOverlay : UserControl
{
	private static readonly Color Unlit = Color.Parse("#232A38");

	/// <summary>
	/// Fill for a dark or blink-off pad, and for every fader rail.
	/// </summary>
	private static readonly IBrush UnlitBrush = new SolidColorBrush(Unlit);

	/// <summary>
	/// Border for controls with no coloured output bound, and for the fixed transport buttons.
	/// </summary>
	private static readonly IBrush Edge = new SolidColorBrush(Color.Parse("#384257"));

	private static readonly IBrush Faint = new SolidColorBrush(Color.Parse("#8A93A6"));

	private const double Resting = 0.45;

	private const double PadWidth = 46;

	private const double PadHeight = 31;

	/// <summary>
	/// Vertical pixels the fader thumb can move; the rail is 10 taller so the 9-high thumb still
	/// fits at the bottom.
	/// </summary>
	private const double FaderTravel = 60;

	/// <summary>
	/// When null, clicks are still swallowed but no menu opens.
	/// </summary>
	private readonly AbyssProgram? _program;

	private readonly IOutputControlProvider _provider;

	/// <summary>
	/// The pad the current grid was built from, compared by reference in Refresh.
	/// </summary>
	private MidiPad _drawn;

	private readonly Dictionary<MidiPadControl, Border> _faces = new();

	private readonly Dictionary<MidiPadControl, TextBlock> _labels = new();

	private readonly Dictionary<MidiPadControl, Border> _thumbs = new();

	private readonly Dictionary<MidiPadControl, Path> _icons = new();

	/// <summary>
	/// Colour of the first bound output's Color, per assignable control that has a parsable one.
	/// </summary>
	private readonly Dictionary<MidiPadControl, Color> _colours = new();

	private bool _blinkOn = true;

	/// <summary>Flips the blink phase and redraws the lights.</summary>
	private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(400) };

	public MidiPadOverlay(AbyssProgram? program, IOutputControlProvider provider)
	{
		_program = program;
		_provider = provider;
		// Each tick flips the phase, so a blinking light is shown for 400 ms and dark for 400 ms.
		_blink.Tick += (_, _) =>
		{
			_blinkOn = !_blinkOn;
			ShowLights();
		};
		Refresh();
	}

	/// <summary>Redraw when the pad being drawn changes, and as bindings change.</summary>
	public void Refresh()
	{
		// Rebuilding only on a new pad object keeps existing faces, and the dictionaries that
		// point at them, in place when only bindings change.
		if (!ReferenceEquals(_drawn, MidiPadService.Shown))
			Build(MidiPadService.Shown);

		foreach (var control in _faces.Keys)
			ShowBinding(control);

		ShowLights();
	}

	public void ShowLights()
	{
		foreach (var (control, face) in _faces)
		{
			// Fader faces stay transparent; their value is shown by the thumb position in the
			// second loop.
			if (control.Kind == MidiPadControlKind.Fader)
				continue;

			var lit = ColourOf(control, MidiPadService.LightOf(control));
			// Picks the text or icon colour from a weighted brightness of the light. White
			// (255,255,255) gives 255 > 150, so black ink; pure red (255,0,0) gives about 76, so
			// white ink. A dark light leaves lit null and gets white ink.
			var ink = lit is { } c && 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150 ? Brushes.Black : Brushes.White;

			face.Background = lit is { } b ? new SolidColorBrush(b) : UnlitBrush;

			if (_labels.TryGetValue(control, out var label))
				label.Foreground = ink;

			if (_icons.TryGetValue(control, out var icon))
				icon.Fill = ink;
		}

		foreach (var (control, thumb) in _thumbs)
		{
			// A fader with no known value sits at 0, the bottom of the rail.
			var at = MidiPadService.FaderAt(control.Address) ?? 0;
			// Maps the MIDI range 0–127 onto the top margin: 127 gives 0 (thumb at top), 0 gives
			// 60 (bottom), 64 gives 60 × (1 − 64/127) ≈ 29.8.
			thumb.Margin = new Thickness(0, FaderTravel * (1 - at / 127.0), 0, 0);
		}
	}

	/// <summary>The colour a control's light shows now; null when it is dark or blinking off.</summary>
	private Color? ColourOf(MidiPadControl control, PadLight light)
	{
		// A blinking light counts as dark during the off phase, so the caller shows the unlit
		// brush.
		if (light.IsOff || (light.Blink && !_blinkOn))
			return null;

		return Color.FromRgb(light.R, light.G, light.B);
	}

	private void Build(MidiPad pad)
	{
		_drawn = pad;
		// All maps are cleared before rebuilding, so no entries point at faces from the previous
		// pad.
		_faces.Clear();
		_labels.Clear();
		_icons.Clear();
		_colours.Clear();
		_thumbs.Clear();

		var grid = new Grid();
		for (var r = 0; r < pad.Rows; r++)
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		for (var c = 0; c < pad.Columns; c++)
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

		foreach (var control in pad.Controls)
		{
			// Any kind other than Pad or Fader is drawn as a small transport-style button.
			var view = control.Kind switch
			{
				MidiPadControlKind.Pad => BuildPad(control),
				MidiPadControlKind.Fader => BuildFader(control),
				_ => BuildButton(control)
			};

			// Each control sits in the cell given by its own Row and Column; rows and columns are
			// auto-sized to their content.
			Grid.SetRow(view, control.Row);
			Grid.SetColumn(view, control.Column);
			grid.Children.Add(view);
		}

		var box = new Border
		{
			Background = new SolidColorBrush(Color.Parse("#0B1220")),
			BorderBrush = Edge,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(10),
			HorizontalAlignment = HorizontalAlignment.Left,
			Child = grid
		};

		Content = box;
	}

	private Control BuildPad(MidiPadControl control)
	{
		var label = new TextBlock
		{
			FontSize = 9,
			TextWrapping = TextWrapping.Wrap,
			TextTrimming = TextTrimming.CharacterEllipsis,
			MaxLines = 2,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};

		var face = new Border
		{
			Width = PadWidth,
			Height = PadHeight,
			Margin = new Thickness(3),
			Padding = new Thickness(2),
			CornerRadius = new CornerRadius(4),
			BorderThickness = new Thickness(2),
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = label
		};

		// Only a press on the face opens the menu; the control is captured so the menu edits this
		// one control.
		face.PointerPressed += (_, e) => OpenMenu(control, face, e);

		_faces[control] = face;
		_labels[control] = label;
		return face;
	}

	/// <summary>
	/// The shuttle-deck symbols — play, stop, record — drawn, not labelled. A glyph
	/// can't blur into the next one, and they read the same at any size.
	/// </summary>
	private Control BuildButton(MidiPadControl control)
	{
		var face = new Border
		{
			Width = 26,
			Height = 15,
			CornerRadius = new CornerRadius(3),
			BorderThickness = new Thickness(2),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(3)
		};

		// Only non-assignable buttons get an icon, so only they are in _icons and have their icon
		// recoloured by ShowLights.
		if (!control.IsAssignable)
		{
			// Play, stop and record *are* the output — binding them would only be undone,
			// so the control isn't offered. It still lights up.
			var symbol = new Path
			{
				Data = Geometry.Parse(IconOf(control.Action)),
				Stretch = Stretch.Uniform,
				Width = 8,
				Height = 8,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};

			face.Child = symbol;
			_icons[control] = symbol;
		}
		else
		{
			face.Cursor = new Cursor(StandardCursorType.Hand);
			face.PointerPressed += (_, e) => OpenMenu(control, face, e);
		}

		_faces[control] = face;
		return face;
	}

	/// <summary>
	/// A fader: a track with a thumb that shows the value, and the label under it.
	/// </summary>
	private Control BuildFader(MidiPadControl control)
	{
		var thumb = new Border
		{
			Width = 26,
			Height = 9,
			CornerRadius = new CornerRadius(2),
			Background = new SolidColorBrush(Color.Parse("#C9CFDA")),
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Center
		};

		var rail = new Grid { Height = FaderTravel + 10 };
		rail.Children.Add(new Border
		{
			Width = 6,
			CornerRadius = new CornerRadius(3),
			Background = UnlitBrush,
			HorizontalAlignment = HorizontalAlignment.Center
		});
		rail.Children.Add(thumb);

		var label = new TextBlock
		{
			FontSize = 9,
			TextWrapping = TextWrapping.Wrap,
			TextTrimming = TextTrimming.CharacterEllipsis,
			MaxLines = 2,
			TextAlignment = TextAlignment.Center,
			Foreground = Faint
		};

		var face = new Border
		{
			Width = PadWidth,
			Margin = new Thickness(3, 6, 3, 3),
			Padding = new Thickness(0, 4),
			CornerRadius = new CornerRadius(4),
			BorderThickness = new Thickness(2),
			Background = Brushes.Transparent,
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = new StackPanel { Spacing = 4, Children = { rail, label } }
		};

		// A fader's whole face, rail and label included, opens the menu.
		face.PointerPressed += (_, e) => OpenMenu(control, face, e);

		_faces[control] = face;
		_thumbs[control] = thumb;
		_labels[control] = label;
		return face;
	}

	private static string IconOf(MidiPadAction action) => action switch
	{
		MidiPadAction.Play => "M6,4.5 L20,12 L6,19.5 Z",
		MidiPadAction.GoToStart => "M5,4.5 H7.5 V19.5 H5 Z M19,4.5 L8.5,12 L19,19.5 Z",
		MidiPadAction.Record => "M5,12 A7,7 0 1 0 19,12 A7,7 0 1 0 5,12 Z",
		_ => ""
	};

	private void ShowBinding(MidiPadControl control)
	{
		// Every control gets a face in one of the three builders, so this lookup holds for any
		// control of the drawn pad.
		var face = _faces[control];

		if (!control.IsAssignable)
		{
			face.BorderBrush = Edge;
			ToolTip.SetTip(face, control.Name + ". Always does this, so it can't play an output.");
			return;
		}

		var outputs = Playable(control, MidiPadService.OutputsOn(control.Address));
		var names = outputs.Select(NameOf).ToList();

		// The border takes the colour of the first playable bound output only; without one, or if
		// its colour can't be parsed, the neutral edge is used.
		if (outputs.Count > 0 && PadLight.TryParseColor(outputs[0].Color, out var r, out var g, out var b))
		{
			_colours[control] = Color.FromRgb(r, g, b);
			face.BorderBrush = new SolidColorBrush(_colours[control]);
		}
		else
		{
			_colours.Remove(control);
			face.BorderBrush = Edge;
		}

		// Three bound outputs named A, B, C show as "A +2". An unbound fader shows its own name,
		// while an unbound pad stays blank.
		if (_labels.TryGetValue(control, out var label))
			label.Text = names.Count switch
			{
				0 => control.Kind == MidiPadControlKind.Fader ? control.Name : "",
				1 => names[0],
				_ => $"{names[0]} +{names.Count - 1}"
			};

		ToolTip.SetTip(face, names.Count == 0
			? control.Name + ": nothing assigned. Click to choose what it plays."
			: control.Name + ": " + string.Join(", ", names) + ". Click to change.");
	}

	private void OpenMenu(MidiPadControl control, Control target, PointerPressedEventArgs e)
	{
		// Handled is set before the null check, so the press never bubbles up to parents.
		e.Handled = true;

		if (_program == null)
			return;

		var flyout = new MenuFlyout();
		// Snapshot of what is bound here when the menu opens; Clear acts on this list even if
		// bindings change before it is clicked.
		var here = MidiPadService.OutputsOn(control.Address);

		if (here.Count > 0)
		{
			var clear = new MenuItem { Header = "Clear" };
			clear.Click += (_, _) =>
			{
				foreach (var output in here)
					_provider.Clear(output);

				RecordingPadService.RaiseBindingsChanged();
				Changed();
			};

			flyout.Items.Add(clear);
			flyout.Items.Add(new Separator());
		}

		// Keeps only devices with at least one output this control can take, so a fader lists
		// analog outputs only.
		var playable = _program.Devices
			.Select(d => (Device: d, Outputs: Playable(control, MidiPadService.OutputsOf(d))))
			.Where(d => d.Outputs.Count > 0)
			.ToList();

		if (playable.Count == 0)
			flyout.Items.Add(new MenuItem
			{
				Header = control.Kind == MidiPadControlKind.Fader ? "No analog outputs to put on a fader" : "No outputs in this project",
				IsEnabled = false
			});

		foreach (var (device, outputs) in playable)
		{
			var entries = outputs
				.Where(o => o is not DMXInfo)
				.Select(o => (object)OutputItem(control, o))
				.ToList();

			// DMX channels are folded into their own submenu, so they don't bury the
			// device's other outputs.
			var dmx = outputs.OfType<DMXInfo>().ToList();

			if (dmx.Count > 0)
			{
				var channels = new MenuItem { Header = "DMX channels" };

				foreach (var output in dmx)
					channels.Items.Add(OutputItem(control, output));

				if (entries.Count > 0)
					entries.Add(new Separator());

				entries.Add(channels);
			}

			// With a single device its outputs go straight at the top level: a submenu
			// would just be a wasted click.
			if (playable.Count == 1)
				foreach (var entry in entries)
					flyout.Items.Add(entry);
			else
			{
				var submenu = new MenuItem { Header = device.FriendlyName };

				foreach (var entry in entries)
					submenu.Items.Add(entry);

				flyout.Items.Add(submenu);
			}
		}

		flyout.ShowAt(target);
	}

	private MenuItem OutputItem(MidiPadControl control, OutputInfo output)
	{
		var binding = RecordingPadService.Describe(output);
		var here = LiveRecordingService.MidiFor(output.RecordKey) == control.Address;
		// Describe is taken to return "—" for an output bound nowhere; otherwise its current
		// binding is shown in the header, e.g. "Strobe   (on Pad 3)".
		var elsewhere = !here && binding != "—" ? "   (on " + binding + ")" : "";

		var item = new MenuItem
		{
			Header = NameOf(output) + elsewhere,
			ToggleType = MenuItemToggleType.CheckBox,
			IsChecked = here
		};

		// The state is read when the item is built, and the menu is rebuilt on each open, so a
		// click unbinds when it was checked and binds to this control when it was not.
		item.Click += (_, _) =>
		{
			if (here)
			{
				_provider.Clear(output);
				RecordingPadService.RaiseBindingsChanged();
			}
			else
			{
				// Setting the record key first means Claim sees the output already pointed at this
				// control's address.
				output.RecordKey = LiveRecordingService.RecordKeyFor(control.Address);
				RecordingPadService.Claim(output, _provider);
			}

			Changed();
		};

		return item;
	}

	private void Changed()
	{
		// Every binding change marks the project unsaved before redrawing.
		WindowUtils.UnsavedChanges = true;
		Refresh();
	}

	/// <summary>
	/// Which outputs belong on this control. A fader takes analog ones only — a
	/// switched output is either on or off, so it would fill as a square wave.
	/// </summary>
	private static List<OutputInfo> Playable(MidiPadControl control, IEnumerable<OutputInfo> outputs) =>
		control.Kind == MidiPadControlKind.Fader
			? outputs.Where(o => o.DisplayType == OutputType.Analog).ToList()
			: outputs.Where(o => o is not DMXInfo).ToList();

	private static string NameOf(OutputInfo output)
	{
		// A blank name falls back to the hardware name; a DMX output adds its slot, e.g. "Dimmer
		// (DMX 12)".
		var name = string.IsNullOrWhiteSpace(output.Name) ? output.HardwareName : output.Name;

		return output is DMXInfo dmx
			? $"{name} (DMX {dmx.Slot})"
			: name;
	}

	private static byte Mix(byte from, byte to, double amount) =>
		(byte)Math.Round(from + (to - from) * amount);

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The blink timer runs only while attached, and stops on detach so it doesn't keep
		// redrawing a control that isn't shown.
		_blink.Start();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		_blink.Stop();
		base.OnDetachedFromVisualTree(e);
	}
}
