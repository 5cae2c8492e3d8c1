using System.Threading.Tasks;
using NortaRio.Contracts.Devices;
using NortaRio.Tools.Dmx.Fixtures;
using Avalonia.Controls;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
/// The DMX channel creator: a light/fog/effect programmer that mirrors lighting
/// consoles rather than DMX-by-hand stacking — slider + number per channel band
/// lanes, named presets, fixture ranges, and a programming list with label-based
/// "flash" review. Two ways to drive it: Launch offline and load existing data
/// onto a virtual device, or live from Art-Net.
/// </summary>
public sealed class DmxCreatorTool : ITool
{
	private DmxCreatorWindow? _open;
	private DmxCreatorSession? _session;

	public string Id => "dmx-creator";
	public string MenuHeader => "DMX Creator";
	public string Description => "Program DMX lights, fog machines and effects by colour and name, or record them live from Art-Net";

	public Task OpenAsync(IToolHost host) => OpenForAsync(host, null);

	public Task OpenForAsync(IToolHost host, IDeviceProgram? device)
	{
		if (_open != null)
		{
			// Only one window exists at a time; a second request reuses it and just switches to
			// the requested device.
			if (device != null) _open.Editor.ShowDevice(device);
			_open.Activate();
			return Task.CompletedTask;
		}

		// Fixtures survive closing and reopening the window: the session (and its
		// universe ownership) lives as long as the app session. Custom fixture
		// profiles live at a fixed place under LocalAppData.
		_session ??= new DmxCreatorSession(new FixtureLibrary(DmxCreatorSession.CustomFixturesFile()));
		var closed = new TaskCompletionSource();
		_open = new DmxCreatorWindow(new DmxCreatorViewModel(host, _session));
		if (device != null) _open.Editor.ShowDevice(device);
		// Clearing _open lets the next call build a fresh window; the returned task completes only
		// when this window closes.
		_open.Closed += (_, _) => { _open = null; closed.TrySetResult(); };
		// Show, not ShowDialog, keeps the host usable while the editor stays open.
		_open.Show(host.Owner);
		return closed.Task;
	}
}
