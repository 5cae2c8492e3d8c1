using NortaRio.Bridge.Transports;
using Serilog;

namespace NortaRio.Bridge;

/// <summary>
/// Settings for an <see cref="AbyssBridgeService"/>.
/// </summary>
public sealed class AbyssBridgeServiceOptions
{
	/// <summary>Where the service logs. Silent unless given.</summary>
	public ILogger Logger { get; init; } = Serilog.Core.Logger.None;

	/// <summary>The transports to use. Null uses <see cref="DefaultTransportProviders"/>; a list replaces them.</summary>
	public IReadOnlyList<IBridgeTransportProvider>? TransportProviders { get; init; }

	/// <summary>How many PINGs a handshake sends before giving up.</summary>
	public int HandshakeAttempts { get; init; } = 3;

	/// <summary>How long each handshake PING waits for its reply.</summary>
	public TimeSpan HandshakeReplyTimeout { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>How long an ordinary request waits for the Bridge's reply.</summary>
	public TimeSpan ReplyTimeout { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>How long a SELFTEST waits for its reply.</summary>
	public TimeSpan SelfTestTimeout { get; init; } = TimeSpan.FromSeconds(10);

	/// <summary>How long a bus packet waits for its device's ACK when the caller names no time.</summary>
	public TimeSpan DefaultAckTimeout { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>How long a discovery PING waits on a serial port that might be a Bridge.</summary>
	public TimeSpan SerialProbeTimeout { get; init; } = TimeSpan.FromMilliseconds(500);

	/// <summary>After a request times out, how long a late reply gets to land before the next request goes.</summary>
	public TimeSpan LateReplyGrace { get; init; } = TimeSpan.FromMilliseconds(100);

	/// <summary>How long an unfinished frame may sit before its bytes are reported as junk.</summary>
	public TimeSpan StaleBytesAge { get; init; } = TimeSpan.FromMilliseconds(500);
}
