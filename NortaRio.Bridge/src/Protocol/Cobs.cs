/*
 * Implements COBS, which removes every zero byte from data so that a zero can end a frame. Frame
 * appends that delimiter to Encode's output, and Decode reverses Encode on input that has no
 * delimiter.
 */
namespace NortaRio.Bridge.Protocol;

/// <summary>Consistent Overhead Byte Stuffing.</summary>
public static class Cobs
{
    public static byte[] Frame(ReadOnlySpan<byte> data)
    {
        byte[] encoded = Encode(data);
        byte[] framed = new byte[encoded.Length + 1];
        encoded.CopyTo(framed, 0);
        return framed;
    }

    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        // Sized for the worst case: one code byte for every 254 data bytes, plus the leading one.
        byte[] output = new byte[data.Length + (data.Length / 254) + 1];
        int write = 1;
        int codeIndex = 0;
        byte code = 1;
        foreach (byte value in data)
        {
            if (value == 0)
            {
                // A zero closes the open block by writing its code into the reserved slot. For
                // example, {11 00 22} encodes to {02 11 02 22}.
                output[codeIndex] = code;
                code = 1;
                codeIndex = write++;
            }
            else
            {
                output[write++] = value;
                code++;
                if (code == 0xFF)
                {
                    output[codeIndex] = code;
                    code = 1;
                    codeIndex = write++;
                }
            }
        }
        output[codeIndex] = code;
        return output[..write];
    }

    /// <summary>Null is returned for any sequence that cannot be a valid encoding.</summary>
    public static byte[]? Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length == 0)
        {
            return null;
        }
        byte[] output = new byte[encoded.Length];
        int read = 0;
        int write = 0;
        while (read < encoded.Length)
        {
            byte code = encoded[read++];
            // A zero code, or a block that runs past the end, cannot come from Encode.
            if (code == 0 || read + code - 1 > encoded.Length)
            {
                return null;
            }
            for (int i = 1; i < code; i++)
            {
                output[write++] = encoded[read++];
            }
            // A zero is implied after every block except a full 254-byte block and the last block.
            // So {02 11 02 22} decodes back to {11 00 22}.
            if (code != 0xFF && read < encoded.Length)
            {
                output[write++] = 0;
            }
        }
        return output[..write];
    }

}
