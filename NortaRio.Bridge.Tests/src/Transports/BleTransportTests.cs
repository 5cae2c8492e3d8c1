/*
 * Drives BleTransport over a FakeBleNusConnection and checks the BLE rules: frames are cut to the
 * radio's largest write, writes from concurrent sends do not interleave, and unacknowledged writes
 * overlap only as far as the radio allows while keeping their order. It also checks that
 * notifications surface as received bytes, that a failed write or a radio drop reports one
 * disconnect, and that disposing stops sending and disposes the connection.
 */
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Tests.TestSupport;
using NortaRio.Bridge.Transports;
using NortaRio.Bridge.Transports.Ble;

namespace NortaRio.Bridge.Tests.Transports;

// BLE is the link that needs the most care, because its packets are a fixed, small size — the rest of the
// library does not know about that, and no single write is allowed to be bigger than one of them.
public class BleTransportTests
{
	private static readonly BridgeEndpoint Endpoint = new(BridgeTransportKind.Ble, "AA:BB", "AbyssBridge");

	private static BleTransport Transport(FakeBleNusConnection connection) => new(connection, Endpoint);

	[Fact]
	public async Task AFrameIsSplitToFitTheMtu()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 20);
		await using var transport = Transport(connection);
		// The bytes run 1 to 251 and then wrap, so a piece that is lost, repeated or put in the
		// wrong place changes the joined result.
		var frame = new byte[263];
		for (var i = 0; i < frame.Length; i++)
		{
			frame[i] = (byte) (i % 251 + 1);
		}

		await transport.SendAsync(frame);

		// 20+20+20+20+20+20+20+20+20+20+20+20+20+3
		Assert.Equal(14, connection.Writes.Count);
		// And the pieces put back together are exactly what was sent, with nothing added or lost
		Assert.Equal(frame, connection.Writes.SelectMany(w => w).ToArray());
		Assert.All(connection.Writes, write => Assert.True(write.Length <= 20));
	}

	[Fact]
	public async Task ASmallFrameGoesInOneWrite()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 244);
		await using var transport = Transport(connection);

		await transport.SendAsync(new byte[100]);

		Assert.Single(connection.Writes);
	}

	[Fact]
	public async Task FramesSentAtOnceDoNotGetMixedTogether()
	{
		// With 4-byte writes and a 2 ms delay per write, each 8-byte frame needs two writes, which
		// leaves room for the other send to slip a write in between them.
		var connection = new FakeBleNusConnection(maxWriteLength: 4)
		{
			WriteDelay = TimeSpan.FromMilliseconds(2)
		};
		await using var transport = Transport(connection);
		var first = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1 };
		var second = new byte[] { 2, 2, 2, 2, 2, 2, 2, 2 };

		// Both sends start before either is awaited, so they genuinely compete for the radio.
		await Task.WhenAll(transport.SendAsync(first).AsTask(), transport.SendAsync(second).AsTask());

		var sent = connection.Writes.SelectMany(w => w).ToArray();
		Assert.True(sent.SequenceEqual(first.Concat(second)) || sent.SequenceEqual(second.Concat(first)),
			"the two frames were interleaved");
	}

	[Fact]
	public async Task UnacknowledgedWritesOverlapButKeepTheirOrder()
	{
		// With three writes allowed in flight and 20 ms per write, six back-to-back sends can pile
		// up, which is what makes the overlap measurable.
		var connection = new FakeBleNusConnection(maxWriteLength: 4)
		{
			MostWritesInFlight = 3,
			WriteDelay = TimeSpan.FromMilliseconds(20)
		};
		await using var transport = Transport(connection);
		var frames = Enumerable.Range(1, 6).Select(i => Enumerable.Repeat((byte) i, 4).ToArray()).ToList();

		foreach (var frame in frames)
		{
			// Each send is awaited, yet writes still overlap, so the test expects an
			// unacknowledged send to return before its write finishes.
			await transport.SendUnacknowledgedAsync(frame);
		}

		// The one that has to wait behind them all is the one that cannot go ahead of an earlier write
		await transport.SendAsync(new byte[] { 9, 9, 9, 9 });

		// The peak must reach exactly three: fewer means the overlap the radio allows went unused,
		// and more means the limit was ignored.
		Assert.Equal(3, connection.MostAtOnce);
		var expected = frames.SelectMany(f => f).Concat(new byte[] { 9, 9, 9, 9 }).ToArray();
		Assert.Equal(expected, connection.Writes.SelectMany(w => w).ToArray());
	}

	[Fact]
	public async Task UnacknowledgedWritesGoOneAtATimeWhereTheRadioCantOverlapThem()
	{
		// MostWritesInFlight stays at its default of one here.
		var connection = new FakeBleNusConnection(maxWriteLength: 4)
		{
			WriteDelay = TimeSpan.FromMilliseconds(5)
		};
		await using var transport = Transport(connection);

		for (var i = 0; i < 4; i++)
		{
			await transport.SendUnacknowledgedAsync(new byte[] { 1, 2, 3, 4 });
		}

		// This acknowledged send waits behind the four earlier writes, so MostAtOnce is read only
		// after all of them are done.
		await transport.SendAsync(new byte[] { 5 });

		Assert.Equal(1, connection.MostAtOnce);
	}

	[Fact]
	public async Task NotificationsComeThroughAsReceivedBytes()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 20);
		await using var transport = Transport(connection);
		var received = new List<byte[]>();
		transport.BytesReceived += bytes => received.Add(bytes.ToArray());

		connection.Notify(new byte[] { 1, 2, 3 });

		Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(received));
	}

	[Fact]
	public async Task AFailedWriteDropsTheLink()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 20)
		{
			WriteError = new IOException("the radio went away")
		};
		await using var transport = Transport(connection);
		var reasons = new List<string>();
		transport.Disconnected += reasons.Add;

		// The fake throws before recording the write, so no bytes reach the radio at all.
		await Assert.ThrowsAnyAsync<Exception>(() => transport.SendAsync(new byte[10]).AsTask());

		Assert.Single(reasons);
		Assert.False(transport.IsConnected);
	}

	[Fact]
	public async Task TheRadioDroppingIsPassedOn()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 20);
		await using var transport = Transport(connection);
		var reasons = new List<string>();
		transport.Disconnected += reasons.Add;

		// The fake raises Disconnected on each call, so the second drop checks that the transport
		// reports a disconnect only once.
		connection.Drop();
		connection.Drop();

		Assert.Single(reasons);
	}

	[Fact]
	public async Task NothingCanBeSentAfterDisposing()
	{
		var connection = new FakeBleNusConnection(maxWriteLength: 20);
		var transport = Transport(connection);
		await transport.DisposeAsync();

		// Assert.Throws, not ThrowsAsync, means the test expects SendAsync to throw before it
		// returns a ValueTask.
		Assert.Throws<BridgeNotConnectedException>(() => transport.SendAsync(new byte[1]));
		Assert.Equal(1, connection.Disposals);
	}
}
