using System.Buffers.Binary;

namespace NortaRio.Bridge.Protocol;

/// <summary>The verdict of the loopback self-test. See <see cref="WrapperType.SelfTest"/>.</summary>
/// <remarks>
/// The test only means something if <see cref="Sent"/> is not zero - a loop that carried nothing did
/// not fail, it had nothing to succeed at - so <see cref="Passed"/> is false for an empty run rather
/// than vacuously true.
/// </remarks>
public sealed record SelfTestResult(ushort Sent, ushort Heard, ushort Matched, byte[] FirstHeard)
{
    private const int PayloadSize = 1 + 2 + 2 + 2; // status + sent + heard + matched

    /// <summary>
    /// Every sent message must be both heard and matched; an empty run never passes.
    /// </summary>
    public bool Passed => Sent > 0 && Heard == Sent && Matched == Sent;

    public static SelfTestResult? From(WrapperFrame frame)
    {
        if (!frame.IsReply || frame.RequestType != WrapperType.SelfTest)
        {
            return null;
        }
        byte[] payload = frame.Payload;
        // The status and three counts take 7 bytes; anything after them is returned as the first
        // heard data.
        if (payload.Length < PayloadSize || frame.Status != WrapperStatus.Ok)
        {
            return null;
        }
        return new SelfTestResult(
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(3)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(5)),
            payload[7..]);
    }
}
