using System;

namespace NortaRio.Tools.Common;

// the timeline surface a tool can drive
public interface ITimelineView
{
	// zoom and scroll of the ruler
	double PixelsPerSecond { get; }
	/// <summary>
	/// Measured in seconds along the ruler, the same unit as Playhead and the values passed to
	/// ScrollBy.
	/// </summary>
	double ScrollSeconds { get; }

	// the track position in seconds, and an optional aiming marker over it
	double Playhead { get; set; }
	double? HoverTime { get; set; }

	// the extent of the loaded track in seconds
	double ProgramSeconds { get; }

	// position conversions for laying tool content over the ruler
	double TimeToX( double seconds );
	/// <summary>
	/// The inverse of TimeToX for the current zoom and scroll.
	/// </summary>
	double XToTime( double x );

	// snaps the given time for the track cursor
	double SnapPlayhead( double seconds );

	/// <summary>
	/// Halts the track's preview.
	/// </summary>
	void Stop();

	// the ruler's zoom and pan
	void ZoomAround( double factor, double anchorX );
	void ScrollBy( double seconds );

	// fired when the view of the ruler changed
	event Action ViewChanged;

	// fired when the shown track itself changed
	event Action ProjectChanged;
}
