namespace NortaRio.Bridge.Transports.Ble
{
    /// <summary>
    /// One BLE device spotted during a scan, carrying just enough to build a
    /// transport from later.
    ///
    /// Kept as plain values rather than whatever the host platform hands back -
    /// nothing downstream should have to care which stack found the device.
    /// </summary>
    public sealed record BleAdvertisement(string Id, string Name, int Rssi);
}
