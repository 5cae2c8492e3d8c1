using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using NortaRio.Tools.Dmx.ArtNet;
using Xunit;

namespace NortaRio.Tools.Dmx.Tests;

public class ArtNetTests
{
	[Fact]
	public void DmxPacketsReadBackTheirUniverseAndValues()
	{
		// The values 0..255 repeat, so a byte shifted by one position or a truncated universe
		// would fail the comparison.
		var values = Enumerable.Range(0, 512).Select(i => (byte)(i % 256)).ToArray();
		// 291 spreads across net, sub-net and universe (1:2:3), so every part of the address is
		// checked.
		var packet = ArtNetProtocol.BuildDmx(291, values);
		Assert.True(ArtNetProtocol.TryParseDmx(packet, out var universe, out var data));
		Assert.Equal(291, universe);
		Assert.Equal(512, data.Length);
		Assert.Equal(values, data.ToArray());
	}

	[Fact]
	public void ShortUniversesAreReadAsFarAsTheyGo()
	{
		var packet = ArtNetProtocol.BuildDmx(0, [10, 20, 30, 40]);
		Assert.True(ArtNetProtocol.TryParseDmx(packet, out _, out var data));
		Assert.Equal(new byte[] { 10, 20, 30, 40 }, data.ToArray());
	}

	[Fact]
	public void ALengthPastTheEndOfThePacketIsClipped()
	{
		var packet = ArtNetProtocol.BuildDmx(0, [1, 2, 3, 4]);
		// Byte 16 is taken as the high byte of the length, so setting it to 2 claims at least 512
		// data bytes.
		packet[16] = 2; // claims far more bytes than are there, only 4 are
		Assert.True(ArtNetProtocol.TryParseDmx(packet, out _, out var data));
		Assert.Equal(4, data.Length);
	}

	[Fact]
	public void OtherTrafficIsIgnored()
	{
		Assert.False(ArtNetProtocol.TryParseDmx(Encoding.ASCII.GetBytes("Not Art-Net at all, just noise"), out _, out _));
		Assert.False(ArtNetProtocol.TryParseDmx(ArtNetProtocol.BuildPoll(), out _, out _));
		// Three bytes are too short to hold an opcode, so no opcode is reported rather than an
		// exception.
		Assert.Null(ArtNetProtocol.OpCode([1, 2, 3]));
	}

	[Fact]
	public void PollsAreRecognised()
	{
		Assert.True(ArtNetProtocol.IsPoll(ArtNetProtocol.BuildPoll()));
		Assert.False(ArtNetProtocol.IsPoll(ArtNetProtocol.BuildDmx(0, new byte[2])));
	}

	[Fact]
	public void PollRepliesSayWhereWeAreAndWhatWeListenTo()
	{
		var reply = ArtNetProtocol.BuildPollReply(IPAddress.Parse("192.168.1.20"), 531, "NortaRio", "NortaRio DMX Creator", "#0001 Ready");
		// A poll reply is checked at a fixed 239 bytes, with fields at set offsets.
		Assert.Equal(239, reply.Length);
		Assert.Equal((ushort?)0x2100, ArtNetProtocol.OpCode(reply));
		Assert.Equal(new byte[] { 192, 168, 1, 20 }, reply[10..14]);
		// The port is read low byte first, so 6454 must come back from bytes 14 and 15 in that
		// order.
		Assert.Equal(6454, reply[14] | reply[15] << 8);

		// 531 → net 2, sub-net 1, universe 3
		Assert.Equal(2, reply[18]);
		Assert.Equal(1, reply[19]);
		Assert.Equal(3, reply[190]);
		// short and long names are where protocol tools look for them
		Assert.StartsWith("NortaRio", Encoding.ASCII.GetString(reply, 26, 18));
		// Byte 43 is the last of the 18-byte short name field, so it must hold a zero.
		Assert.Equal(0, reply[43]);
	}

	[Fact]
	public void UniversesAreDescribedTheWayConsolesShowThem()
	{
		Assert.Equal("0:0:0", ArtNetProtocol.Describe(0));
		Assert.Equal("1:2:3", ArtNetProtocol.Describe(291));
	}

	/// <summary>
	/// The receiver keeps the last values it heard for every universe, and
	/// notes when each stream was last heard.
	/// </summary>
	[Fact]
	public async Task ReceiverKeepsTheLatestValuesOfEachUniverse()
	{
		using var receiver = new ArtNetReceiver("Test", "Test");
		try
		{
			receiver.Start();
		}
		catch (SocketException)
		{
			return; // no usable socket in this environment
		}

		using var sender = new UdpClient();
		// The receiver must listen on port 6454 on loopback for this send to reach it.
		var target = new IPEndPoint(IPAddress.Loopback, 6454);
		var packet = ArtNetProtocol.BuildDmx(7, [11, 22, 33, 44]);

		var buffer = new byte[512];
		// UDP may not be as orderly as it looks, so we keep sending until the
		// packet has made its way across.
		for (int attempt = 0; attempt < 50 && !receiver.TryRead(7, buffer); attempt++)
		{
			await sender.SendAsync(packet, target);
			await Task.Delay(20);
		}

		Assert.True(receiver.TryRead(7, buffer));
		Assert.Equal(new byte[] { 11, 22, 33, 44 }, buffer[..4]);
		Assert.False(receiver.TryRead(8, buffer)); // nothing is sent on that universe
		Assert.True(receiver.PacketCount > 0);
		Assert.NotNull(receiver.SinceHeard(7));
	}
}
