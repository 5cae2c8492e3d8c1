using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Controls;
using NortaRio.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaRio.Services;

/// <summary>
/// A window-level tab a provider contributes to the recording pad. <c>OpenFirst</c> decides whether
/// the tab should be the one shown first.
/// </summary>
public sealed record RecordingPadTab(string Header, Control Content, Func<bool> OpenFirst);

/// <summary>
/// One <i>Learn</i> of one output, shared by every provider listening for it.
/// </summary>
public sealed class OutputAssignment(OutputInfo output, Control anchor, Action done, Action<string> hint)
{
	/// <summary>Cleared once the assignment has finished or listening stopped, so nothing more is caught.</summary>
	public bool IsOpen { get; internal set; } = true;

	public OutputInfo Output { get; } = output;

	/// <summary>The control the assignment was started from.</summary>
	public Control Anchor { get; } = anchor;

	/// <summary>Records that <i>by</i> now holds the output's binding, clearing the others.</summary>
	public void Assigned(IOutputControlProvider by)
	{
		// Once finished, later inputs from any provider are ignored, so only the first input
		// binds.
		if (!IsOpen)
		{
			return;
		}
		RecordingPadService.Claim(Output, by);
		Finish();
	}

	public void Cleared()
	{
		if (!IsOpen)
		{
			return;
		}
		RecordingPadService.Clear(Output);
		Finish();
	}

	/// <summary>Shows a hint for an input that could not be bound.</summary>
	public void Hint(string text)
	{
		if (IsOpen)
		{
			Hint_(text);
		}
	}

	private void Finish()
	{
		// Stops listening before calling done, so done never sees listeners still attached.
		RecordingPadService.StopListening(this);
		done();
	}

	private readonly Action<string> hint_ = hint;
	private void Hint_(string text) => hint_(text);
}

/// <summary>Binds an output to a key on the window, stored as the <see cref="Key"/> name.</summary>
public sealed class KeyboardControlProvider : IOutputControlProvider
{
	public string Name => "Keyboard";
	public string Prompt => "key";
	public bool CanAssign => true;

	/// <summary>The output's record key as a key label, or nothing if it is not a key.</summary>
	public string Describe(OutputInfo output)
	{
		// Null means this provider has no binding to show; the aggregate Describe drops it.
		if (LiveRecordingService.KeyFor(output.RecordKey) is not { } key)
		{
			return null;
		}
		return $"Key {LiveRecordingService.Label(key)}";
	}

	public void Clear(OutputInfo output)
	{
		// Another veto's key is their business.
		if (LiveRecordingService.MidiFor(output.RecordKey) is null)
		{
			output.RecordKey = "";
		}
	}

	public IDisposable Listen(OutputAssignment assignment)
	{
		var window = TopLevel.GetTopLevel(assignment.Anchor);
		if (window == null)
		{
			return System.Reactive.Disposables.Disposable.Empty;
		}
		// Space and R are reserved for play and record, and Backspace, Escape and Delete clear the
		// binding; any other key becomes the binding.
		EventHandler<Avalonia.Input.KeyEventArgs> onKeyDown = (_, e) =>
		{
			if (e.Key == Key.Space)
			{
				assignment.Hint("space always plays");
			}
			else if (e.Key == Key.R)
			{
				assignment.Hint("R always records");
			}
			else if (e.Key is Key.Back or Key.Escape or Key.Delete)
			{
				assignment.Cleared();
			}
			else
			{
				assignment.Output.RecordKey = e.Key.ToString();
				assignment.Assigned(this);
			}
			// Every key is swallowed while listening so it does not also trigger window shortcuts.
			e.Handled = true;
		};
		// Tunnel routing catches the key at the window before focused controls can handle it.
		window.AddHandler(InputElement.KeyDownEvent, onKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		return System.Reactive.Disposables.Disposable.Create(() =>
			window.RemoveHandler(InputElement.KeyDownEvent, onKeyDown));
	}

	public RecordingPadTab CreateTab(AbyssProgram program) => null;
}

/// <summary>Binds an output to a control on a connected MIDI pad.</summary>
public sealed class MidiControlProvider : IOutputControlProvider
{
	/// <summary>
	/// Each instance subscribes and never unsubscribes, so a second instance raises BindingsChanged
	/// twice per connection change.
	/// </summary>
	public MidiControlProvider() => MidiPadService.ConnectionChanged += RecordingPadService.RaiseBindingsChanged;

	public string Name => "MIDI pad";
	public string Prompt => "pad";
	public bool CanAssign => MidiPadService.Connected != null;

	public string Describe(OutputInfo output) =>
		LiveRecordingService.MidiFor(output.RecordKey) is null ? null : MidiPadService.Label(output.RecordKey);

	public void Clear(OutputInfo output)
	{
		// Another device's key is not for this provider to delete.
		if (LiveRecordingService.MidiFor(output.RecordKey) is not null)
		{
			output.RecordKey = "";
		}
	}

	public IDisposable Listen(OutputAssignment assignment)
	{
		Func<MidiAddress, bool> learn = address =>
		{
			// A fader can bind only to a Double output; false tells the pad service the press was
			// not taken.
			if (address.Kind == MidiAddressKind.Control && assignment.Output.DisplayType is not OutputType.Analog)
			{
				assignment.Hint("faders are analog only");
				return false;
			}
			assignment.Output.RecordKey = LiveRecordingService.RecordKeyFor(address);
			assignment.Assigned(this);
			return true;
		};
		// Only one learn capture exists at a time, so this replaces any other listener's.
		MidiPadService.Learn = learn;
		return System.Reactive.Disposables.Disposable.Create(() =>
		{
			// Only if still ours - a later panel may have taken the capture over already.
			if (MidiPadService.Learn == learn)
			{
				MidiPadService.Learn = null;
			}
		});
	}

	public RecordingPadTab CreateTab(AbyssProgram program) =>
		new("MIDI Pad", new MidiPadTab(program, this), () => MidiPadService.Connected != null);
}

/// <summary>The recording pad's providers and the bindings they share.</summary>
public static class RecordingPadService
{
	private static readonly List<IOutputControlProvider> _providers = [];
	private static List<IDisposable> _listeners = [];
	private static OutputAssignment _listening;
	public static IReadOnlyList<IOutputControlProvider> Providers => _providers;
	public static event Action BindingsChanged;

	public static void Register(IOutputControlProvider provider)
	{
		// Registering the same provider again is ignored, so nothing is listed or cleared twice.
		if (_providers.Contains(provider))
		{
			return;
		}
		_providers.Add(provider);
		BindingsChanged?.Invoke();
	}

	/// <summary>How every provider describes <i>output</i>'s binding, or a dash when none does.</summary>
	public static string Describe(OutputInfo output)
	{
		var bindings = _providers
			.Select(p => p.Describe(output))
			.OfType<string>()
			.ToList();

		return bindings.Count == 0 ? "—" : string.Join(" · ", bindings);
	}

	/// <summary>What the panel tells somebody to press, built from the providers that can assign.</summary>
	public static string Prompt
	{
		get
		{
			// Example: prompts "key" and "pad" give "press a key or pad…"; three give "press a a,
			// b or c…".
			var vetoes = _providers.Where(p => p.CanAssign).Select(p => p.Prompt).ToList();
			return vetoes.Count switch
			{
				0 => "nothing to press",
				1 => $"press a {vetoes[0]}…",
				_ => $"press a {(string.Join(", ", vetoes[..^1]))} or {vetoes[^1]}…",
			};
		}
	}

	/// <summary>Starts every provider listening for <i>assignment</i>, stopping the previous one.</summary>
	public static void Listen(OutputAssignment assignment)
	{
		// Closes the previous assignment first so two Learns never bind at once.
		StopListening();
		_listening = assignment;
		_listeners = _providers.Select(p => p.Listen(assignment)).ToList();
	}

	public static void StopListening(OutputAssignment assignment = null)
	{
		// With an argument, only that assignment is stopped; a stale one finishing late leaves the
		// current one alone.
		if (_listening == null
			|| (assignment != null && !ReferenceEquals(assignment, _listening)))
		{
			return;
		}
		// Marked closed before disposing so inputs during teardown are ignored.
		_listening.IsOpen = false;
		_listening = null;
		foreach (var listener in _listeners)
		{
			listener.Dispose();
		}
		_listeners = [];
	}

	/// <summary>Clears <i>output</i>'s every other binding, then reports.</summary>
	public static void Claim(OutputInfo output, IOutputControlProvider by)
	{
		// Every provider except the winner clears, leaving the output with one binding.
		foreach (var provider in _providers)
		{
			if (!ReferenceEquals(provider, by))
			{
				provider.Clear(output);
			}
		}
		BindingsChanged?.Invoke();
	}

	public static void Clear(OutputInfo output)
	{
		foreach (var provider in _providers)
		{
			provider.Clear(output);
		}
		BindingsChanged?.Invoke();
	}

	public static void RaiseBindingsChanged() => BindingsChanged?.Invoke();

	private static RecordingPadDialog dialog;
	public static void Open(Avalonia.Controls.Window owner, AbyssProgram program, bool isPlaying)
	{
		// Only one recording pad dialog exists; a second open brings it to the front.
		if (dialog != null)
		{
			dialog.Activate();
			return;
		}
		dialog = new RecordingPadDialog(program, isPlaying);
		// Closing ends any Learn in progress so no window keeps a key handler.
		dialog.Closed += (_, _) =>
		{
			StopListening();
			dialog = null;
		};
		dialog.Show(owner);
	}
}
