using System.Buffers.Binary;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>A chunked-file send being reported on.</summary>
/// <param name="Path">The remote path the file is being written to.</param>
/// <param name="Chunk">How many chunks have been sent and checked so far.</param>
/// <param name="Chunks">How many chunks the whole file takes.</param>
/// <param name="BytesSent">How many bytes of the file are on the card.</param>
/// <param name="TotalBytes">How many bytes the file is in all.</param>
public sealed record FileTransferProgress(
	string Path,
	int Chunk,
	int Chunks,
	long BytesSent,
	long TotalBytes)
{
	/// <summary>How far along this is, from 0 to 1.</summary>
	public double Fraction => TotalBytes == 0 ? 1.0 : (double)BytesSent / TotalBytes;
}

/// <summary>Sends a file to a neighbour over the wire, chunk by chunk with each one checked before the next.</summary>
/// <remarks>
/// <para>A file is far more than one packet. So it goes up in pieces of up to
/// <see cref="AbyssPacketData.MaxFileChunk"/> bytes, each aimed at its own place in the file, and every
/// piece is acknowledged before the send moves on.</para>
/// <para><c>FILE_CREATE_START</c> is waited on before anything else goes, so a card that will not take
/// the file is reported on the first packet rather than after the whole file has gone in.</para>
/// </remarks>
public static class AbyssFileTransfer
{
	/// <summary>How long to wait for the card to open the file.</summary>
	private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);

	/// <summary>How long to wait for a chunk to be checked.</summary>
	private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// How long to wait before asking again when a chunk does not come back, multiplied by how many
	/// tries have failed in a row.
	/// </summary>
	private static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(100);

	/// <summary>How many times to ask about one chunk before the file is abandoned.</summary>
	private const int ChunkAttempts = 5;

	/// <summary>How many times a single acknowledged step is asked before it is given up.</summary>
	private const int StepAttempts = 3;

	/// <summary>
	/// The most chunks sent before any of their acknowledgements come back.
	/// </summary>
	private const int LargestRun = 16;

	/// <summary>
	/// How long to wait for the first answer about where a stream stands, on a card that may not
	/// stream at all.
	/// </summary>
	private static readonly TimeSpan StreamProbeTimeout = TimeSpan.FromSeconds(1);

	/// <summary>
	/// The least a streamed run's answer is waited for, before the time its bytes take to reach the
	/// card is added.
	/// </summary>
	private static readonly TimeSpan StreamAnswerTimeout = TimeSpan.FromSeconds(2);

	/// <summary>
	/// How many packets the first streamed run holds.
	/// </summary>
	private const int FirstStreamRun = 8;

	/// <summary>What a card reads from the wire, in bytes a second, used to add to what a run waits for.</summary>
	private const double CardBytesPerSecond = 100_000;

	/// <summary>The most packets a streamed run grows to.</summary>
	private const int LargestStreamRun = 32;

	/// <summary>
	/// Sends a file to a neighbour over the wire, checking every packet against what came back.
	/// </summary>
	/// <param name="service">The bridge service to send and receive through.</param>
	/// <param name="remotePath">Where the neighbour will keep the file, and how it will be found later.</param>
	/// <param name="contents">The file.</param>
	/// <param name="targetId">Who the file is for.</param>
	/// <param name="progress">Told how far along the file goes.</param>
	/// <param name="cancellationToken">Stops waiting for a file that will not go in.</param>
	/// <returns>When the file is where the card will look for it.</returns>
	/// <exception cref="BridgeTimeoutException">The card did not answer, so the file is not there or may not be.</exception>
	/// <exception cref="AbyssBadAckException">The card would not take the file or a chunk of it.</exception>
	/// <exception cref="BridgeException">The file could not be sent, or it was sent and the card would not accept the send closing.</exception>
	public static async Task SendFileAsync(
		this IAbyssBridgeService service,
		string remotePath,
		ReadOnlyMemory<byte> contents,
		ulong targetId,
		IProgress<FileTransferProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		// At least one chunk even for an empty file, so a zero-length file still sends one empty
		// chunk; 400 bytes with 195-byte chunks gives (400 + 194) / 195 = 3.
		int chunks = Math.Max(1, (contents.Length + AbyssPacketData.MaxFileChunk - 1) / AbyssPacketData.MaxFileChunk);
		// Only a send the card has acknowledged opening is closed on failure; a refused start is
		// passed on as it is.
		bool started = false;
		try
		{
			await service.SendAbyssPacketAndWaitForAckAsync(
				AbyssPacketType.FileCreateStart,
				AbyssPacketData.FileStart(remotePath),
				targetId,
				StartTimeout,
				cancellationToken).ConfigureAwait(false);
			started = true;
			progress?.Report(new FileTransferProgress(remotePath, 0, chunks, 0, contents.Length));

			// Streaming is tried first, and a card that gives no answer about where the stream
			// stands falls back to acknowledged chunk runs.
			if (!await TryStreamChunksAsync(
				service, remotePath, contents, chunks, targetId, progress, cancellationToken).ConfigureAwait(false))
			{
				await SendChunksAsync(
					service, remotePath, contents, chunks, targetId, progress, cancellationToken).ConfigureAwait(false);
			}

			// The end is only sent once every byte is known to be on the card, by either path.
			await service.SendAbyssPacketAndWaitForAckAsync(
				AbyssPacketType.FileCreateEnd,
				ReadOnlyMemory<byte>.Empty,
				targetId,
				StepTimeout,
				cancellationToken).ConfigureAwait(false);
		}
		catch (Exception) when (started)
		{
			// A send the card has opened is closed again, so the card does not keep waiting on it.
			await CloseQuietlyAsync(service, targetId).ConfigureAwait(false);
			// The original failure is rethrown after the close, whatever the close itself did.
			throw;
		}
	}

	private static async Task SendChunksAsync(
		IAbyssBridgeService service,
		string remotePath,
		ReadOnlyMemory<byte> contents,
		int chunks,
		ulong targetId,
		IProgress<FileTransferProgress>? progress,
		CancellationToken cancellationToken)
	{
		// The packets of one run, built afresh each time: a run that comes up short is sent again from the start of it.
		List<ReadOnlyMemory<byte>> payloads = new(LargestRun);
		// The first run goes up on its own, and each run that fully comes back doubles the next.
		int run = 1;
		// The ceiling only ever falls, so a card that once failed a run of some size is never sent
		// a run that large again.
		int ceiling = LargestRun;
		int sent = 0;
		// Counts failed runs in a row, and is reset by any run that comes back whole.
		int givenUp = 0;
		while (sent < chunks)
		{
			cancellationToken.ThrowIfCancellationRequested();

			payloads.Clear();
			int inThisRun = Math.Min(run, chunks - sent);
			// Offsets are an int, so a file is limited to what the offset arithmetic can hold
			// without overflow.
			int firstOffset = sent * AbyssPacketData.MaxFileChunk;
			for (int index = 0; index < inThisRun; index++)
			{
				int offset = (sent + index) * AbyssPacketData.MaxFileChunk;
				// Only the last chunk can be shorter than MaxFileChunk; an empty file gives one
				// chunk of length 0 at offset 0.
				int length = Math.Min(AbyssPacketData.MaxFileChunk, contents.Length - offset);
				payloads.Add(AbyssPacketData.FileBytes((uint)offset, contents.Slice(offset, length).Span));
			}

			AbyssAckRun acknowledged;
			try
			{
				acknowledged = await service.SendAbyssPacketsAndCountAcksAsync(
					AbyssPacketType.FileCreateBytes,
					payloads,
					targetId,
					StepTimeout,
					cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				// Cancellation passes through untouched, while other failures get the path and
				// position added to their message.
				throw new BridgeException(
					$"{remotePath} stopped at chunk {sent + 1} of {chunks}, {firstOffset} bytes in: {exception.Message}",
					exception);
			}

			// Only a run that comes back whole moves the send on; a partial run is resent in full
			// from its first chunk.
			if (acknowledged.Acked == inThisRun)
			{
				sent += inThisRun;
				givenUp = 0;
				// Capped by the file length because the last chunk can be short: 400 bytes in 3
				// chunks reports 400, not 585.
				int bytesSent = Math.Min(contents.Length, sent * AbyssPacketData.MaxFileChunk);
				progress?.Report(new FileTransferProgress(remotePath, sent, chunks, bytesSent, contents.Length));
				// Runs grow 1, 2, 4, 8, 16 while the ceiling allows.
				run = Math.Min(ceiling, run * 2);
				continue;
			}

			givenUp++;
			if (givenUp >= ChunkAttempts)
			{
				throw new BridgeException(
					$"{remotePath} stopped at chunk {sent + 1} of {chunks}, {firstOffset} bytes in: " +
					$"only {acknowledged.Acked} of {inThisRun} chunks came back after {ChunkAttempts} tries",
					acknowledged.RejectedBy is { } rejected
						? new AbyssBadAckException(AbyssPacketType.FileCreateBytes, rejected)
						: null);
			}

			// A run that fails means the card takes fewer than this many at a time, so the rest of the
			// file goes in runs of at most half as many, and never fewer than one.
			ceiling = Math.Max(1, inThisRun / 2);
			// A failed run of 8 makes the next run and all later runs at most 4.
			run = ceiling;

			// The pause grows with each failure in a row: 100 ms, then 200 ms, then 300 ms.
			await Task.Delay(RetryPause * givenUp, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The next packet of a stream, run-length encoded when that covers more of the file than a plain chunk would.
	/// </summary>
	private static (AbyssPacketType Type, ReadOnlyMemory<byte> Data) NextChunk(
		ReadOnlyMemory<byte> contents, long offset, out int covers)
	{
		// Streamed offsets stay inside the file, so the int cast holds for any file the chunk path
		// can also send.
		ReadOnlySpan<byte> rest = contents.Span[(int)offset..];
		byte[] rle = AbyssPacketData.FileStreamRle((uint)offset, rest, out int encoded);
		// Encoding wins only when it covers more than 195 bytes, because an encoded packet always
		// goes out whole while a plain chunk covers up to 195 bytes.
		if (encoded > AbyssPacketData.MaxFileChunk)
		{
			covers = encoded;
			return (AbyssPacketType.FileStreamRle, rle);
		}

		// The runs cover no more than a plain chunk would, so the bytes go as they are.
		covers = Math.Min(AbyssPacketData.MaxFileChunk, rest.Length);
		return (AbyssPacketType.FileStreamBytes, AbyssPacketData.FileBytes((uint)offset, rest[..covers]));
	}

	/// <summary>Sends one run, then asks how far along the file the card has got.</summary>
	private static async Task<long> SendRunAndAskAsync(
		IAbyssBridgeService service,
		IReadOnlyList<(AbyssPacketType Type, ReadOnlyMemory<byte> Data)> packets,
		ulong targetId,
		TimeSpan answerTimeout,
		CancellationToken cancellationToken)
	{
		// The run goes out unacknowledged, and only the question that follows it is answered.
		AbyssPacket answer = await service.SendAbyssPacketsThenAskAsync(
			packets,
			AbyssPacketType.FileStreamWhere,
			AbyssPacketType.FileStreamAt,
			targetId,
			answerTimeout,
			cancellationToken).ConfigureAwait(false);
		// The answer's first four bytes are the little-endian count of bytes the card holds.
		if (answer.Data.Length < sizeof(uint))
		{
			throw new BridgeException("The controller's FILE_STREAM_AT was too short to read");
		}

		return BinaryPrimitives.ReadUInt32LittleEndian(answer.Data.Span);
	}

	/// <summary>Sends the file by streaming bytes into the card's open buffer, or reports that the card cannot take them that way.</summary>
	/// <returns>
	/// Whether the card answered where the stream stands. A card without streaming leaves the file to go
	/// a chunk at a time.
	/// </returns>
	private static async Task<bool> TryStreamChunksAsync(
		IAbyssBridgeService service,
		string remotePath,
		ReadOnlyMemory<byte> contents,
		int chunks,
		ulong targetId,
		IProgress<FileTransferProgress>? progress,
		CancellationToken cancellationToken)
	{
		// The probe sends this list while it is still empty, so the first exchange is the question
		// alone.
		List<(AbyssPacketType Type, ReadOnlyMemory<byte> Data)> packets = new(LargestStreamRun);
		// Asks where the card is before anything is sent, because a file that is already part way there
		// ought not to be sent a second time from the start.
		long arrived;
		try
		{
			arrived = await SendRunAndAskAsync(
				service, packets, targetId, StreamProbeTimeout, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (
			exception is BridgeTimeoutException or AbyssBadAckException)
		{
			// `FILE_STREAM_WHERE` does not exist on a firmware that does not stream, so it is refused or
			// nothing comes back at all. Either way the file goes a chunk at a time.
			return false;
		}
		// The stream restarts from wherever the card says it is, which may be past the start of
		// the file.
		int run = FirstStreamRun;
		// How many runs in a row have gone by with nothing more arriving.
		int stalled = 0;
		while (arrived < contents.Length)
		{
			packets.Clear();
			long runEnd = arrived;
			// Packets cover different lengths, so the run is counted in packets and the byte span
			// is tracked by runEnd.
			while (packets.Count < run && runEnd < contents.Length)
			{
				packets.Add(NextChunk(contents, runEnd, out int covers));
				runEnd += covers;
			}

			// A run is given the time its bytes take to reach the card on top of the answer's own wait.
			TimeSpan answerTimeout =
				StreamAnswerTimeout + TimeSpan.FromSeconds((runEnd - arrived) / CardBytesPerSecond);
			// For a run covering 10,000 bytes the wait is 2 s plus 0.1 s.
			long nowArrived;
			try
			{
				nowArrived = await SendRunAndAskAsync(
					service, packets, targetId, answerTimeout, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when (
				exception is BridgeTimeoutException or AbyssBadAckException && stalled + 1 < ChunkAttempts)
			{
				// A run whose answer did not come back is sent again, smaller, rather than condemning a
				// card that can still take it.
				stalled++;
				// A failed answer only shrinks the run. The failed try counts toward the same
				// limit as a run with no progress, and the fifth one falls through to the general
				// handler.
				run = Math.Max(1, run / 2);
				await Task.Delay(RetryPause * stalled, cancellationToken).ConfigureAwait(false);
				continue;
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				throw new BridgeException(
					$"{remotePath} stopped {arrived} of {contents.Length} bytes in: {exception.Message}",
					exception);
			}

			// A card that reports less than before also counts as a stall, and the stream then
			// resumes from the lower position.
			if (nowArrived <= arrived)
			{
				// Nothing more arrived, so the send goes on from where the card says it is, only a few
				// times over before the file is given up.
				stalled++;
				if (stalled >= ChunkAttempts)
				{
					throw new BridgeException(
						$"{remotePath} stopped {arrived} of {contents.Length} bytes in: " +
						$"nothing more arrived after {ChunkAttempts} tries");
				}

				await Task.Delay(RetryPause * stalled, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				stalled = 0;
			}

			// A run that came all the way back doubles, because the card kept up. A run that came back
			// short halves, because the card dropped part of it.
			bool landed = nowArrived >= runEnd;
			// Runs run 8, 16, 32 while the card keeps up, and halve down to 1 when it falls
			// behind.
			run = landed ? Math.Min(LargestStreamRun, run * 2) : Math.Max(1, run / 2);
			arrived = nowArrived;
			// Progress in chunks is rounded up and capped at the plain chunk count, since encoded
			// packets can cover more than one chunk's worth.
			int done = (int)Math.Min(chunks, (arrived + AbyssPacketData.MaxFileChunk - 1) / AbyssPacketData.MaxFileChunk);
			progress?.Report(new FileTransferProgress(remotePath, done, chunks, arrived, contents.Length));
		}

		return true;
	}

	/// <summary>
	/// Sends one packet and waits for its ACK, asking again when the device refuses it or doesn't
	/// answer, up to <see cref="StepAttempts"/> times; the last failure is thrown.
	/// </summary>
	internal static async Task SendWithRetriesAsync(
		IAbyssBridgeService service,
		AbyssPacketType type,
		ReadOnlyMemory<byte> data,
		ulong targetId,
		TimeSpan ackTimeout,
		CancellationToken cancellationToken)
	{
		for (int attempt = 1; ; attempt++)
		{
			try
			{
				await service.SendAbyssPacketAndWaitForAckAsync(
					type, data, targetId, ackTimeout, cancellationToken).ConfigureAwait(false);
				return;
			}
			catch (Exception exception) when (
				exception is BridgeTimeoutException or AbyssBadAckException && attempt < StepAttempts)
			{
				await Task.Delay(RetryPause * attempt, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>Ends a send whose data is not being sent, without minding what it says or whether it is heard.</summary>
	private static async Task CloseQuietlyAsync(IAbyssBridgeService service, ulong targetId)
	{
		// Nothing is cancellable or awaited for an answer here, so the close cannot hold up or
		// replace the failure being reported.
		try
		{
			// The same packet that ends a send, so the card lets go of the file.
			await service.SendAbyssPacketAsync(
				AbyssPacketType.FileCreateEnd, ReadOnlyMemory<byte>.Empty, targetId, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception)
		{
			// The send itself failed, so there is nothing to close and nothing to report instead of the
			// failure that brought us here.
		}
	}
}
