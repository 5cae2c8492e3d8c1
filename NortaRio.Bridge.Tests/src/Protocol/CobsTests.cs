/*
 * Checks the Cobs encoder and decoder. Round trips are tested for empty input, for runs of nonzero
 * bytes around the block-size limits, for all-zero data and for seeded random data. The encoded
 * output must hold no zero, Frame must add exactly one trailing delimiter, the largest wrapper
 * frame must fit the firmware buffer, and malformed input must decode to null.
 */
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Tests.Protocol;

public class CobsTests
{
    [Fact]
    public void EmptyInputRoundTrips()
    {
        byte[] encoded = Cobs.Encode(ReadOnlySpan<byte>.Empty);
        byte[]? decoded = Cobs.Decode(encoded);

        // Empty input still needs one code byte, and code 1 means no data bytes follow.
        Assert.Equal(new byte[] { 1 }, encoded);
        Assert.NotNull(decoded);
        Assert.Empty(decoded);
    }

    /// <summary>
    /// COBS blocks hold at most 254 nonzero bytes, so 253, 254, 255 and 508 test lengths on and
    /// around one and two full blocks.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(253)]
    [InlineData(254)]
    [InlineData(255)]
    [InlineData(508)]
    [InlineData(222)]
    public void NonZeroRunsRoundTrip(int length)
    {
        byte[] data = new byte[length];

        for(int i = 0; i < length; i++)
            data[i] = (byte)((i % 255) + 1);

        byte[]? decoded = Cobs.Decode(Cobs.Encode(data));

        Assert.Equal(data, decoded);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(300)]
    public void AllZeroesRoundTrip(int length)
    {
        byte[] data = new byte[length];

        byte[]? decoded = Cobs.Decode(Cobs.Encode(data));

        Assert.Equal(data, decoded);
    }

    [Fact]
    public void MixedDataRoundTrips()
    {
        Random random = new(1234);
        byte[] data = new byte[1000];

        random.NextBytes(data);

        byte[]? decoded = Cobs.Decode(Cobs.Encode(data));

        Assert.Equal(data, decoded);
    }

    [Fact]
    public void EncodedDataNeverContainsZero()
    {
        Random random = new(99);
        byte[] data = new byte[600];

        random.NextBytes(data);

        Assert.DoesNotContain((byte)0, Cobs.Encode(data));
    }

    [Fact]
    public void FrameEndsWithExactlyOneDelimiter()
    {
        byte[] frame = Cobs.Frame(new byte[] { 1, 0, 2 });

        Assert.Equal(0, frame[^1]);
        Assert.DoesNotContain((byte)0, frame[..^1]);
    }

    [Fact]
    public void MaximumWrapperFrameStaysWithinTheFirmwareBuffer()
    {
        // 261 zero bytes encode to 262 bytes, one code byte per zero plus the last. The delimiter
        // makes 263, within the 264-byte limit.
        byte[] frame = Cobs.Frame(new byte[261]);

        Assert.True(frame.Length <= 264);
    }

    [Fact]
    public void DecodeRejectsBadInput()
    {
        Assert.Null(Cobs.Decode(ReadOnlySpan<byte>.Empty));
        Assert.Null(Cobs.Decode(new byte[] { 0 }));
        // The inputs are: no code byte at all, a zero where a code byte belongs, and a code of 5
        // that promises four data bytes when only one follows.
        Assert.Null(Cobs.Decode(new byte[] { 5, 1 }));
    }
}
