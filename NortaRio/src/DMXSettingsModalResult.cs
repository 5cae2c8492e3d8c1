/*
 * Result flags returned when the DMX settings modal closes.
 */
namespace NortaRio;

public class DMXSettingsModalResult
{
	public bool WasSaved { get; set; }
	public bool Remove { get; set; }

	public bool OpenDmxCreator { get; set; }

	public DMXSettingsModalResult(bool result)
	{
		WasSaved = result;
	}
}
