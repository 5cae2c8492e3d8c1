using System.IO.Hashing;

namespace NortaRio.Bridge.Protocol
{
    /// <summary>
    /// The CRC-32 used by the bridge protocol.
    /// </summary>
    /// <remarks>
    /// Plain CRC-32: polynomial 0x04C11DB7 reflected (0xEDB88320), initial value 0xFFFFFFFF, final
    /// inversion. That is <see cref="Crc32"/>.
    /// </remarks>
    public static class BridgeCrc
    {
        /// <summary>The CRC of <paramref name="data"/>, as an unsigned 32-bit integer.</summary>
        public static uint Compute(ReadOnlySpan<byte> data) => Crc32.HashToUInt32(data);
    }
}
