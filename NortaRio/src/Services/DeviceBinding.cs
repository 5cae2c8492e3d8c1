using NortaRio.Bridge;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Contracts.Devices;
using NortaRio.Logging;
using NortaRio.Utils;
using Avalonia.Threading;

namespace NortaRio.Services;

/// <summary>
/// Ties a project's device to the controller on the bus that is that device.
/// </summary>
/// <remarks>
/// The bus id lives with the device, in its hardware.
/// </remarks>
public static class DeviceBinding
{
	/// <summary>
	/// Holds one project at a time. Calling Watch again replaces the project being watched.
	/// </summary>
	private static AbyssProgram? _program;

	/// <summary>
	/// Starts watching a project's device.
	/// </summary>
	/// <param name="program">The project whose device to watch.</param>
	public static void Watch(AbyssProgram program)
	{
		_program = program;
		Recheck();
	}

	/// <summary>
	/// Checks the binding again later, on the UI thread.
	/// </summary>
	public static void Recheck()
	{
		// Posting means callers on bridge threads never touch the project directly. Several quick
		// rechecks each run TryAutoBind in turn.
		Dispatcher.UIThread.Post(TryAutoBind);
	}

	/// <summary>
	/// Ties a device to a controller on the bus, marking the project as unsaved for the bind to not be lost rather than written anywhere immediately.
	/// </summary>
	/// <param name="device">The device to tie.</param>
	/// <param name="busDeviceId">The controller's id on the bus.</param>
	public static void Bind(IDeviceProgram device, string busDeviceId)
	{
		// Only a real change marks the project unsaved. Rebinding to the same id leaves the
		// project clean.
		if (Apply(device, busDeviceId))
			WindowUtils.UnsavedChanges = true;
	}

	/// <summary>
	/// Ties a device to a controller on the bus.
	/// </summary>
	/// <param name="device">The device to tie.</param>
	/// <param name="busDeviceId">The controller's id on the bus.</param>
	/// <returns>true if anything changed, otherwise false.</returns>
	private static bool Apply(IDeviceProgram device, string busDeviceId)
	{
		if (string.Equals(device.Hardware.DeviceId, busDeviceId, StringComparison.OrdinalIgnoreCase))
			return false;

		device.Hardware.DeviceId = busDeviceId;
		// Published so that views of the device refresh. Because this runs synchronously, Apply
		// must be called on the UI thread.
		PubSubService.Publish(PubSubService.DEVICE_BUS_PRESENCE_CHANGED, busDeviceId);

		return true;
	}

	/// <summary>
	/// Ties the project's device to the controller on the bus when there is only one of each.
	/// </summary>
	public static void TryAutoBind()
	{
		AbyssProgram? program = _program;

		if (program is null || !BridgeServiceHost.IsConnected)
			return;

		// Won't do it when there are two controller devices to choose between, nor when there are two controllers on the bus, as either choice could be wrong.
		List<IDeviceProgram> devices = [.. program.Devices.Where(d => d.Hardware is IAbyssBusDevice).Take(2)];
		IReadOnlyList<BusDevice> busDevices = BusPresenceService.Devices;

		if (devices.Count != 1 || busDevices.Count != 1)
			return;

		IDeviceProgram device = devices[0];
		BusDevice busDevice = busDevices[0];

		// Without a model the controller can't be matched yet. A mismatched model number means the
		// sole controller isn't this device.
		if (busDevice.Model is null || busDevice.Model.ModelNumber != device.Hardware.ModelNumber)
			return;

		// A false result means the device is already tied to this id, so nothing is logged and no
		// snackbar is shown again.
		if (!Apply(device, busDevice.Id.ToString()))
			return;

		// Unlike Bind, an automatic tie doesn't mark the project unsaved.
		string busDeviceId = device.Hardware.DeviceId;

		LoggingService.GetLogger().Information("Tied {Device} to {Id}, the only controller on the bus", device.FriendlyName, busDeviceId);
		WindowUtils.Snackbar?.Show($"\"{device.FriendlyName}\" tied to the PC-{busDevice.Model.ModelNumber} on the bus", AvaloniaDialogs.Views.Snackbar.DURATION_LONG);
	}
}
