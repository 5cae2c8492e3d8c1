/*
 * Sends a firmware image to the Bridge over a session in three stages: a begin request carrying
 * the image length and its SHA-256 hash, a run of data requests each carrying a little-endian
 * offset and a slice of the image, and an end request. Each stage is awaited before the next
 * starts. Data chunks are retried on timeout. Begin and end go through RequestAsync, which turns
 * an unknown-type status into an unsupported-update exception and a failed status into a worded
 * BridgeException.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Session;

/// <summary>
/// The Bridge's update-over-the-air conversation, one stage at a time — <c>Begin</c>, the
/// chunks, <c>End</c>.
/// </summary>
internal static class BridgeFirmwareUpdate
{
    /// <summary>The most image bytes a chunk carries.</summary>
    internal const int ChunkSize = 248;

    /// <summary>Bytes of framing taken from the largest single write around each chunk.</summary>
    private const int FrameOverhead = 12;

    /// <summary>How many times a chunk is offered before a timeout is let through.</summary>
    private const int ChunkAttempts = 5;

    public static async Task SendAsync(
        BridgeSession session,
        ReadOnlyMemory<byte> image,
        TimeSpan chunkTimeout,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The begin payload is 4 + 32 = 36 bytes: the image length first, then the hash.
        var begin = new byte[sizeof(uint) + SHA256.HashSizeInBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(begin, (uint)image.Length);
        SHA256.HashData(image.Span, begin.AsSpan(sizeof(uint)));
        await RequestAsync(session, WrapperType.UpdateBegin, begin, BeginTimeout, cancellationToken).ConfigureAwait(false);

        // Keeps each data write within the session's largest write: 100 gives 88, 512 is capped at
        // 248, and 10 is raised to the minimum of 1.
        var chunkSize = Math.Clamp(session.LargestSingleWrite - FrameOverhead, 1, ChunkSize);
        for (var offset = 0; offset < image.Length; offset += chunkSize)
        {
            // The last chunk may be shorter: a 200-byte image with 88-byte chunks goes at offsets
            // 0, 88 and 176, and the last chunk holds 24 bytes.
            var chunk = image.Slice(offset, Math.Min(chunkSize, image.Length - offset));
            var data = new byte[sizeof(uint) + chunk.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)offset);
            chunk.Span.CopyTo(data.AsSpan(sizeof(uint)));
            await SendChunkAsync(session, data, chunkTimeout, cancellationToken).ConfigureAwait(false);
            // Reaches 1.0 after the final chunk. An empty image skips the loop and reports
            // nothing.
            progress?.Report((double)(offset + chunk.Length) / image.Length);
        }

        await RequestAsync(session, WrapperType.UpdateEnd, ReadOnlyMemory<byte>.Empty, EndTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts 0 to 3 swallow a timeout and resend the same data, while a fifth timeout
    /// propagates. Other exceptions propagate at once and, unlike begin and end, are not
    /// translated.
    /// </summary>
    private static async Task SendChunkAsync(BridgeSession session, byte[] data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await session.SendRequestAsync(WrapperType.UpdateData, data, timeout, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (BridgeTimeoutException) when (attempt + 1 < ChunkAttempts)
            {
            }
        }
    }

    private static async Task RequestAsync(BridgeSession session, WrapperType type, ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            await session.SendRequestAsync(type, payload, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (BridgeProtocolException exception) when (exception.Status == WrapperStatus.UnknownType)
        {
            throw new BridgeUpdateUnsupportedException();
        }
        catch (BridgeProtocolException exception) when (exception.Status == WrapperStatus.Failed)
        {
            // The Bridge's first extra byte picks the message. The original exception is kept as
            // the inner exception.
            throw new BridgeException(Describe(exception.Extra), exception);
        }
    }

    /// <summary>
    /// The Bridge's reason for turning an update down, in words; a reason without its own
    /// sentence gets a general one.
    /// </summary>
    private static string Describe(byte[]? extra)
    {
        // Null or empty extra becomes reason 0, which falls to the general sentence.
        var reason = extra is null or { Length: 0 } ? 0 : extra[0];
        return reason switch
        {
            1 => "The Bridge lost track of the update part way through",
            2 => "Part of the update arrived out of order",
            3 => "The Bridge couldn't write the new firmware to its memory",
            4 => "The Bridge didn't receive the whole update",
            5 => "The update was damaged on its way to the Bridge",
            6 => "The update is too big for the Bridge, or its memory isn't set up for updates",
            7 => "That firmware isn't something this Bridge can run",
            _ => "The Bridge turned the update down",
        };
    }

    private static readonly TimeSpan BeginTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EndTimeout = TimeSpan.FromSeconds(30);
}
