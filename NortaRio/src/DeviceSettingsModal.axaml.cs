/*
 * Renders a device program's configuration options into the modal. It closes the "DialogHost"
 * dialog with true on OK and false otherwise. Removal also broadcasts the device's hardware id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using NortaRio.Utils;
using NortaRio.Services;
using NortaRio.Contracts.Devices;
using DialogHostAvalonia;

namespace NortaRio;

public partial class DeviceSettingsModal : UserControl
{
    private readonly IDeviceProgram program;

    public DeviceSettingsModal(IDeviceProgram program)
    {
        this.program = program;
        // Options are rendered on Loaded, after InitializeComponent has created ConfigOptions.
        Loaded += DeviceSettingsModal_Loaded;

		InitializeComponent();
    }

	private void DeviceSettingsModal_Loaded(object? sender, RoutedEventArgs e)
	{
		ModalTitle.Text = $"Device Settings for \"{program?.FriendlyName}\"";
		RenderSettings();
    }

	/// <summary>
	/// Passes null, so the Loaded handler titles the modal but renders no options.
	/// </summary>
	public DeviceSettingsModal() : this(null!) { }

	private void RenderSettings()
	{
		if (program == null) return;
		ConfigOptionRenderer.Render(ConfigOptions, program.DeviceConfig);
	}

	private void SaveBeforeClose()
	{
	}

	private void OnOkClick(object? sender, RoutedEventArgs e)
	{
		SaveBeforeClose();
		DialogHost.Close("DialogHost", true);
	}

	private void OnCancelClick(object? sender, RoutedEventArgs e)
	{
		DialogHost.Close("DialogHost", false);
	}	
	
	private void OnCloseClick(object? sender, RoutedEventArgs e)
	{
		DialogHost.Close("DialogHost", false);
	}

	private void OnRemoveClick(object? sender, RoutedEventArgs e)
	{
		DialogHost.Close("DialogHost", false);
		// Removal is reported to subscribers by device id rather than through the dialog result,
		// which is simply false.
		PubSubService.Publish(PubSubService.DEVICE_REMOVED, program.Hardware.DeviceId);
    }
}
