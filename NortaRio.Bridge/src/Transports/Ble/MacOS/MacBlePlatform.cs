/*
 * Declares the macOS central-manager states and the characteristic write types.
 */
namespace NortaRio.Bridge.Transports.Ble.MacOS;

internal enum CentralManagerState { Unknown, Resetting, Unsupported, Unauthorized, PoweredOff, PoweredOn }
internal enum CharacteristicWriteType { WithResponse, WithoutResponse }
