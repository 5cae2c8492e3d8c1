using System.Buffers.Binary;
using System.Text;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;

namespace NortaRio.Bridge.Tests.AbyssBus;

public class FileTransferTests
{
    private const ulong ControllerId = 0x1E5E080000000001;

    /// <summary>
    /// Acknowledges every packet the way the controller does, and returns what was sent.
    /// <paramref name="reject"/> picks out packets to reject; <paramref name="swallowAck"/> picks out
    /// packets whose acknowledgement never arrives.
    /// </summary>
    private static List<AbyssPacket> AutoAck(ScriptedTransport transport,
                                             Func<AbyssPacket, bool>? reject = null,
                                             Func<AbyssPacket, bool>? swallowAck = null)
    {
        var sent = new List<AbyssPacket>();
        transport.FrameSent += frame =>
        {
            var isChunk = frame.RequestType == WrapperType.AbyssQuiet;
            if ((frame.RequestType != WrapperType.Abyss && !isChunk)
                || !AbyssPacket.TryParse(frame.Payload, out var packet))
                return;
            lock (sent) sent.Add(packet);
            // The wrapper reply is sent even when the packet's acknowledgement is later swallowed
            // or rejected. Only the protocol-level answer is affected.
            if (!isChunk) transport.ReplyWith(WrapperType.Abyss, [0]);
            if (swallowAck?.Invoke(packet) == true) return;
            var type = reject?.Invoke(packet) == true ? AbyssPacketType.BadAck : AbyssPacketType.Ack;
            // The acknowledgement's data names the packet type it answers, followed by a zero.
            var ack = AbyssPacket.Create(type, [(byte)packet.Type, 0], ControllerId, 0);
            transport.SendUnsolicited(WrapperType.Abyss, ack.AsSpan().ToArray());
        };
        return sent;
    }

    [Fact]
    public async Task AControllerThatStreamsGetsEveryChunkOnceUnackedAndInOrder()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, file: received);

        var contents = Incompressible(2 * 3900 + 10);

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", contents, ControllerId);

        var chunks = sent.Where(p => p.Type == AbyssPacketType.FileStreamBytes).ToList();
        var offsets = chunks.Select(OffsetIn).ToList();

        // Nothing went out as an acknowledged chunk or compressed...
        Assert.DoesNotContain(sent, p => p.Type is AbyssPacketType.FileCreateBytes or AbyssPacketType.FileStreamRle);
        // ...every chunk went once, in order...
        Assert.Equal(41, chunks.Count);
        // Streamed chunks carry no acknowledgement, so the order they leave in is the only order
        // the controller sees. Their offsets must rise with no repeats.
        Assert.Equal(offsets.OrderBy(o => o), offsets);
        // ...and the file came down the way it went up.
        Assert.Equal(contents, received);
        Assert.Equal(AbyssPacketType.FileCreateEnd, sent[^1].Type);
    }

    [Fact]
    public async Task AStreamedChunkThatGoesMissingIsSentAgainFromWhereTheControllerGotTo()
    {
        var lost = false;
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, lose: packet =>
            !lost && OffsetIn(packet) == 3 * 195 && (lost = true), file: received);

        var contents = Incompressible(2340);

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", contents, ControllerId);

        var offsets = sent.Where(p => p.Type == AbyssPacketType.FileStreamBytes).Select(OffsetIn).ToList();

        // The lost chunk went out a second time, and all twelve chunks of the file went out.
        Assert.True(offsets.Count > 12, $"expected the lost chunk to go again, only {offsets.Count} went out");
        // 2340 bytes is exactly 12 chunks of 195. The lost one at 585 should go twice, and all 12
        // offsets should still appear.
        Assert.Equal(2, offsets.Count(o => o == 3 * 195));
        Assert.Equal(12, offsets.Distinct().Count());
        Assert.Equal(contents, received);
    }

    /// <summary>
    /// A question the controller turns away part way through is asked again, and the file still
    /// arrives whole.
    /// </summary>
    [Fact]
    public async Task AGarbledQuestionPartWayThroughIsAskedAgain()
    {
        var questions = 0;
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, rejectQuestion: _ =>
            Interlocked.Increment(ref questions) == 2, file: received);

        var contents = Incompressible(3900);

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", contents, ControllerId);

        var offsets = sent.Where(p => p.Type == AbyssPacketType.FileStreamBytes).Select(OffsetIn).ToList();

        // Every chunk of the file went out...
        Assert.Equal(20, offsets.Distinct().Count());

        // ...and the file came down the way it went up.
        Assert.Equal(contents, received);
        Assert.Equal(AbyssPacketType.FileCreateEnd, sent[^1].Type);
    }

    [Fact]
    public async Task AFileWithLongRunsGoesOutCompressedAndArrivesExactly()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, file: received);

        // Long runs of one byte, so every chunk compresses.
        var contents = MostlyRepeated(50_000);

        await AbyssFileTransfer.SendFileAsync(service, "IN1.PC8", contents, ControllerId);

        var chunks = sent.Count(p => p.Type is AbyssPacketType.FileStreamBytes or AbyssPacketType.FileStreamRle);
        // 50 000 bytes would need (50 000 + 194) / 195 = 257 plain chunks. The check below wants
        // fewer than 26 packets in all.
        var uncompressed = (contents.Length + 195 - 1) / 195;

        // It went out as fewer packets - which is the whole point - and it is the same, byte for byte.
        Assert.Contains(sent, p => p.Type == AbyssPacketType.FileStreamRle);
        Assert.True(chunks * 10 < uncompressed, $"{chunks} chunks went out for what is {uncompressed} uncompressed");
        Assert.Equal(contents, received);
    }

    /// <summary>
    /// The chunk that ends the file is shorter than the rest, and compressed it still arrives exactly.
    /// </summary>
    [Fact]
    public async Task ACompressedChunkThatEndsTheFileArrivesExactly()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, file: received);

        var contents = MostlyRepeated(2_620);

        await AbyssFileTransfer.SendFileAsync(service, "DMX1.PC8", contents, ControllerId);

        // A short chunk really did go out compressed...
        Assert.Contains(sent, p => p.Type == AbyssPacketType.FileStreamRle && p.Data.Length < 200);
        // ...and it is the same, byte for byte.
        Assert.Equal(contents, received);
    }

    [Fact]
    public async Task ALostCompressedChunkIsReplacedAndTheFileStillArrivesExactly()
    {
        var compressedSeen = 0;
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        StreamingController(transport, lose: packet =>
            packet.Type == AbyssPacketType.FileStreamRle && Interlocked.Increment(ref compressedSeen) == 2, file: received);

        var contents = MostlyRepeated(50_000);

        await AbyssFileTransfer.SendFileAsync(service, "IN1.PC8", contents, ControllerId);

        Assert.Equal(contents, received);
    }

    [Fact]
    public async Task AFileMixingRunsAndNoiseArrivesExactly()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var received = new List<byte>();
        var sent = StreamingController(transport, file: received);

        // Repeated runs either side of noise - some parts go out compressed and some plain.
        var contents = MostlyRepeated(20_000).Concat(Incompressible(3_000)).Concat(MostlyRepeated(20_000)).ToArray();

        await AbyssFileTransfer.SendFileAsync(service, "IN1.PC8", contents, ControllerId);

        Assert.Contains(sent, p => p.Type == AbyssPacketType.FileStreamRle);
        Assert.Contains(sent, p => p.Type == AbyssPacketType.FileStreamBytes);
        Assert.Equal(contents, received);
    }

    [Fact]
    public async Task StreamedProgressRunsToTheEnd()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        StreamingController(transport);
        var reports = new Reports();

        await AbyssFileTransfer.SendFileAsync(service, "AMB.PC8", new byte[500], ControllerId, reports);

        Assert.Equal(500, reports.Last.BytesSent);
        // The last report should be for the final chunk, so the chunk number equals the total.
        Assert.Equal(reports.Last.Chunks, reports.Last.Chunk);
    }

    [Fact]
    public async Task AControllerThatSaysNothingToTheQuestionGetsChunksAckedOneByOne()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        // It acknowledges everything, but never answers a question.
        var sent = AutoAck(transport, swallowAck: packet => packet.Type == AbyssPacketType.FileStreamWhere);

        await AbyssFileTransfer.SendFileAsync(service, "DMX1.PC8", new byte[300], ControllerId);

        // The file still goes, one acknowledged chunk at a time, and nothing is streamed.
        Assert.Equal(2, sent.Count(p => p.Type == AbyssPacketType.FileCreateBytes));
        Assert.DoesNotContain(sent, p => p.Type == AbyssPacketType.FileStreamBytes);
    }

    [Fact]
    public async Task ThePathIsSentWithATerminator()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport);

        await AbyssFileTransfer.SendFileAsync(service, "CONFIG.PC8", new byte[10], ControllerId);

        // The start's data is the path followed by a zero.
        var data = sent[0].Data.Span;
        Assert.Equal("CONFIG.PC8", Encoding.ASCII.GetString(data[..10]));
        Assert.Equal(0, data[10]);
    }

    [Fact]
    public async Task APathWithAFolderIsSentAsItIs()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport);

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", new byte[10], ControllerId);

        var data = sent[0].Data.Span;
        Assert.Equal("IN1/000.mp3", Encoding.ASCII.GetString(data[..11]));
        Assert.Equal(0, data[11]);
    }

    [Fact]
    public async Task EachChunkSaysHowLongItIs()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport);

        await AbyssFileTransfer.SendFileAsync(service, "IN1.PC8", new byte[250], ControllerId);

        var chunks = sent.Where(p => p.Type == AbyssPacketType.FileCreateBytes).ToList();
        Assert.Equal(2, chunks.Count);

        // A chunk's data starts with its offset as a little-endian uint32, then one length byte.
        // 250 bytes splits into 195 at offset 0 and 55 at offset 195.
        Assert.Equal(0u, BinaryPrimitives.ReadUInt32LittleEndian(chunks[0].Data.Span));
        Assert.Equal(195, chunks[0].Data.Span[4]);   // A full chunk.
        Assert.Equal(195u, BinaryPrimitives.ReadUInt32LittleEndian(chunks[1].Data.Span));
        Assert.Equal(55, chunks[1].Data.Span[4]);
    }

    [Fact]
    public async Task ProgressRunsToTheEnd()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        AutoAck(transport);
        var reports = new Reports();

        await AbyssFileTransfer.SendFileAsync(service, "AMB.PC8", new byte[500], ControllerId, reports);

        Assert.Equal(500, reports.Last.BytesSent);
        // The final report covers all 500 bytes, so the fraction reaches exactly 1.
        Assert.Equal(1d, reports.Last.Fraction);
    }

    [Fact]
    public async Task ARejectedChunkStopsTheTransferAndClosesTheFile()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        // The controller turns every chunk away.
        var sent = AutoAck(transport, packet => packet.Type == AbyssPacketType.FileCreateBytes);

        var rejected = await Assert.ThrowsAsync<BridgeException>(
            () => AbyssFileTransfer.SendFileAsync(service, "DMX1.PC8", new byte[300], ControllerId));

        Assert.Contains("chunk", rejected.Message);
        Assert.IsType<AbyssBadAckException>(rejected.InnerException);

        // The file was opened, so it is closed - the connection is never left mid-file.
        Assert.Contains(sent, p => p.Type == AbyssPacketType.FileCreateEnd);
    }

    [Fact]
    public async Task AChunkTheControllerRejectsIsSentAgain()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        // The controller turns the first one away, and keeps up after that.
        var rejected = false;
        // The assignment latches rejected, so only the first FILE packet is turned away and its
        // resend succeeds.
        var sent = AutoAck(transport, packet =>
            packet.Type == AbyssPacketType.FileCreateBytes && !rejected && (rejected = true));

        await AbyssFileTransfer.SendFileAsync(service, "DMX1.PC8", new byte[100], ControllerId);

        Assert.Equal(2, sent.Count(p => p.Type == AbyssPacketType.FileCreateBytes));
    }

    [Fact]
    public async Task AChunkThatKeepsBeingRejectedGivesUp()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport, packet => packet.Type == AbyssPacketType.FileCreateBytes);

        var rejected = await Assert.ThrowsAsync<BridgeException>(
            () => AbyssFileTransfer.SendFileAsync(service, "DMX1.PC8", new byte[100], ControllerId));

        Assert.IsType<AbyssBadAckException>(rejected.InnerException);

        // Retried a few times, not forever.
        Assert.Equal(5, sent.Count(p => p.Type == AbyssPacketType.FileCreateBytes));
    }

    [Fact]
    public async Task EveryChunkGoesOutOnceWhenTheControllerKeepsUp()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport);

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", new byte[3900], ControllerId);

        var chunks = sent.Where(p => p.Type == AbyssPacketType.FileCreateBytes).ToList();
        var offsets = chunks.Select(OffsetIn).ToList();

        Assert.Equal(20, chunks.Count);
        Assert.Equal(offsets.Distinct().Count(), offsets.Count);
        Assert.Equal(offsets.OrderBy(o => o), offsets);
    }

    [Fact]
    public async Task AChunkWhoseAckNeverArrivesSendsItsWholeRunAgain()
    {
        var swallowed = false;
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        // The acknowledgement of the third chunk is lost once.
        var sent = AutoAck(transport, swallowAck: packet =>
            !swallowed && packet.Type == AbyssPacketType.FileCreateBytes && OffsetIn(packet) == 2 * 195 && (swallowed = true));

        await AbyssFileTransfer.SendFileAsync(service, "IN1/000.mp3", new byte[1560], ControllerId);

        var chunks = sent.Where(p => p.Type == AbyssPacketType.FileCreateBytes).ToList();

        // 1560 / 195 = 8 chunks. More than 8 sends shows that at least the missing chunk went
        // again.
        Assert.True(chunks.Count > 8, $"expected a run to be resent, only {chunks.Count} chunks went out");
        // However many resends there were, no chunk outside the file's 8 offsets was sent.
        Assert.Equal(8, chunks.Select(OffsetIn).Distinct().Count());
    }

    [Fact]
    public async Task AFileThatIsNotThereYetStillOpensAndCloses()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);
        var sent = AutoAck(transport);

        // Even with no data, the file is started (REQF first) and closed (NDRQ last).
        await AbyssFileTransfer.SendFileAsync(service, "EMPTY.PC8", ReadOnlyMemory<byte>.Empty, ControllerId);

        Assert.Equal(AbyssPacketType.FileCreateStart, sent[0].Type);
        Assert.Equal(AbyssPacketType.FileCreateEnd, sent[^1].Type);
    }

    private static uint OffsetIn(AbyssPacket chunk) =>
        BinaryPrimitives.ReadUInt32LittleEndian(chunk.Data.Span);

    /// <summary>
    /// Plays a controller that takes a file streamed: a chunk is written down where it carries on from
    /// what has arrived and is not acknowledged, a question is answered with how much has arrived, a
    /// start begins the file again, and everything else is acknowledged.
    /// </summary>
    /// <remarks>
    /// <paramref name="lose"/> takes out chunks as they arrive; <paramref name="rejectQuestion"/> picks
    /// out questions the controller turns away; <paramref name="file"/> receives what was written.
    /// </remarks>
    private static List<AbyssPacket> StreamingController(ScriptedTransport transport,
                                                         Func<AbyssPacket, bool>? lose = null,
                                                         Func<AbyssPacket, bool>? rejectQuestion = null,
                                                         List<byte>? file = null)
    {
        var sent = new List<AbyssPacket>();
        var written = file ?? [];
        transport.FrameSent += frame =>
        {
            var isChunk = frame.RequestType == WrapperType.AbyssQuiet;
            if ((frame.RequestType != WrapperType.Abyss && !isChunk)
                || !AbyssPacket.TryParse(frame.Payload, out var packet))
                return;
            lock (sent) sent.Add(packet);
            // Only wrapper-level PRSP frames get the immediate one-byte reply. PRFC chunks get
            // none, which is what lets them stream without waiting.
            if (!isChunk) transport.ReplyWith(WrapperType.Abyss, [0]);

            if (packet.Type is AbyssPacketType.FileStreamBytes or AbyssPacketType.FileStreamRle)
            {
                // A chunk is written only where its offset equals what has already arrived. After
                // a loss, later chunks fall on the floor until the gap is filled. The answer to a
                // question then reports the gap's offset, and the sender has to resume from there.
                if (lose?.Invoke(packet) != true
                    && OffsetIn(packet) == written.Count
                    && Decode(packet) is { } content)
                    written.AddRange(content);
                return;
            }
            if (packet.Type == AbyssPacketType.FileStreamWhere && rejectQuestion?.Invoke(packet) == true)
            {
                // The controller turns the question away.
                var reject = AbyssPacket.Create(AbyssPacketType.BadAck, [(byte)packet.Type, 0], ControllerId, 0);
                transport.SendUnsolicited(WrapperType.Abyss, reject.AsSpan().ToArray());
                return;
            }
            if (packet.Type == AbyssPacketType.FileStreamWhere)
            {
                var wanted = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(wanted, (uint)written.Count);
                transport.SendUnsolicited(WrapperType.Abyss,
                    AbyssPacket.Create(AbyssPacketType.FileStreamAt, wanted, ControllerId, 0).AsSpan().ToArray());
                return;
            }
            // A start begins the file again, so anything kept from an earlier attempt would
            // otherwise be counted towards the new one.
            if (packet.Type == AbyssPacketType.FileCreateStart) written.Clear();

            var ack = AbyssPacket.Create(AbyssPacketType.Ack, [(byte)packet.Type, 0], ControllerId, 0);
            transport.SendUnsolicited(WrapperType.Abyss, ack.AsSpan().ToArray());
        };
        return sent;
    }

    /// <summary>
    /// What a chunk carries of the file, or null where it cannot be read.
    /// </summary>
    private static byte[]? Decode(AbyssPacket chunk)
    {
        var packet = chunk.Data.Span;
        if (chunk.Type == AbyssPacketType.FileStreamBytes) return packet[5..(5 + packet[4])].ToArray();

        // The decoded length (little-endian) followed by pairs of a count and a byte to repeat - a
        // zero count, a pair cut short or a total that disagrees with the length makes it unreadable.
        var length = BinaryPrimitives.ReadUInt16LittleEndian(packet[4..]);
        var pairs = packet[6..];
        // Zero length, no pairs or an odd number of bytes cannot describe a chunk. Null keeps the
        // chunk out of the written file, as if it had been lost.
        if (length == 0 || pairs.Length == 0 || pairs.Length % 2 != 0) return null;

        var decoded = new List<byte>();
        for (var i = 0; i < pairs.Length; i += 2)
        {
            // A zero count would add nothing, and is treated as unreadable rather than skipped.
            if (pairs[i] == 0) return null;
            decoded.AddRange(Enumerable.Repeat(pairs[i + 1], pairs[i]));
        }
        // For example, length 5 with pairs (3, 0x00) (2, 0x07) decodes to 00 00 00 07 07. A total
        // other than 5 is rejected.
        return decoded.Count == length ? decoded.ToArray() : null;
    }

    /// <summary>A file in which no byte follows one like itself, so nothing in it compresses.</summary>
    private static byte[] Incompressible(int length) => Enumerable.Range(0, length).Select(i => (byte)(i % 251)).ToArray();

    /// <summary>A file made of runs a thousand bytes long, so every chunk compresses.</summary>
    private static byte[] MostlyRepeated(int length) => Enumerable.Range(0, length)
        .Select(i => (byte)(i / 1000 % 3 == 0 ? 0 : i / 1000)).ToArray();

    /// <summary>
    /// Keeps every report. The lock covers Report and Last being called from different threads
    /// during the transfer.
    /// </summary>
    private sealed class Reports : IProgress<FileTransferProgress>
    {
        public void Report(FileTransferProgress value)
        {
            lock (_items) _items.Add(value);
        }

        public FileTransferProgress Last
        {
            get { lock (_items) return _items[^1]; }
        }

        private readonly List<FileTransferProgress> _items = [];
    }
}
