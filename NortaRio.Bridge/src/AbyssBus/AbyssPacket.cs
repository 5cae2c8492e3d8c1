using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// One packet on the AbyssBus, 222 bytes at full size.
/// </summary>
/// <remarks>
/// <para>
/// Layout is little-endian throughout and the same for every packet:
/// 2-byte type, the data, then the sender's model id and the intended target's as consecutive
/// 64-bit footers, and the CRC32 of everything before it as the last four bytes.
/// </para>
/// <para>
/// The footers let a packet be told apart when several neighbours are connected. A target of 0 means
/// everyone.
/// </para>
/// </remarks>
public sealed class AbyssPacket
{
	/// <summary>
	/// 2 type + 200 data + 8 sender + 8 target + 4 CRC = 222.
	/// </summary>
	public const int Size = 222;
	public const int DataLength = 200;
	public const ulong Broadcast = 0;
	/// <summary>
	/// 2 type + 2 acknowledged type + 20 footer = 24.
	/// </summary>
	public const int AckSize = 24;

	private const int TypeAt = 0;
	private const int DataAt = 2;
	/// <summary>
	/// The footers are found from the end of the packet, so packets shorter than full size still
	/// read correctly.
	/// </summary>
	private const int FooterSize = 20; // sender 8 + target 8 + crc 4

	/// <summary>A type and the footers with no data: anything shorter was cut off.</summary>
	private const int SmallestPacket = 2 + FooterSize;

	private readonly byte[] _raw;

	private AbyssPacket(byte[] raw)
	{
		_raw = raw;
	}

	public AbyssPacketType Type =>
		(AbyssPacketType)BinaryPrimitives.ReadUInt16LittleEndian(_raw.AsSpan(TypeAt));

	/// <summary>
	/// Data is everything between the type and the footers, so a full packet gives 200 bytes and a
	/// compact one gives exactly what it carries.
	/// </summary>
	public ReadOnlyMemory<byte> Data => _raw.AsMemory(DataAt, _raw.Length - SmallestPacket);

	public ulong SenderId =>
		BinaryPrimitives.ReadUInt64LittleEndian(_raw.AsSpan(_raw.Length - FooterSize));

	public ulong TargetId =>
		BinaryPrimitives.ReadUInt64LittleEndian(_raw.AsSpan(_raw.Length - FooterSize + 8));

	public uint Crc =>
		BinaryPrimitives.ReadUInt32LittleEndian(_raw.AsSpan(_raw.Length - 4));

	/// <summary>
	/// The CRC covers the type, the data and both ids, everything except its own four bytes.
	/// </summary>
	public bool IsCrcValid =>
		Crc == BridgeCrc.Compute(_raw.AsSpan(0, _raw.Length - 4));

	/// <summary>
	/// Builds an outgoing packet, filling in the CRC.
	/// </summary>
	/// <param name="targetId"><see cref="Broadcast"/> for a packet anyone may answer.</param>
	public static AbyssPacket Create(
		AbyssPacketType type, ReadOnlySpan<byte> data, ulong senderId, ulong targetId = Broadcast)
	{
		if (data.Length > DataLength)
		{
			throw new ArgumentException($"AbyssBus data is limited to {DataLength} bytes", nameof(data));
		}

		// A full-size packet pads short data with zeros up to 200 bytes, and those zeros are part
		// of the CRC.
		return Build(Size, type, data, senderId, targetId);
	}

	/// <summary>A packet whose data is exactly its length, with nothing of the 200-byte format behind it.</summary>
	public static AbyssPacket CreateCompact(
		AbyssPacketType type, ReadOnlySpan<byte> data, ulong senderId, ulong targetId = Broadcast)
	{
		if (data.Length > DataLength)
		{
			throw new ArgumentException($"AbyssBus data is limited to {DataLength} bytes", nameof(data));
		}

		return Build(2 + data.Length + FooterSize, type, data, senderId, targetId);
	}

	/// <summary>Builds the 24-byte acknowledgement that says one packet was received.</summary>
	public static AbyssPacket CreateAck(
		AbyssPacketType type, AbyssPacketType ackedType, ulong senderId, ulong targetId = Broadcast)
	{
		Span<byte> data = stackalloc byte[2];
		BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)ackedType);
		return Build(AckSize, type, data, senderId, targetId);
	}

	private static AbyssPacket Build(
		int size, AbyssPacketType type, ReadOnlySpan<byte> data, ulong senderId, ulong targetId)
	{
		byte[] raw = new byte[size];
		BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(TypeAt), (ushort)type);
		data.CopyTo(raw.AsSpan(DataAt));
		BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(size - FooterSize), senderId);
		BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(size - FooterSize + 8), targetId);
		BinaryPrimitives.WriteUInt32LittleEndian(
			raw.AsSpan(size - 4), BridgeCrc.Compute(raw.AsSpan(0, size - 4)));
		return new AbyssPacket(raw);
	}

	/// <summary>
	/// Parses a received packet of any length from one with no data up to full size.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<byte> raw, [NotNullWhen(true)] out AbyssPacket? packet)
	{
		// The bytes are copied, so the packet does not change if the caller reuses its buffer.
		packet = raw.Length is >= SmallestPacket and <= Size ? new AbyssPacket(raw.ToArray()) : null;
		return packet is not null;
	}

	public ReadOnlySpan<byte> AsSpan() => _raw;
}
