using NortaRio.Bridge.AbyssBus;

namespace NortaRio.Bridge;

/// <summary>
/// A device heard on the AbyssBus, by its bus id.
/// </summary>
/// <param name="Id">The device's bus id.</param>
public sealed record BusDevice(ulong Id)
{
	/// <summary>What the device said it is, once it has sent a Boot or PollResponse.</summary>
	public ModelInfo? Model { get; init; }

	public DateTimeOffset FirstSeen { get; init; }

	public DateTimeOffset LastSeen { get; init; }

	/// <summary>The type of the last packet heard from the device.</summary>
	public AbyssPacketType LastPacketType { get; init; }

	/// <summary>How many packets have been heard from the device.</summary>
	public int PacketCount { get; init; }
}
