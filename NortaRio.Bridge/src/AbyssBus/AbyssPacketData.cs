using System.Buffers.Binary;
using System.Text;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// Builds the payload of each <see cref="AbyssPacketType"/> the card understands.
/// </summary>
public static class AbyssPacketData
{
	/// <summary>The offset and length in front of a file chunk.</summary>
	private const int FileChunkHeader = 5;

	/// <summary>The offset and covered length in front of a run-length encoded chunk.</summary>
	private const int RleChunkHeader = 6;

	/// <summary>The most length and value pairs one run-length encoded chunk holds.</summary>
	private const int MaxRlePairs = 97;

	public static byte[] FileStart(string path) => Path(path);

	public static byte[] FileVerify(string path, int size, uint crc)
	{
		byte[] pathBytes = Path(path);
		// Size and CRC come first, at fixed offsets, with the path after them.
		byte[] data = new byte[8 + pathBytes.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)size);
		BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), crc);
		pathBytes.CopyTo(data, 8);
		return data;
	}

	public static byte[] FileUnstage(string path) => Path(path);

	/// <summary>
	/// A path in ASCII with its NUL terminator, as every file packet carries it.
	/// </summary>
	private static byte[] Path(string path)
	{
		// Characters outside ASCII do not survive this encoding; the card gets one byte per
		// character.
		byte[] encoded = Encoding.ASCII.GetBytes(path);
		int at = 0;
		byte[] data = new byte[1 + encoded.Length];
		encoded.AsSpan().CopyTo(data.AsSpan(at, encoded.Length));
		at += encoded.Length;
		data[at] = 0;

		return data;
	}

	public static byte[] FileBytes(uint offset, ReadOnlySpan<byte> chunk)
	{
		if (chunk.Length > MaxFileChunk)
		{
			throw new ArgumentException($"File chunks are limited to {MaxFileChunk} bytes", nameof(chunk));
		}

		byte[] data = new byte[FileChunkHeader + chunk.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(data, offset);
		// The length fits in one byte because MaxFileChunk is 195.
		data[4] = (byte)chunk.Length;
		chunk.CopyTo(data.AsSpan(FileChunkHeader));
		return data;
	}

	/// <summary>The most file bytes one packet carries after its offset and length.</summary>
	public const int MaxFileChunk = AbyssPacket.DataLength - FileChunkHeader;

	public static byte[] FileStreamRle(uint offset, ReadOnlySpan<byte> rest, out int covered)
	{
		List<byte> pairs = new(AbyssPacket.DataLength - RleChunkHeader);
		covered = 0;
		// 97 pairs are 194 bytes, which with the 6-byte header fit inside the 200 data bytes.
		while (covered < rest.Length && pairs.Count / 2 < MaxRlePairs)
		{
			byte value = rest[covered];
			int length = 1;
			// A run stops at 255 so its length fits in one byte; 300 equal bytes become two pairs,
			// 255 and 45.
			while (length < byte.MaxValue && covered + length < rest.Length && rest[covered + length] == value)
			{
				length++;
			}

			pairs.Add((byte)length);
			pairs.Add(value);
			covered += length;
		}

		byte[] data = new byte[RleChunkHeader + pairs.Count];
		BinaryPrimitives.WriteUInt32LittleEndian(data, offset);
		// At most 97 × 255 = 24,735 bytes are covered, which fits in 16 bits.
		BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), (ushort)covered);
		pairs.CopyTo(data, RleChunkHeader);
		return data;
	}

	public static byte[] Trigger(byte input, uint preDelayTicks, ushort? variation = null)
	{
		// The variation is optional on the wire, so without it the payload is five bytes long.
		byte[] data = new byte[variation is null ? 5 : 7];
		data[0] = input;
		BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), preDelayTicks);
		if (variation is not null)
		{
			BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(5), variation.Value);
		}

		return data;
	}

	public static byte[] PruneVariations(string folder, int keep, bool soundsToo)
	{
		byte[] folderBytes = Path(folder);
		byte[] data = new byte[3 + folderBytes.Length];
		// Only the low 16 bits of keep are sent.
		BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)keep);
		data[2] = soundsToo ? PruneSoundsToo : (byte)0;
		folderBytes.CopyTo(data, 3);
		return data;
	}

	public const byte PruneSoundsToo = 1;
}
