using System.Buffers.Binary;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.Service;

public class RequestTests
{
   /// <summary>
   /// 61-byte stats reply: byte 0 is the status, the bus packet count sits little-endian at offset
   /// 1 and the peer MTU at offset 41.
   /// </summary>
   private static byte[] StatsPayload(uint busPacketsSent, ushort mtu)
   {
      var payload = new byte[61];
      BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(start: 1), busPacketsSent);
      BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(start: 41), mtu);
      return payload;
   }

   [Fact]
   public async Task StatsAreParsed()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      transport.FrameSent += frame =>
      {
         if (frame.RequestType == WrapperType.Stats)
            transport.ReplyWith(WrapperType.Stats, StatsPayload(busPacketsSent: 17, mtu: 247));
      };

      var stats = await service.GetStatsAsync();

      Assert.Equal((uint)17, stats.BusPacketsSent);
      Assert.Equal((ushort)247, stats.PeerMtu);
   }

   [Fact]
   public async Task ASlowEventHandlerDoesNotHoldUpAReply()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      // The handler takes longer than the 2 s reply timeout, and the junk it handles comes just
      // before the reply.
      service.JunkReceived += (_, _) => Thread.Sleep(TimeSpan.FromSeconds(3));
      transport.FrameSent += frame =>
      {
         if (frame.RequestType != WrapperType.Stats) return;
         transport.SendUnsolicited(WrapperType.HostJunk, [1]);
         transport.ReplyWith(WrapperType.Stats, StatsPayload(busPacketsSent: 17, mtu: 247));
      };

      var stats = await service.GetStatsAsync();

      Assert.Equal((uint)17, stats.BusPacketsSent);
   }

   [Fact]
   public async Task EchoComesBackUnchanged()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      // The bridge echoes everything, flags byte and all.
      transport.FrameSent += frame =>
      {
         if (frame.RequestType == WrapperType.Echo)
            transport.ReplyWith(WrapperType.Echo, [0x00, .. frame.Payload]);
      };

      byte[] payload = [1, 2, 3, 0x00, 0xFF];
      byte[] echoed = await service.EchoAsync(payload);

      Assert.Equal(payload, echoed);
   }

   [Fact]
   public async Task EchoTooBigToComeBackIsRefused()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      // A maximum-sized request would be answered with one byte too many.
      await Assert.ThrowsAsync<ArgumentException>(() =>
         service.EchoAsync(new byte[256]));
   }

   [Fact]
   public async Task ARejectedRequestThrows()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      transport.FrameSent += frame =>
      {
         if (frame.RequestType == WrapperType.Stats)
            transport.ReplyWith(WrapperType.Stats, [(byte)WrapperStatus.Failed]);
      };

      var e = await Assert.ThrowsAsync<BridgeProtocolException>(() => service.GetStatsAsync());
      Assert.Equal(WrapperStatus.Failed, e.Status);
   }

   /// <summary>
   /// The definition of "connected". A second request's reply is indistinguishable from the first's,
   /// so two in flight at once would hand each one's answer to the other.
   /// </summary>
   [Fact]
   public async Task OnlyOneRequestIsEverInFlight()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      int inFlight = 0, highWater = 0;

      transport.FrameSent += frame =>
      {
         if (frame.RequestType != WrapperType.Stats)
            return;

         // Answered later on the notification thread, like a real stack — and only once the
         // previous one is gone.
         int now = Interlocked.Increment(ref inFlight);
         // Tracks the largest number of requests seen outstanding together; anything above 1 means
         // a second request was sent before the previous reply.
         Interlocked.Exchange(ref highWater, Math.Max(highWater, now));
         _ = Task.Run(async () =>
         {
            await Task.Delay(5);
            // Decremented before the reply is delivered, so the next request may only go out after
            // this counter is back at zero.
            Interlocked.Decrement(ref inFlight);
            transport.ReplyWith(WrapperType.Stats, StatsPayload(busPacketsSent: 1, mtu: 23));
         });
      };

      // Ten requests are issued at once; the service must serialize them, and all ten must still
      // be sent.
      await Task.WhenAll(Enumerable.Range(0, count: 10).Select(_ => service.GetStatsAsync()));

      Assert.Equal(1, highWater);
      Assert.Equal(10, transport.CountSent(WrapperType.Stats));
   }

   [Fact]
   public async Task NoReplyTimesOut()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      // No handler is attached, so the request can only end through its timeout.
      await Assert.ThrowsAsync<BridgeTimeoutException>(() => service.GetStatsAsync());
   }

   /// <summary>
   /// A reply that arrives after its request gave up must not be handed to the next one.
   ///
   /// A late notification used to be completed against whichever request happened to be waiting,
   /// and its <see cref="CancellationTokenSource"/> disposed while the next request was racing its
   /// timer against it.
   /// </summary>
   [Fact]
   public async Task ALateReplyIsNotHandedToTheNextRequest()
   {
      var transport = new ScriptedTransport();
      await using var service = await TestService.ConnectedAsync(transport);

      await Assert.ThrowsAsync<BridgeTimeoutException>(() => service.GetStatsAsync());

      // The first one shows up now.
      transport.ReplyWith(WrapperType.Stats, StatsPayload(busPacketsSent: 99, mtu: 247));
      // Gives the stray reply time to be delivered before the next request starts.
      await Task.Delay(TimeSpan.FromMilliseconds(100));

      // And the second one is not green-lit by it.
      await Assert.ThrowsAsync<BridgeTimeoutException>(() => service.GetStatsAsync());
   }
}
