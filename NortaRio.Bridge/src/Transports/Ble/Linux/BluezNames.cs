namespace NortaRio.Bridge.Transports.Ble.Linux;

/// <summary>
/// DBus service, interface, property, and method names used to drive BlueZ over BLE.
/// </summary>
internal static class BluezNames
{
    /// <summary>DBus well-known name of the BlueZ daemon.</summary>
    public const string Service = "org.bluez";

    /// <summary>DBus object path of the BlueZ object tree root.</summary>
    public const string RootPath = "/";

    /// <summary>DBus ObjectManager interface, used to enumerate BlueZ objects and their interfaces.</summary>
    public const string ObjectManager = "org.freedesktop.DBus.ObjectManager";

    /// <summary>DBus Properties interface, used to read object properties and subscribe to changes.</summary>
    public const string Properties = "org.freedesktop.DBus.Properties";

    /// <summary>DBus interface implemented by a BLE adapter.</summary>
    public const string Adapter = "org.bluez.Adapter1";

    /// <summary>DBus interface implemented by a discovered BLE device.</summary>
    public const string Device = "org.bluez.Device1";

    /// <summary>DBus interface implemented by a BLE GATT service.</summary>
    public const string GattService = "org.bluez.GattService1";

    /// <summary>DBus interface implemented by a BLE GATT characteristic.</summary>
    public const string GattCharacteristic = "org.bluez.GattCharacteristic1";

    /// <summary>DBus error raised by BlueZ when the named service isn't present.</summary>
    public const string ServiceUnknownError = "org.freedesktop.DBus.Error.ServiceUnknown";

    /// <summary>DBus error raised when a call isn't permitted.</summary>
    public const string AccessDeniedError = "org.freedesktop.DBus.Error.AccessDenied";

    /// <summary>BlueZ error raised when the adapter is already busy with another procedure.</summary>
    public const string InProgressError = "org.bluez.Error.InProgress";
}
