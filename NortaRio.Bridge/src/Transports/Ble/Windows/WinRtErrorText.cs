using System.Runtime.Versioning;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace NortaRio.Bridge.Transports.Ble.Windows;

/// <summary>
/// Words for what Windows' Bluetooth calls report, so a failure says what went wrong rather than a
/// bare status or HRESULT.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class WinRtErrorText
{
    /// <summary>A GATT status, with the ATT error code the Bridge sent when there is one.</summary>
    public static string Explain(GattCommunicationStatus status, byte? protocolError) => status switch
    {
        GattCommunicationStatus.Success => "no error",
        GattCommunicationStatus.Unreachable => "the Bridge can't be reached; it may be out of range or switched off",
        GattCommunicationStatus.AccessDenied => "Windows denied access to the Bridge; check Bluetooth is allowed for apps in Settings",
        GattCommunicationStatus.ProtocolError when protocolError is { } code => $"the Bridge refused it (ATT error 0x{code:X2})",
        GattCommunicationStatus.ProtocolError => "the Bridge refused it",
        _ => status.ToString(),
    };

    /// <summary>An exception out of a WinRT call, by its HRESULT where that says more than the message.</summary>
    public static string Describe(Exception exception) => (uint)exception.HResult switch
    {
        0x80070490 => "Windows couldn't find the Bridge",
        0x800710DF => "the Bluetooth adapter isn't ready",
        0x80070005 => "Windows denied access to the Bridge",
        0x8007045A or 0x80070079 => "the Bridge stopped answering",
        _ => $"{exception.Message.Trim()} (0x{exception.HResult:X8})",
    };
}
