using System.Buffers.Binary;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// A scriptable in-memory transport for testing <see cref="AbyssBridgeService"/>: records what the service
/// sends (decoding the framing back into wrapper frames to assert on) and lets a test inject whatever
/// bytes/disconnect it wants via <see cref="Receive"/>/<see cref="Drop"/>.
/// </summary>
public sealed class ScriptedTransport : IBridgeTransport
{
	/// <summary>
	/// The decoder keeps partial blocks between calls, so one frame split over several writes is
	/// still recorded once.
	/// </summary>
	private readonly CobsStreamDecoder _decoder = new();
	private readonly List<WrapperFrame> _sent = new();
	private readonly TaskCompletionSource _disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);

	public ScriptedTransport(string id = "scripted", bool opensFreeSerialPorts = true)
	{
		Endpoint = new BridgeEndpoint(BridgeTransportKind.Serial, id, "Scripted transport (" + id + ")") { IsUsbSerial = opensFreeSerialPorts };
		IsConnected = true;
	}

	public BridgeEndpoint Endpoint { get; }

	public bool IsConnected { get; private set; }

	/// <summary>Wrapper frames the service has sent so far, decoded from the wire output.</summary>
	public IReadOnlyList<WrapperFrame> Sent
	{
		get
		{
			lock (_sent)
			{
				return _sent.ToList();
			}
		}
	}

	public int CountSent(WrapperType type)
	{
		lock (_sent)
		{
			return _sent.Count(f => f.RequestType == type && !f.IsReply);
		}
	}

	/// <summary>Largest single write the transport accepts. By default it takes everything.</summary>
	public int LargestSingleWrite { get; set; } = int.MaxValue;

	/// <summary>Biggest write handed over so far.</summary>
	public int LargestWriteSeen { get; private set; }

	public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
	{
		// Tracked before decoding so a test can check the service kept every write under
		// LargestSingleWrite.
		LargestWriteSeen = Math.Max(LargestWriteSeen, data.Length);
		List<byte[]> framedBlocks;
		// Concurrent sends could otherwise corrupt the decoder's buffered state.
		lock (_decoder)
		{
			framedBlocks = _decoder.Push(data.Span);
		}

		foreach (var framedBlock in framedBlocks)
		{
			var decoded = Cobs.Decode(framedBlock);
			if (decoded == null)
			{
				// Blocks that fail to decode or parse are skipped rather than thrown, so only
				// valid frames land in Sent.
				continue;
			}

			if (!WrapperFrame.TryParse(decoded, out var frame, out _))
			{
				continue;
			}

			lock (_sent)
			{
				_sent.Add(frame);
			}

			// Raised outside the lock so a handler can reply, and so send again, without holding
			// _sent.
			FrameSent?.Invoke(frame);
		}

		return ValueTask.CompletedTask;
	}

	/// <summary>Injects bytes exactly as if they came off the wire (may be a partial frame; the decoder buffers it).</summary>
	public void Receive(byte[] bytes) => BytesReceived?.Invoke(bytes);

	/// <summary>Injects a wire-framed reply wrapper (request-type OR'ed with 0x80).</summary>
	public void ReplyWith(WrapperType type, byte[] payload)
	{
		// Setting the top bit marks a reply: a type of 0x05 is answered as 0x85.
		var inner = WrapperFrame.Build((WrapperType) (byte) ((byte) type | 0x80), payload);
		Receive(Cobs.Frame(inner));
	}

	public void SendUnsolicited(WrapperType type, byte[] payload)
	{
		var inner = WrapperFrame.Build(type, payload);
		Receive(Cobs.Frame(inner));
	}

	/// <summary>Answers with a valid LINK_STATUS payload.</summary>
	public void ReplyToPing(byte protocolVersion = 1, byte firmwareVersion = 1, ulong deviceId = 0xABCD)
	{
		// Byte 0 stays zero; byte 1 holds the protocol version, byte 2 the firmware version, and
		// bytes 3..10 the device id in little-endian, 11 bytes in all.
		var payload = new byte[11];
		payload[1] = protocolVersion;
		payload[2] = firmwareVersion;
		BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(3), deviceId);
		ReplyWith(WrapperType.Ping, payload);
	}

	public void Drop(string reason = "The scripted transport was dropped")
	{
		IsConnected = false;
		Disconnected?.Invoke(reason);
	}

	public event Action<ReadOnlyMemory<byte>>? BytesReceived;

	public event Action<string>? Disconnected;

	/// <summary>Fires for each wrapper frame the service sends, so a test can auto-answer a request once it has actually been written (e.g. a device ping after the wire comes up).</summary>
	public event Action<WrapperFrame>? FrameSent;

	/// <summary>Completes when the service disposes this transport — the way a test can tell its teardown has finished, since those calls run asynchronously.</summary>
	public Task Disposed => _disposed.Task;

	public ValueTask DisposeAsync()
	{
		IsConnected = false;
		// TrySetResult so a second dispose does not throw.
		_disposed.TrySetResult();
		return ValueTask.CompletedTask;
	}
}
