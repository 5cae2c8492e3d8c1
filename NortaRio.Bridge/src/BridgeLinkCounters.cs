namespace NortaRio.Bridge;

/// <summary>
/// Link-level counts for one session with a Bridge.
/// </summary>
/// <param name="FramesSent">Wrapper frames written to the Bridge.</param>
/// <param name="FramesReceived">Wrapper frames read whose CRC matched.</param>
/// <param name="CrcErrors">Wrapper frames dropped for a bad CRC.</param>
/// <param name="BusCrcErrors">Bus packets dropped for a bad CRC.</param>
/// <param name="JunkFrames">Runs of bytes that weren't a frame.</param>
/// <param name="Timeouts">Requests the Bridge didn't answer in time.</param>
public sealed record BridgeLinkCounters(
	long FramesSent,
	long FramesReceived,
	long CrcErrors,
	long BusCrcErrors,
	long JunkFrames,
	long Timeouts);
