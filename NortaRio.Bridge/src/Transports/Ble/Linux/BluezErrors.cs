using NortaRio.Bridge.Exceptions;
using Tmds.DBus.Protocol;

namespace NortaRio.Bridge.Transports.Ble.Linux;

/// <summary>
/// Turns what BlueZ says into something the app can act on.
/// </summary>
/// <remarks>
/// <para>
/// Most BlueZ failures look alike out of D-Bus: a marshalling error, a
/// service name the bus doesn't know, a call rejected for want of a
/// permission. Leaving that raw would tell a user "
/// <c>org.freedesktop.DBus.Error.ServiceUnknown</c>" when what they need
/// to hear is "install BlueZ and start it", so the names the user can act
/// on are checked for here, before anything else.
/// </para>
/// <para>
/// That <c>ServiceUnknown</c> is BlueZ being absent, and it is reported
/// as <c>StackUnavailable</c> with a message saying so plainly.
/// </para>
/// <para>
/// Everything else is reported as a transport failure. BlueZ's own
/// wording is kept, since bug reports are far easier to act on for
/// containing the exact error that failed.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class BluezErrors
{
    /// <summary>An error ready for a user.</summary>
    public static Exception Describe(Exception error)
    {
        // Errors already in the app's own form pass through unchanged, so describing an error
        // twice never wraps it again.
        if (error is BridgeException)
        {
            return error;
        }

        if (error is DBusException dbus)
        {
            // A missing service name on the bus means BlueZ is not installed or not running; the
            // user can fix that, so it gets its own reason and wording.
            if (dbus.ErrorName == "org.freedesktop.DBus.Error.ServiceUnknown")
            {
                return new BlePlatformUnavailableException(
                    BleUnavailableReason.StackUnavailable,
                    "BlueZ isn't running on this computer, so install it or start the bluetooth service.");
            }

            // A refused call is a permission matter rather than a broken link, reported so the
            // user knows to change group membership.
            if (dbus.ErrorName == "org.freedesktop.DBus.Error.AccessDenied")
            {
                return new BlePlatformUnavailableException(
                    BleUnavailableReason.PermissionDenied,
                    "BlueZ refused access. This user may need to be in the 'bluetooth' group.");
            }

            // Any other D-Bus error keeps BlueZ's name and message and the original exception, so
            // reports carry the exact failure.
            return new BridgeTransportException(
                $"BlueZ returned {dbus.ErrorName}: {dbus.Message}", dbus);
        }

        // Something that isn't a D-Bus error at all, such as the socket
        // refusing connections.
        return new BridgeTransportException(
            $"Talking to BlueZ failed: {error.Message}", error);
    }

    /// <summary>
    /// Whether a call failed because BlueZ was already doing the
    /// requested job, in which case there is nothing to report and the
    /// caller simply carries on.
    /// </summary>
    public static bool IsAlreadyInProgress(Exception error) =>
        error is DBusException dbus && dbus.ErrorName == "org.bluez.Error.InProgress";
}
