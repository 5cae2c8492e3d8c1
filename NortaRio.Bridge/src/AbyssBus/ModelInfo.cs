using System.Buffers.Binary;
using System.Text;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// The 58-byte header of a model-information reply summarising a connected Abyss device.
/// </summary>
/// <param name="BusVersion">AbyssBus protocol version.</param>
/// <param name="DeviceType">Device class, e.g. <see cref="DeviceTypePropController"/>.</param>
/// <param name="ModelNumber">Model number.</param>
/// <param name="FirmwareVersion">Firmware version.</param>
/// <param name="Outputs">Number of output groups.</param>
/// <param name="Inputs">Number of input groups.</param>
/// <param name="Fps">Maximum frame rate.</param>
/// <param name="HasDmx">Whether the device has DMX support.</param>
/// <param name="DmxChannels">Number of DMX channels.</param>
/// <param name="HasSdCard">Whether the device has an SD card slot.</param>
/// <param name="HasSound">Whether the device has sound support.</param>
public sealed record ModelInfo(
    byte BusVersion,
    byte DeviceType,
    ushort ModelNumber,
    byte FirmwareVersion,
    byte Outputs,
    byte Inputs,
    byte Fps,
    bool HasDmx,
    ushort DmxChannels,
    bool HasSdCard,
    bool HasSound)
{
    /// <summary>Size in bytes of the fixed part of a model-information reply; the name length byte follows it.</summary>
    public const int DataSize = 58;
    /// <summary>Maximum bytes of the name.</summary>
    public const int MaxNameBytes = 64;

    /// <summary>Device type code of a PropController device.</summary>
    public const byte DeviceTypePropController = 1;

    /// <summary>Byte count of the fields every reply carries.</summary>
    private const int FieldCount = 13;

    /// <summary>Offset of the 2-byte unsigned maximum variation count.</summary>
    private const int MaxVariationsAt = 13;

    /// <summary>Device name, or an empty string when the reply carries none.</summary>
    public string Name { get; init; } = "";

    /// <summary>The maximum variation count, or 0 when the reply predates the field.</summary>
    public ushort MaxVariations { get; init; }

    /// <summary>Parses a model-information reply payload.</summary>
    /// <returns>
    /// The parsed data, or <see langword="null" /> when there aren't enough bytes for the pre-variation
    /// fields.
    /// </returns>
    public static ModelInfo? Parse(ReadOnlySpan<byte> data)
    {
        // Replies shorter than the 13 fixed bytes at offsets 0 to 12 are rejected; anything longer
        // parses, with later fields falling back to defaults.
        if (data.Length < FieldCount)
        {
            return null;
        }

        var variations = (ushort)0;
        // The variation count occupies bytes 13 and 14, so a reply of exactly 13 or 14 bytes keeps
        // it at 0 rather than reading past the end.
        if (data.Length >= MaxVariationsAt + sizeof(ushort))
        {
            variations = BinaryPrimitives.ReadUInt16LittleEndian(data[MaxVariationsAt..]);
        }

        return new ModelInfo(
            data[0],
            data[1],
            BinaryPrimitives.ReadUInt16LittleEndian(data[2..]),
            data[4],
            data[5],
            data[6],
            data[7],
            data[8] != 0,
            BinaryPrimitives.ReadUInt16LittleEndian(data[9..]),
            data[11] != 0,
            data[12] != 0)
        {
            Name = ReadName(data),
            MaxVariations = variations,
        };
    }

    /// <summary>Reads the name, or an empty string when the reply carries none.</summary>
    private static string ReadName(ReadOnlySpan<byte> data)
    {
        // The name length byte sits at offset 58, so a reply of 58 bytes or fewer carries no name.
        if (data.Length <= DataSize)
        {
            return "";
        }

        // The length is the smallest of the stated byte, 64, and the bytes actually present; for
        // example a stated 40 with only 20 following bytes reads 20.
        var length = Math.Min(Math.Min((int)data[DataSize], MaxNameBytes), data.Length - DataSize - 1);
        // A name cut off mid-character decodes to trailing replacement characters, which are trimmed.
        return Encoding.UTF8.GetString(data.Slice(DataSize + 1, length)).TrimEnd('�').Trim();
    }

    /// <summary>Serialises to the device wire format, followed by the name length and the name.</summary>
    public byte[] ToData()
    {
        // Truncating to 64 bytes can split a multi-byte character; the parser trims the resulting
        // replacement characters.
        var nameBytes = Encoding.UTF8.GetBytes(Name);
        if (nameBytes.Length > MaxNameBytes)
        {
            Array.Resize(ref nameBytes, MaxNameBytes);
        }

        // Bytes 15 to 57 are left zero; the layout is 58 fixed bytes, one length byte, then the
        // name.
        var data = new byte[DataSize + 1 + nameBytes.Length];
        // The length fits in a byte because it is capped at 64 above.
        data[DataSize] = (byte)nameBytes.Length;
        nameBytes.CopyTo(data, DataSize + 1);
        data[0] = BusVersion;
        data[1] = DeviceType;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), ModelNumber);
        data[4] = FirmwareVersion;
        data[5] = Outputs;
        data[6] = Inputs;
        data[7] = Fps;
        data[8] = HasDmx ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(9), DmxChannels);
        data[11] = HasSdCard ? (byte)1 : (byte)0;
        data[12] = HasSound ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(MaxVariationsAt), MaxVariations);
        return data;
    }
}
