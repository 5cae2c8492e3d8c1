using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Tests.TestSupport;

namespace NortaRio.Bridge.Tests.AbyssBus;

public sealed class RebootTests
{
    /// <summary>How an attempt to make the controller reboot ends.</summary>
    private enum Answer
    {
        /// <summary>It says so, and reboots.</summary>
        Ack,

        /// <summary>It says it will not.</summary>
        Reject,

        /// <summary>Nothing at all.</summary>
        Nothing,

        /// <summary>Nothing, and it reboots all the same.</summary>
        NoAckButBoots,
    }

    /// <summary>The controller the tests reboot.</summary>
    private const ulong ControllerId = 0x1E5E0800_00000001UL;

    private static readonly TimeSpan BootWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Answers every bus request sent, and a reboot request the way the
    /// next of the answers says. Returns a count of the reboots asked for
    /// whatever the answer was.
    /// </summary>
    private static Func<int> Controller(ScriptedTransport transport, params Answer[] answers)
    {
        var reboots = 0;
        transport.FrameSent += f =>
        {
            // Frames of other wrapper types, or payloads that do not parse, are left unanswered.
            if (f.RequestType != NortaRio.Bridge.Protocol.WrapperType.Abyss
                || !AbyssPacket.TryParse(f.Payload, out var sent))
            {
                return;
            }

            // Every bus request gets a transport-level reply first; without it the service would
            // wait on the frame itself, before any reboot answer matters.
            transport.ReplyWith(NortaRio.Bridge.Protocol.WrapperType.Abyss, [0]);

            if (sent.Type != AbyssPacketType.Reboot)
            {
                return;
            }

            // The count is one-based, so the first reboot takes answers[0]; once past the end, the
            // last answer repeats for every later attempt.
            var answer = answers[Math.Min(Interlocked.Increment(ref reboots), answers.Length) - 1];

            var reply = answer switch
            {
                Answer.Ack => AbyssPacket.CreateAck(
                    AbyssPacketType.Ack, AbyssPacketType.Reboot, ControllerId, 0),
                Answer.Reject => AbyssPacket.CreateAck(
                    AbyssPacketType.BadAck, AbyssPacketType.Reboot, ControllerId, 0),
                Answer.NoAckButBoots => AbyssPacket.Create(
                    AbyssPacketType.Boot, default, ControllerId, 0),
                _ => null
            };

            if (reply != null)
            {
                transport.SendUnsolicited(NortaRio.Bridge.Protocol.WrapperType.Abyss, reply.AsSpan().ToArray());
            }
        };

        // The count is bumped inside the event handler with Interlocked, so it is read back with
        // Volatile for the test's thread.
        return () => Volatile.Read(ref reboots);
    }

    [Fact]
    public async Task AnAckedRebootIsOnlySentOnce()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = Controller(transport, Answer.Ack);

        await service.RebootAsync(ControllerId, bootWait: BootWait);

        // An ack must end the reboot without a second request.
        Assert.Equal(1, reboots());
    }

    [Fact]
    public async Task ALostAckIsNotSentAgainIfTheControllerCameBack()
    {
        // The ack is lost, but the controller reboots anyway; its boot
        // message is answer enough, and the request is not sent again.
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = Controller(transport, Answer.NoAckButBoots);

        await service.RebootAsync(ControllerId, bootWait: BootWait);

        // The boot message from this controller stands in for the lost ack.
        Assert.Equal(1, reboots());
    }

    [Fact]
    public async Task ARebootThatNeverLandsIsSentAgain()
    {
        // Sent, no ack, no word from the board either: the request is
        // asked again.
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = Controller(transport, Answer.Nothing, Answer.Ack);

        // The short boot wait keeps the silent first attempt from stretching the test before the
        // retry.
        await service.RebootAsync(ControllerId, bootWait: TimeSpan.FromMilliseconds(100));

        Assert.Equal(2, reboots());
    }

    [Fact]
    public async Task ARejectedRebootIsSentAgain()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = Controller(transport, Answer.Reject, Answer.Ack);

        await service.RebootAsync(ControllerId, bootWait: BootWait);

        // A rejection counts as a failed attempt, so the second request gets the ack.
        Assert.Equal(2, reboots());
    }

    [Fact]
    public async Task ARebootThatNeverLandsGivesUpInTheEnd()
    {
        // Asking again is no guarantee the controller is reachable — a
        // device can have dropped off the bus altogether, and the service
        // still cannot be left waiting for it.
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = Controller(transport, Answer.Nothing);

        await Assert.ThrowsAsync<BridgeTimeoutException>(
            () => service.RebootAsync(ControllerId, bootWait: TimeSpan.FromMilliseconds(100)));

        // With only silence, the service sends three requests in all before throwing the timeout.
        Assert.Equal(3, reboots());
    }

    [Fact]
    public async Task ABootFromADifferentControllerDoesNotCount()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var reboots = 0;
        transport.FrameSent += f =>
        {
            if (f.RequestType != NortaRio.Bridge.Protocol.WrapperType.Abyss
                || !AbyssPacket.TryParse(f.Payload, out var sent))
            {
                return;
            }

            transport.ReplyWith(NortaRio.Bridge.Protocol.WrapperType.Abyss, [0]);

            if (sent.Type is not AbyssPacketType.Reboot)
            {
                return;
            }

            // The first reboot request is followed by another controller's boot message, which
            // must not end the wait; the second gets a real ack.
            if (Interlocked.Increment(ref reboots) == 1)
            {
                // Another controller's boot, not the one the reboot was sent to.
                transport.SendUnsolicited(
                    NortaRio.Bridge.Protocol.WrapperType.Abyss,
                    AbyssPacket.Create(AbyssPacketType.Boot, default, 0x1E5E0800_00000002UL, 0).AsSpan().ToArray());
            }
            else
            {
                transport.SendUnsolicited(
                    NortaRio.Bridge.Protocol.WrapperType.Abyss,
                    AbyssPacket.CreateAck(
                        AbyssPacketType.Ack, AbyssPacketType.Reboot, ControllerId, 0).AsSpan().ToArray());
            }
        };

        await service.RebootAsync(ControllerId, bootWait: TimeSpan.FromMilliseconds(100));

        // Two requests prove the foreign boot was ignored and the request sent again.
        Assert.Equal(2, reboots);
    }
}
