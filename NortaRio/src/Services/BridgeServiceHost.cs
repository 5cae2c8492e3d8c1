using System;
using NortaRio.Bridge;
using NortaRio.Logging;
using Serilog;

namespace NortaRio.Services;

/// <summary>
/// The one <see cref="IAbyssBridgeService"/> every frontend shares, created the first time
/// <see cref="Instance"/> is asked for.
/// </summary>
public static class BridgeServiceHost
{
    /// <summary>
    /// Lazy defaults to thread-safe creation, so frontends racing for Instance still get one
    /// service.
    /// </summary>
    private static readonly Lazy<IAbyssBridgeService> _instance = new(() =>
        new AbyssBridgeService(new AbyssBridgeServiceOptions
        {
            Logger = LoggingService.GetLogger()
        }));

    public static IAbyssBridgeService Instance => _instance.Value;

    /// <summary>True once something has asked for the shared service.</summary>
    public static bool IsStarted => _instance.IsValueCreated;

    /// <summary>True when the shared service has been started and is connected.</summary>
    public static bool IsConnected => _instance.IsValueCreated && _instance.Value.State == BridgeConnectionState.Connected;

    /// <summary>Disposes the shared service, if it was ever started.</summary>
    public static void Shutdown()
    {
        // Without this check, reading Value here would create a service just to dispose it.
        if (_instance.IsValueCreated)
        {
            _instance.Value.Dispose();
        }
    }
}
