using NortaRio.Bridge;
using NortaRio.Bridge.Events;
using Avalonia.Threading;

namespace NortaRio.Services;

/// <summary>
/// Which controllers are on the bus, kept up to date as the bus changes, and announced to the application.
/// </summary>
/// <remarks>
/// Application-wide, not per window - one bridge serves the whole application.
/// </remarks>
public static class BusPresenceService
{
	/// <summary>
	/// Guards Start so a second call doesn't subscribe the handlers twice. It is read and set
	/// without the lock, so Start is expected to be called from one thread.
	/// </summary>
	private static bool _listening;

	/// <summary>
	/// Starts listening to the bridge.
	/// </summary>
	public static void Start()
	{
		if (_listening)
			return;

		_listening = true;

		BridgeServiceHost.Instance.BusDeviceSeen += OnBusDeviceSeen;
		BridgeServiceHost.Instance.StateChanged += OnStateChanged;
		BridgeServiceHost.Instance.ConnectionLost += OnConnectionLost;
	}

	/// <summary>
	/// For its device has been seen on the bus.
	/// </summary>
	/// <param name="deviceId">The device's id.</param>
	/// <returns>true if present, otherwise false.</returns>
	public static bool IsPresent(string? deviceId)
	{
		if (string.IsNullOrWhiteSpace(deviceId))
			return false;

		// The bridge raises its events off the UI thread, so every read and write of _present goes
		// through _gate.
		lock (_gate)
		{
			return _present.ContainsKey(deviceId);
		}
	}

	/// <summary>
	/// The controllers currently on the bus.
	/// </summary>
	public static IReadOnlyList<BusDevice> Devices
	{
		get
		{
			lock (_gate)
			{
				// Hands back a copy so callers can enumerate it after the lock is released without
				// racing the bridge's events.
				return _present.Values.ToList();
			}
		}
	}

	/// <summary>
	/// The model name of a device on the bus, or null if it isn't connected or hasn't introduced itself.
	/// </summary>
	/// <param name="deviceId">The device's id.</param>
	/// <returns>The name, or null.</returns>
	public static string? Name(string? deviceId)
	{
		if (string.IsNullOrWhiteSpace(deviceId))
			return null;

		lock (_gate)
		{
			return _present.TryGetValue(deviceId, out BusDevice? found) ? found.Model?.Name : null;
		}
	}

	/// <summary>
	/// The firmware version a device reported, or null if it isn't connected or hasn't introduced itself.
	/// </summary>
	/// <param name="deviceId">The device's id.</param>
	/// <returns>The version, or null.</returns>
	public static int? FirmwareVersion(string? deviceId)
	{
		if (string.IsNullOrWhiteSpace(deviceId))
			return null;

		lock (_gate)
		{
			byte? version = _present.TryGetValue(deviceId, out BusDevice? found) ? found.Model?.FirmwareVersion : null;

			// Widens the reported byte to int, keeping null for a device that is absent or has not
			// introduced itself.
			return version is null ? null : version.Value;
		}
	}

	/// <summary>
	/// Remembers a set of devices supplied directly, without hearing them back from the bridge as events.
	/// </summary>
	/// <param name="devices">The devices the bridge found.</param>
	public static void Remember(IEnumerable<BusDevice> devices)
	{
		// Collects only the ids that are new, so devices already present are updated quietly and
		// not announced again.
		List<string> allPresent = [];

		lock (_gate)
		{
			foreach (BusDevice device in devices)
			{
				string deviceId = device.Id.ToString();

				if (!_present.ContainsKey(deviceId))
					allPresent.Add(deviceId);

				_present[deviceId] = device;
			}
		}

		// Announcing and rechecking happen outside the lock, so a handler that reads Devices or
		// IsPresent cannot deadlock against it.
		foreach (string deviceId in allPresent)
			Announce(deviceId);

		if (allPresent.Count > 0)
			DeviceBinding.Recheck();
	}

	/// <summary>
	/// For a controller has answered anywhere on the bus.
	/// </summary>
	/// <param name="sender">Unused.</param>
	/// <param name="e">The device that was seen.</param>
	private static void OnBusDeviceSeen(object? sender, BusDeviceEventArgs e)
	{
		string deviceId = e.Device.Id.ToString();

		bool arrived;
		bool gotModel;

		lock (_gate)
		{
			_present.TryGetValue(deviceId, out BusDevice? previous);

			arrived = previous is null;
			// A device is often seen first without its model. The later sighting that brings the
			// model needs a recheck too, because auto-binding compares model numbers.
			gotModel = previous?.Model is null && e.Device.Model is not null;

			_present[deviceId] = e.Device;
		}

		// Only a first sighting is announced. Repeat sightings just replace the stored entry.
		if (arrived)
			Announce(deviceId);

		if (arrived || gotModel)
			DeviceBinding.Recheck();
	}

	/// <summary>
	/// For the state of the bridge's port has changed.
	/// </summary>
	/// <param name="sender">Unused.</param>
	/// <param name="e">The new state.</param>
	private static void OnStateChanged(object? sender, BridgeConnectionStateChangedEventArgs e)
	{
		// Clear runs before the state is published, so listeners woken by the state change already
		// see an empty bus.
		if (e.State is BridgeConnectionState.Disconnected)
			Clear();

		Dispatcher.UIThread.Post(() => PubSubService.Publish(PubSubService.BRIDGE_STATE_CHANGED));
	}

	/// <summary>
	/// For the link has dropped without being closed.
	/// </summary>
	/// <param name="sender">Unused.</param>
	/// <param name="e">Why it dropped.</param>
	private static void OnConnectionLost(object? sender, BridgeConnectionLostEventArgs e)
	{
		Clear();
	}

	/// <summary>
	/// Forgets everything seen.
	/// </summary>
	private static void Clear()
	{
		string[] lost;

		lock (_gate)
		{
			// The keys are copied under the lock so that each lost device can be announced after
			// the lock is released.
			lost = [.. _present.Keys];
			_present.Clear();
		}

		foreach (string deviceId in lost)
			Announce(deviceId);
	}

	/// <summary>
	/// Tells the application a device appeared or left, on the UI thread.
	/// </summary>
	/// <param name="deviceId">The device's id.</param>
	private static void Announce(string deviceId)
	{
		Dispatcher.UIThread.Post(() => PubSubService.Publish(PubSubService.DEVICE_BUS_PRESENCE_CHANGED, deviceId));
	}

	/// <summary>
	/// Ids compare case-insensitively, matching the comparison DeviceBinding uses for the stored
	/// hardware id.
	/// </summary>
	private static readonly Dictionary<string, BusDevice> _present = new(StringComparer.OrdinalIgnoreCase);
	private static readonly object _gate = new();
}

/// <summary>
/// How far a read has got, so the window can show something while it goes.
/// </summary>
/// <param name="What">What is being read.</param>
/// <param name="Fraction">How far through it is, from 0 to 1.</param>
public sealed record BusReadProgress(string What, double Fraction);
