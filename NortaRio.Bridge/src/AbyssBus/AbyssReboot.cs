using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// Reboots the controller. A missing ack doesn't have to mean a failed reboot,
/// so while waiting for it we also watch for the boot notice the controller sends as it starts.
/// A controller that stays quiet gets another try.
/// </summary>
public static class AbyssReboot
{
    private const int Attempts = 3;
    private static readonly TimeSpan DefaultBootWait = TimeSpan.FromSeconds(10);

    public static async Task RebootAsync(
        this IAbyssBridgeService service,
        ulong targetId,
        CancellationToken cancellationToken = default,
        TimeSpan? bootWait = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var watching = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The boot watcher starts before the reboot is sent, so a boot notice that comes
            // before or instead of the ack is not missed.
            var booted = SawBootAsync(service, targetId, bootWait ?? DefaultBootWait, watching.Token);

            try
            {
                await service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.Reboot,
                    ReadOnlyMemory<byte>.Empty, targetId, null, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (AbyssBadAckException) when (attempt < Attempts)
            {
            }
            catch (BridgeTimeoutException)
            {
                // A controller that rebooted, or whose ack was lost behind traffic, is a success
                if (await booted.ConfigureAwait(false))
                {
                    return;
                }

                if (attempt >= Attempts)
                {
                    throw;
                }
            }
            finally
            {
                // This stops the boot watcher on every path, so no wait outlives its attempt.
                watching.Cancel();
            }
        }
    }

    private static async Task<bool> SawBootAsync(IAbyssBridgeService service, ulong targetId, TimeSpan wait, CancellationToken cancellationToken)
    {
        try
        {
            await service.WaitForAbyssPacketAsync(
                p => p.Type == AbyssPacketType.Boot && p.SenderId == targetId,
                wait, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
