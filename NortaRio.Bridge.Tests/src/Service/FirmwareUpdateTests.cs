/*
 * Drives firmware updates through AbyssBridgeService against a scripted transport and checks the
 * frames it sends. Each test builds a service with Bridge, which answers pings with a chosen
 * protocol version and every other frame with a test-supplied reply, a single zero byte by
 * default, or silence when that reply is null. UpdateFirmwareAsync sends the image, and the
 * assertions then read the transport's record of sent frames, filtered by UpdateFrames to the
 * begin, data and end types.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.Service;

public class FirmwareUpdateTests
{
   private static (AbyssBridgeService Service, ScriptedTransport Transport) Bridge(
      Func<WrapperFrame, byte[]?>? answer = null,
      byte protocolVersion = 1)
   {
      var transport = new ScriptedTransport();
      transport.FrameSent += (WrapperFrame frame) =>
      {
         if (frame.RequestType == WrapperType.Ping)
         {
            transport.ReplyToPing(protocolVersion);
            return;
         }

         byte[]? reply = answer is null ? new byte[1] : answer(frame);
         if (reply is not null)
            transport.ReplyWith(frame.RequestType, reply);
      };
      return (new AbyssBridgeService(TestService.Options(transport)), transport);
   }

   /// <summary>
   /// Byte i holds i modulo 256, so a 600-byte image runs 0 to 255 twice and then 0 to 87.
   /// </summary>
   private static byte[] Image(int length) => Enumerable.Range(start: 0, length).Select(i => (byte)i).ToArray();

   private static List<WrapperFrame> UpdateFrames(ScriptedTransport transport) =>
      transport.Sent.Where(f => f.RequestType is WrapperType.UpdateBegin or WrapperType.UpdateData or WrapperType.UpdateEnd)
         .ToList();

   [Fact]
   public async Task OverBluetoothEachChunkFitsInOneWrite()
   {
      var (service, transport) = Bridge();
      await using (service)
      {
         // With single writes capped at 100 bytes, the 600-byte image has to go out in several
         // UpdateData frames.
         transport.LargestSingleWrite = 100;

         byte[] image = Image(length: 600);
         await service.UpdateFirmwareAsync(transport.Endpoint, image);

         Assert.True(transport.LargestWriteSeen <= 100,
            $"A write of {transport.LargestWriteSeen} bytes would have been split");
         // Each data payload starts with four bytes that are not image bytes. Once those are
         // subtracted, the chunks summed together must equal the image length.
         var received = UpdateFrames(transport).Where(f => f.RequestType == WrapperType.UpdateData)
            .Sum(f => f.Payload.Length - 4);
         Assert.Equal(image.Length, received);
      }
   }

   [Fact]
   public async Task TheBeginCarriesTheSizeAndHashOfTheWholeImage()
   {
      var (service, transport) = Bridge();
      await using (service)
      {
         byte[] image = Image(length: 600);
         await service.UpdateFirmwareAsync(transport.Endpoint, image);

         byte[] begin = UpdateFrames(transport).First().Payload;
         // The begin payload holds the image length as a little-endian uint32 at offset 0,
         // followed by the 32-byte SHA-256 of the image at offset 4.
         Assert.Equal((uint)image.Length, BinaryPrimitives.ReadUInt32LittleEndian(begin));
         Assert.Equal(SHA256.HashData(image), begin.AsSpan(4, 32).ToArray());
      }
   }

   [Fact]
   public async Task ABridgeOnAnotherProtocolVersionCanStillBeUpdated()
   {
      var (service, transport) = Bridge(protocolVersion: 6);
      await using (service)
      {
         await service.UpdateFirmwareAsync(transport.Endpoint, Image(length: 100));

         // The only way out for such a bridge.
         Assert.Contains(transport.Sent, f => f.RequestType == WrapperType.UpdateEnd);
      }
   }

   [Fact]
   public async Task AChunkThatGoesUnansweredIsSentAgain()
   {
      bool answeredFirst = false;

      var (service, transport) = Bridge(frame =>
      {
         // Every frame except the first UpdateData gets the reply {0}. That first one returns
         // null, so it is never answered.
         if (frame.RequestType != WrapperType.UpdateData || answeredFirst)
            return [0];

         answeredFirst = true;
         return null; // this one gets lost
      });
      await using (service)
      {
         await service.UpdateFirmwareAsync(transport.Endpoint, Image(length: 100));

         // A 100-byte image needs only one chunk here, so two data frames mean the unanswered
         // chunk was sent again exactly once.
         Assert.Equal(2, transport.Sent.Count(f => f.RequestType == WrapperType.UpdateData));
      }
   }

   /// <summary>
   /// A bridge that cannot understand what the update is is refused before a single chunk has been
   /// sent. Firing data at it would end with several rejected chunks and an unexplained error.
   /// </summary>
   [Fact]
   public async Task ABridgeTooOldToUpdateItselfSaysSo()
   {
      // Every non-ping reply, the one to UpdateBegin included, is the single byte 3. The service
      // must turn that into BridgeUpdateUnsupportedException before any data goes out.
      var (service, transport) = Bridge(_ => new byte[] { 3 });
      await using (service)
      {
         await Assert.ThrowsAsync<BridgeUpdateUnsupportedException>(() =>
            service.UpdateFirmwareAsync(transport.Endpoint, Image(length: 100)));
         Assert.DoesNotContain(transport.Sent, f => f.RequestType == WrapperType.UpdateData);
      }
   }

   [Fact]
   public async Task AFailedCheckSaysWhy()
   {
      // DATA_DENIED + the SDK's own reason.
      var (service, transport) = Bridge(frame =>
         frame.RequestType == WrapperType.UpdateEnd ? [4, 0x05] : [0]);
      await using (service)
      {
         // The reason the bridge gives in its UpdateEnd reply has to reach the exception message
         // in words a user can read.
         var e = await Assert.ThrowsAsync<BridgeException>(() =>
            service.UpdateFirmwareAsync(transport.Endpoint, Image(length: 100)));
         Assert.Contains("damaged", e.Message);
      }
   }
}
