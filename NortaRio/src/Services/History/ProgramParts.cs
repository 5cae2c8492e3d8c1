/*
 * Undo snapshots of program-level state: each constructor copies one target object's current
 * values, Restore writes them back into that same object, and CaptureNow snapshots the same target
 * again, which TimelineEdit uses to build the redo step. The target is exposed as a property
 * (Output, Device or Program), so TimelineHistory can tell whether two parts of a merged edit
 * cover the same object.
 */
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Services.History;

/// <summary>
/// The editable settings of one output, written back into the same object.
/// </summary>
public class OutputPart : IHistoryPart
{
	private readonly string _name;
	private readonly OutputType _displayType;
	private readonly string _color;
	private readonly string _recordKey;
	private readonly Dictionary<string, string> _metadata;
	private readonly int _slot;

	public OutputPart(OutputInfo output)
	{
		Output = output;
		_name = output.Name;
		_displayType = output.DisplayType;
		_color = output.Color;
		_recordKey = output.RecordKey;
		// Copied, so later changes to the output's metadata don't reach the snapshot.
		_metadata = new Dictionary<string, string>(output.Metadata);
		// Only DMX outputs have a slot; other outputs store 0, which Restore never writes back.
		_slot = (output as DMXInfo)?.Slot ?? 0;
	}

	public OutputInfo Output { get; }

	public IHistoryPart CaptureNow() => new OutputPart(Output);

	public void Restore()
	{
		Output.Name = _name;
		Output.DisplayType = _displayType;
		Output.Color = _color;
		Output.RecordKey = _recordKey;
		// Cleared first so keys added after the capture are removed, not just left in place.
		Output.Metadata.Clear();
		foreach (var (key, value) in _metadata)
			Output.Metadata[key] = value;
		if (Output is DMXInfo dmx)
			dmx.Slot = _slot;
	}
}

/// <summary>
/// The values of a device's settings.
/// </summary>
public class DeviceConfigPart : IHistoryPart
{
	private readonly List<(ConfigBase Option, object Value)> _values;

	public DeviceConfigPart(IDeviceProgram device)
	{
		Device = device;
		// Pairs each option object with its value at capture time; Restore sets only these
		// options, so options added to the device later keep their values.
		_values = device.DeviceConfig.Select(o => (o, o.GetValue())).ToList();
	}

	public IDeviceProgram Device { get; }

	public IHistoryPart CaptureNow() => new DeviceConfigPart(Device);

	public void Restore()
	{
		foreach (var (option, value) in _values)
			option.SetValue(value);
	}
}

/// <summary>
/// The name a device goes by.
/// </summary>
public class DeviceNamePart : IHistoryPart
{
	private readonly string _name;

	public DeviceNamePart(IDeviceProgram device)
	{
		Device = device;
		_name = device.FriendlyName;
	}

	public IDeviceProgram Device { get; }

	public IHistoryPart CaptureNow() => new DeviceNamePart(Device);

	public void Restore() => Device.FriendlyName = _name;
}

/// <summary>
/// Which devices a program holds, and so which recordings it offers.
/// </summary>
public class DeviceListPart : IHistoryPart
{
	private readonly List<IDeviceProgram> _devices;
	private readonly List<RecordingInfo> _recordings;

	public DeviceListPart(AbyssProgram program)
	{
		Program = program;
		_devices = program.Devices.ToList();
		_recordings = program.AvailableRecordings.ToList();
	}

	public AbyssProgram Program { get; }

	public IHistoryPart CaptureNow() => new DeviceListPart(Program);

	public void Restore()
	{
		// The program's own lists are emptied and refilled in place, so anything holding them sees
		// the restored contents.
		Program.Devices.Clear();
		Program.Devices.AddRange(_devices);
		Program.AvailableRecordings.Clear();
		Program.AvailableRecordings.AddRange(_recordings);
	}
}
