/*
 * Tests a staged transfer by scripting the controller: AutoAck hooks every outgoing Abyss frame,
 * records the parsed packet, and answers it with an unsolicited Ack or BadAck. Each test then
 * reads the recorded packets after the transfer finishes. It checks the order of the steps, the
 * paths rewritten under "_STAGE/", the size and CRC in a staged check, retries after a refused
 * check, and the layout of a prune request.
 */
using System.Buffers.Binary;
using System.Text;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.AbyssBus;

/// <summary>
/// Sending into the controller's stage folder instead of straight onto the card.
/// Nothing is moved out of the stage until every file has been written there
/// and every one of them has been checked.
/// </summary>
public class StagedTransferTests
{
    /// <summary>
    /// The same id starts each transfer and goes into every fake ack that AutoAck sends back.
    /// </summary>
    private const ulong ControllerId = 0x1E5E_0800_0000_0001UL;

    /// <summary>
    /// Records every packet sent in a directory or stage transfer, replies to a
    /// plain directory transfer, and then answers each packet as completed, or
    /// as already in the folder when <paramref name="reject"/> says so or the
    /// packet asks whether a file is already on the card.
    /// </summary>
    private static List<AbyssPacket> AutoAck(ScriptedTransport transport, Func<AbyssPacket, bool>? reject = null)
    {
        var sent = new List<AbyssPacket>();
        // The handler runs once for each outgoing frame, so one call to AutoAck scripts the whole
        // conversation for the test.
        transport.FrameSent += frame =>
        {
            bool isStage = frame.RequestType == WrapperType.AbyssQuiet;
            if (frame.RequestType != WrapperType.Abyss && !isStage)
            {
                return;
            }

            // Payloads that don't parse as a packet are neither recorded nor answered.
            if (!AbyssPacket.TryParse(frame.Payload, out AbyssPacket packet))
            {
                return;
            }
            // The lock keeps adds to the shared list from overlapping if frames are sent from more
            // than one thread.
            lock (sent) sent.Add(packet);

            if (!isStage)
            {
                // Only plain directory frames get this one zero byte as a direct reply; stage
                // frames get nothing but the unsolicited ack below.
                transport.ReplyWith(WrapperType.Abyss, new byte[1]);
            }

            // A check that asks the card first is always refused, so in the first test each file
            // goes on to be written rather than skipped.
            bool refused = (reject?.Invoke(packet) ?? false) || AsksIfAlreadyThere(packet);
            AbyssPacketType fate = refused ? AbyssPacketType.BadAck
                                           : AbyssPacketType.Ack;
            transport.SendUnsolicited(WrapperType.Abyss,
                AbyssPacket.CreateAck(fate, packet.Type, ControllerId, 0).AsSpan().ToArray());
        };
        return sent;
    }

    private static bool AsksIfAlreadyThere(AbyssPacket packet)
        => packet.Type == AbyssPacketType.FileVerify && !IsStagedCheck(packet);

    private static bool IsStagedCheck(AbyssPacket packet)
        => packet.Type == AbyssPacketType.FileVerify && PathIn(packet, 8).StartsWith("_STAGE/");

    /// <summary>The path within <paramref name="packet"/>, which by then is a NUL-terminated string.</summary>
    private static string PathIn(AbyssPacket packet, int from = 0)
    {
        ReadOnlySpan<byte> data = packet.Data.Span[from..];
        // If there is no NUL, IndexOf gives -1, and the range then throws instead of returning a
        // path.
        return Encoding.ASCII.GetString(data[..data.IndexOf((byte)0)]);
    }

    private static async Task SendAsync(AbyssBridgeService service, params (string Path, byte[] Contents)[] files)
    {
        // The order matters: begin once, send each file asking the card first, then unstage
        // everything in one final step.
        var transfer = await AbyssStagedTransfer.BeginAsync(service, ControllerId);
        foreach ((string path, byte[] contents) in files)
        {
            await transfer.SendAsync(path, contents, progress: null, askCardFirst: true);
        }
        await transfer.UnstageAllAsync();
    }

    [Fact]
    public async Task NothingIsUnstagedUntilEveryFileHasBeenChecked()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        List<AbyssPacket> sent = AutoAck(transport);

        await SendAsync(service,
            ("CONFIG.PC8", new byte[10]),
            ("IN1/000.mp3", new byte[10]));

        // Every file is written and checked before either of them is unstaged.
        List<AbyssPacketType> types = sent.Select(p => p.Type).Where(t => t != AbyssPacketType.FileCreateEnd).ToList();
        // For each file the expected order is: card check, create, stream position, bytes, staged
        // check. Both unstages come only after the second file's staged check.
        Assert.Equal(new List<AbyssPacketType>
        {
            AbyssPacketType.FileStageBegin, AbyssPacketType.FileVerify,
            AbyssPacketType.FileCreateStart, AbyssPacketType.FileStreamWhere, AbyssPacketType.FileCreateBytes,
            AbyssPacketType.FileVerify, AbyssPacketType.FileVerify,
            AbyssPacketType.FileCreateStart, AbyssPacketType.FileStreamWhere, AbyssPacketType.FileCreateBytes,
            AbyssPacketType.FileVerify,
            AbyssPacketType.FileUnstage, AbyssPacketType.FileUnstage,
        }, types);
    }

    [Fact]
    public async Task AFileSentWithoutAskingTheCardFirstIsStillCheckedOnceStaged()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        List<AbyssPacket> sent = AutoAck(transport);

        AbyssStagedTransfer transfer = await AbyssStagedTransfer.BeginAsync(service, ControllerId);
        // The returned flag must be true for a file sent without asking the card first.
        bool stayed = await transfer.SendAsync("IN1/000.mp3", new byte[10], progress: null, askCardFirst: false);
        Assert.True(stayed);

        // With askCardFirst off, the card is never asked beforehand, yet the staged check still happens
        // once.
        Assert.DoesNotContain(sent, AsksIfAlreadyThere);
        Assert.Single(sent, IsStagedCheck);
    }

    [Fact]
    public async Task FilesAreWrittenIntoTheStageFolderAndUnstagedToWhereTheyBelong()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        List<AbyssPacket> sent = AutoAck(transport);

        await SendAsync(service, ("IN1/000.mp3", new byte[10]));

        // The create goes to the stage copy, while the unstage names the final path without the
        // prefix.
        Assert.Equal("_STAGE/IN1/000.mp3", PathIn(sent.Single(p => p.Type == AbyssPacketType.FileCreateStart)));
        Assert.Equal("IN1/000.mp3", PathIn(sent.Single(p => p.Type == AbyssPacketType.FileUnstage)));
    }

    [Fact]
    public async Task TheCheckCarriesTheSizeAndCrcOfWhatWasSent()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        List<AbyssPacket> sent = AutoAck(transport);
        byte[] contents = Encoding.ASCII.GetBytes("A program worth checking");

        await SendAsync(service, ("CONFIG.PC8", contents));

        ReadOnlySpan<byte> check = sent.Single(IsStagedCheck).Data.Span;
        // The contents here are 24 ASCII bytes, so the first four bytes must read 24 in
        // little-endian order.
        Assert.Equal((uint)contents.Length, BinaryPrimitives.ReadUInt32LittleEndian(check));
        // The next four bytes are the CRC of exactly the bytes that were sent.
        Assert.Equal(BridgeCrc.Compute(contents), BinaryPrimitives.ReadUInt32LittleEndian(check[4..]));
        Assert.Equal("_STAGE/CONFIG.PC8", PathIn(sent.Single(IsStagedCheck), 8));
    }

    [Fact]
    public async Task AFileThatFailsItsCheckStopsTheSendBeforeAnythingMoves()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        // Every FileVerify is refused, including each retry of the staged check, so the first
        // file's check never passes.
        List<AbyssPacket> sent = AutoAck(transport, packet => packet.Type == AbyssPacketType.FileVerify);

        BridgeException ex = await Assert.ThrowsAsync<BridgeException>(() =>
            SendAsync(service,
                ("CONFIG.PC8", new byte[10]),
                ("IN1.PC8", new byte[10])));

        // The error names the first file, which proves the send stopped there.
        Assert.Contains("CONFIG.PC8", ex.Message);
        Assert.DoesNotContain(sent, p => p.Type == AbyssPacketType.FileUnstage);
        // The second file is never even created, not just left staged.
        Assert.DoesNotContain(sent, p => p.Type == AbyssPacketType.FileCreateStart &&
                                         PathIn(p).EndsWith("IN1.PC8"));
    }

    [Fact]
    public async Task ACheckThatArrivesDamagedIsAskedAgain()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        // The closure flag lets only the first staged check be refused; every later check is
        // accepted.
        bool alreadyRejected = false;
        List<AbyssPacket> sent = AutoAck(transport, packet =>
        {
            if (!IsStagedCheck(packet) || alreadyRejected) return false;
            alreadyRejected = true;
            return true;
        });

        await SendAsync(service, ("CONFIG.PC8", new byte[10]));

        // The refused check is asked again, and the file is still unstaged only once.
        Assert.Equal(2, sent.Count(IsStagedCheck));
        Assert.Single(sent, p => p.Type == AbyssPacketType.FileUnstage);
    }

    [Fact]
    public async Task PruningSaysWhichFolderHowManyToKeepAndWhetherSoundsGo()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);
        List<AbyssPacket> sent = AutoAck(transport);

        AbyssStagedTransfer transfer = await AbyssStagedTransfer.BeginAsync(service, ControllerId);
        await transfer.PruneVariationsAsync("IN1", 4, true);

        AbyssPacket request = Assert.Single(sent, p => p.Type == AbyssPacketType.FilePruneVariations);
        ReadOnlySpan<byte> data = request.Data.Span;
        // The keep count of 4 comes first, as a little-endian 16-bit value.
        Assert.Equal(4, (int)BinaryPrimitives.ReadUInt16LittleEndian(data));
        // Byte 2 is the sounds flag, where true is sent as 1.
        Assert.Equal((byte)1, data[2]);
        // The folder name starts at offset 3 and ends at a NUL.
        Assert.Equal("IN1", PathIn(request, 3));
    }
}
