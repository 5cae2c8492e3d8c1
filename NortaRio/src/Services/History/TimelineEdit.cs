using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Services.History;

/// <summary>
/// One undoable step: the parts hold the state from before the change.
/// </summary>
public class TimelineEdit
{
	// devices of the edits merged into this one
	private readonly List<IDeviceProgram> _mergedDevices = new();

	public TimelineEdit(string label, IDeviceProgram? program = null, Recording? recording = null, OutputInfo? output = null)
	{
		Name = label;
		Device = program;
		Recording = recording;
		Output = output;
	}

	public string Name { get; set; }

	// null means the edit is not tied to one device
	public IDeviceProgram? Device { get; }

	public Recording? Recording { get; }

	public OutputInfo? Output { get; }

	public List<IHistoryPart> Parts { get; } = new();

	public bool ChangesAudio => Parts.Any(p => p is AudioPart);

	// this edit's device and those of the edits merged into it
	public IEnumerable<IDeviceProgram> AllDevices()
	{
		var all = new List<IDeviceProgram>();
		if (Device != null)
			all.Add(Device);
		foreach (var device in _mergedDevices)
			if (!all.Contains(device))
				all.Add(device);
		return all;
	}

	internal void AddDevice(IDeviceProgram? device)
	{
		if (device != null && device != Device && !_mergedDevices.Contains(device))
			_mergedDevices.Add(device);
	}

	// puts every part back, the last added first, so the earliest captured state wins
	public void Restore()
	{
		for (int i = Parts.Count - 1; i >= 0; i--)
			Parts[i].Restore();
	}

	// an edit like this one holding the state as it is now, to go the other way
	internal TimelineEdit CaptureNow()
	{
		var inverse = new TimelineEdit(Name, Device, Recording, Output);
		foreach (var device in _mergedDevices)
			inverse.AddDevice(device);
		foreach (var part in Parts)
			inverse.Parts.Add(part.CaptureNow());
		return inverse;
	}
}
