/*
 * Sets the title once from the device name and direction, then Update refreshes the file name, bar
 * and detail text for each progress step.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NortaRio;

/// <summary>Panel showing the progress of a file transfer to or from a device.</summary>
public partial class FileTransferProgressModal : UserControl
{
    public FileTransferProgressModal()
    {
        InitializeComponent();
    }

    public FileTransferProgressModal(string deviceName, bool reading = false) : this()
    {
        TitleText.Text = reading ? "Importing from \"" + deviceName + "\"" : "Exporting to \"" + deviceName + "\"";
    }

    public void Update(string file, double fraction, string detail = "")
    {
        FileText.Text = file;
        // Clamped to 0..1, so a fraction of 1.2 shows as 1.
        Bar.Value = Math.Clamp(fraction, 0d, 1d);
        DetailText.Text = detail;
    }
}
