using System.Text;
using NortaRio.Bridge.Protocol;
using Xunit;

namespace NortaRio.Bridge.Tests.Protocol;

/// <summary>
/// The same CRC the bridge's own receiver computes over what came out of this library — a bridge
/// flashes memory that already failed its check.
/// </summary>
public class BridgeCrcTests
{
   [Fact]
   public void MatchesTheStandardCheckValue() =>
      Assert.Equal(expected: 0xCBF43926u, BridgeCrc.Compute(Encoding.ASCII.GetBytes("123456789")));

   [Fact]
   public void MatchesTheFirmwareImplementation()
   {
      var random = new Random(Seed: 7);
      byte[] buffer = new byte[500];

      // Every alignment of the slicing loop.
      for (int length = 0; length < 64; length++)
      {
         // Fresh random bytes each round, from a fixed seed so a failure reproduces.
         random.NextBytes(buffer);
         Assert.Equal(FirmwareCrc32(buffer.AsSpan(start: 0, length)),
            BridgeCrc.Compute(buffer.AsSpan(start: 0, length)));
      }
   }

   /// <summary>
   /// The bridge's own <c>crc32()</c> from <c>3rdparty/abyss/proto.c</c>.
   /// </summary>
   private static uint FirmwareCrc32(ReadOnlySpan<byte> data)
   {
      // Bitwise reflected CRC-32: initial value all ones, polynomial 0xEDB88320, final inversion.
      uint crc = 0xFFFFFFFFu;
      foreach (byte b in data)
      {
         crc ^= b;
         for (int k = 0; k < 8; k++)
            crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(long)(crc & 1u));
      }

      return ~crc;
   }
}
