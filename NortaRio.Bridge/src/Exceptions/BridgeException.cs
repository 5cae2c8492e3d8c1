/*
 * Defines exceptions for failures a caller can act on, all deriving from BridgeException so that
 * one catch covers them. Each subclass stands for one cause: no connection, a timeout, an error
 * status in a reply, a protocol version mismatch, firmware that cannot update itself, an endpoint
 * that never answered, a transport failure, missing BLE support, or a device's BadAck. Most of
 * them build their message from their arguments and also keep those arguments as properties, so
 * code can react without parsing text.
 */
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Transports;
using AbyssBusPacketType = NortaRio.Bridge.AbyssBus.AbyssPacketType;

namespace NortaRio.Bridge.Exceptions;

/// <summary>Base for failures the caller can act on, as opposed to programming errors.</summary>
public class BridgeException : Exception
{
    public BridgeException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class BridgeNotConnectedException : BridgeException
{
    public BridgeNotConnectedException() : base("Not connected to an Abyss Bridge")
    {
    }
}

/// <summary>The bridge did not answer in time.</summary>
public sealed class BridgeTimeoutException : BridgeException
{
    /// <summary>
    /// The timeout prints in seconds with up to three decimals, so 1.5 s reads "Timed out after 1.5
    /// s waiting for" the operation, and 0.12345 s reads "0.123 s".
    /// </summary>
    public BridgeTimeoutException(string operation, TimeSpan timeout)
        : base($"Timed out after {timeout.TotalSeconds:0.###} s waiting for {operation}")
    {
        Operation = operation;
        Timeout = timeout;
    }

    public string Operation { get; }
    public TimeSpan Timeout { get; }
}

/// <summary>The bridge answered, and the answer was an error.</summary>
public sealed class BridgeProtocolException : BridgeException
{
    /// <summary>
    /// Request is the wrapper type the bridge answered, and Status is the error it gave. Extra may
    /// be null.
    /// </summary>
    public BridgeProtocolException(WrapperType request, WrapperStatus status, byte[]? extra)
        : base($"The Bridge answered {request} with {status}")
    {
        Request = request;
        Status = status;
        Extra = extra;
    }

    public WrapperType Request { get; }
    public WrapperStatus Status { get; }

    /// <summary>Status-specific detail, raw so callers can decode what they understand.</summary>
    public byte[]? Extra { get; }
}

public sealed class BridgeVersionMismatchException : BridgeException
{
    /// <summary>
    /// Both versions are single protocol bytes, kept so a caller can tell whether the bridge or
    /// this library is the older one.
    /// </summary>
    public BridgeVersionMismatchException(byte bridgeVersion, byte supportedVersion)
        : base($"The Bridge speaks protocol version {bridgeVersion}, and this version of NortaRio speaks {supportedVersion}")
    {
        BridgeVersion = bridgeVersion;
        SupportedVersion = supportedVersion;
    }

    public byte BridgeVersion { get; }
    public byte SupportedVersion { get; }
}

public sealed class BridgeUpdateUnsupportedException : BridgeException
{
    public BridgeUpdateUnsupportedException()
        : base("This Bridge's firmware is too old to update itself. Update it once over USB, and after that it can be updated from NortaRio.")
    {
    }
}

/// <summary>The endpoint never answered the wrapper protocol.</summary>
public sealed class BridgeNotRespondingException : BridgeException
{
    /// <summary>
    /// The endpoint must not be null, since its DisplayName is read while the message is built. The
    /// whole endpoint is kept for the caller.
    /// </summary>
    public BridgeNotRespondingException(BridgeEndpoint endpoint)
        : base($"{endpoint.DisplayName} didn't answer as an Abyss Bridge")
    {
        Endpoint = endpoint;
    }

    public BridgeEndpoint Endpoint { get; }
}

/// <summary>A transport operation could not be completed.</summary>
public sealed class BridgeTransportException : BridgeException
{
    public BridgeTransportException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>Bluetooth LE is not available on this platform.</summary>
public sealed class BlePlatformUnavailableException : BridgeException
{
    /// <summary>
    /// The message is passed through unchanged, and Reason carries the classified cause alongside
    /// it.
    /// </summary>
    public BlePlatformUnavailableException(BleUnavailableReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }

    public BleUnavailableReason Reason { get; }
}

/// <summary>A bus device rejected a packet.</summary>
public sealed class AbyssBadAckException : BridgeException
{
    /// <summary>
    /// The type comes from the bus, named through the alias, not from WrapperType. For sender 42,
    /// the message reads "Device 42 refused" followed by the enum's name.
    /// </summary>
    public AbyssBadAckException(AbyssBusPacketType packetType, ulong senderId)
        : base($"Device {senderId} refused {packetType}")
    {
        PacketType = packetType;
        SenderId = senderId;
    }

    public AbyssBusPacketType PacketType { get; }
    public ulong SenderId { get; }
}
