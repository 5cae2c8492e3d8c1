using System;
using System.Collections.Generic;
using Avalonia.Controls;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Tools;

// what the studio offers a tool while it is open
public interface IToolHost
{
	// the studio window, so a tool can open its own windows relative to it
	Window Owner { get; }

	// the currently active program
	AbyssProgram Program { get; }

	// the sound containers a tool can write audio into
	IReadOnlyList<AudioTarget> AudioTargets { get; }

	// the target the timeline is currently showing
	AudioTarget CurrentAudioTarget { get; }

	// fired when the active program changes
	event Action<string> ProgramChanged;

	// the time under the timeline's aiming position, or nothing at all
	double? CursorSeconds { get; }

	// fired when the aiming position moves
	event Action<double> CursorMoved;

	// moves the timeline's aiming position - in seconds
	void MoveCursor( double seconds );

	// stops the timeline's preview, if anything is playing
	void StopPlayback();

	// replaces a sound container's mp3, optionally together with its sound project
	void ApplyAudio( AudioTarget target, byte[] mp3, SoundProjectData soundProject = null );

	// the recording targets an editor may open
	IReadOnlyList<DmxTarget> DmxTargets { get; }

	// the target whose recording is on the timeline
	DmxTarget CurrentDmxTarget { get; }

	// fired when the shown recording changes, so an editor can follow along
	event Action<RecordingInfo> RecordingShown;

	// moves the shared timeline to the given recording
	void ShowRecording( RecordingInfo recording );

	// sets the recording length an edit needs
	void SetRecordingLength( DmxTarget target, int finalFrame );

	// index of the entry the timeline is showing for one recording
	int VariationShownFor( IDeviceProgram device, RecordingInfo recording );

	// an edit has been applied to the given target
	void DmxChanged( DmxTarget target );
}
