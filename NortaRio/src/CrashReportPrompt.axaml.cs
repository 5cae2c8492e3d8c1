/*
 * Shows a crash-report window that either discards the recorded crash or sends it to support with
 * the user's contact details. From the initial view, ShowContactPage opens the contact form.
 * SubmitReport then shows a loading panel, builds the message and its attachments, and posts them.
 * On success it clears the stored crash and closes; on failure it logs the error and shows the
 * error panel. IgnoreReport clears the crash without sending anything, while the close button
 * leaves it in place.
 */
using System;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NortaRio.Utils;
using NortaRio.Contracts.Logging;
using Serilog.Core;
using NortaRio.Logging;

namespace NortaRio;

public partial class CrashReportPrompt : Window
{
    private Logger logger { get; set; } = LoggingService.GetLogger();
    public string? Name { get; set; }
    public string? Email { get; set; }
    public CrashReport Report { get; set; }

    public CrashReportPrompt() : this(new CrashReport())
    {
    }

    public CrashReportPrompt(CrashReport report)
    {
        Report = report;
        InitializeComponent();
        // Pre-fills both boxes from the saved user settings; the null-conditional chain leaves a
        // box empty when no settings or user exist.
        FullNameTextBox.Text = ProgramSettingsUtils.Settings?.User?.Name;
        EmailTextBox.Text = ProgramSettingsUtils.Settings?.User?.Email;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void IgnoreReport(object? sender, RoutedEventArgs e)
    {
        logger.Information("Ignored Program Crash");
        LoggingService.ClearCrash();
        Close();
    }

    private async void SubmitReport(object? sender, RoutedEventArgs e)
    {
        ContactForm.IsVisible = false;
        ErrorPanel.IsVisible = false;
        LoadingPanel.IsVisible = true;

        // Awaiting an empty call at Render priority lets the loading panel paint before the file
        // reads and upload begin.
        await Dispatcher.UIThread.InvokeAsync(() => {}, DispatcherPriority.Render);

        var settingsDirty = false;
        var anonymousReport = false;

        Name = FullNameTextBox.Text;
        // A whitespace-only name counts as anonymous, but the email check below uses
        // IsNullOrEmpty, so a whitespace-only email is sent and saved as typed.
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = "Anonymous Report";
            anonymousReport = true;
        }
        else if (Name != ProgramSettingsUtils.Settings.User.Name)
        {
            ProgramSettingsUtils.Settings.User.Name = Name;
            settingsDirty = true;
        }

        Email = EmailTextBox.Text;
        if (string.IsNullOrEmpty(Email))
        {
            Email = "anonymous_report@vendor.example";
            anonymousReport = true;
        }
        else if (Email != ProgramSettingsUtils.Settings.User.Email)
        {
            ProgramSettingsUtils.Settings.User.Email = Email;
            settingsDirty = true;
        }

        // Settings are saved only when a typed value differs from the stored one; anonymous
        // placeholders are never written back.
        if (settingsDirty)
        {
            ProgramSettingsUtils.SaveSettings();
        }

        var additional = "";
        if(anonymousReport)
        {
            additional += "ANONYMOUS REPORT\r\n\r\n";
        }
        additional += $"My NortaRio crashed at {Report.Time} when I was editing this project file.\r\n\r\nThe exception was: \r\n{Report.Exception}";
        additional += "\r\n\r\n" + EnvironmentUtils.GetMachineData();

        try
        {
            byte[]? data = null;
            // The "in-memory" marker means there is no project file to attach. A failed read
            // throws into the catch below, so nothing is sent.
            if(Report.OpenedProgram != "in-memory")
            {
                data = await System.IO.File.ReadAllBytesAsync(Report.OpenedProgram);
            }
            var attachments = new System.Collections.Generic.List<ContactFileAttachment>
            {
                new() { FileName = "crash.txt", Data = Convert.ToBase64String(await System.IO.File.ReadAllBytesAsync(LoggingService.CrashFile)) },
                new() { FileName = "logs.txt", Data = Convert.ToBase64String(LoggingService.GetLogFileData()) }
            };
            if(data != null)
            {
                attachments.Add(new ContactFileAttachment { FileName = System.IO.Path.GetFileName(Report.OpenedProgram), Data = Convert.ToBase64String(data) });
            }
            // With the name "Ana", the subject becomes "Ana - " followed by the product name and "
            // Crash Report".
            var res = await ContactSupport.SubmitContactForm(Name, Email, additional, Name + " - " + NortaRio.Resources.WhiteLabel.ProductName + " Crash Report", attachments);
            // A refused submit throws here, so it is handled below like any other failure.
            res.EnsureSuccessStatusCode();
            LoadingPanel.IsVisible = false;
            // The crash is cleared only after a successful send, so a failed submit keeps it
            // stored.
            LoggingService.ClearCrash();
            Close();
        }
        catch(Exception crash)
        {
            LoggingService.GetLogger().Error(crash, "Failed to submit crash report");
            LoadingPanel.IsVisible = false;
            // The contact form stays hidden after a failure; only the error panel is shown.
            ErrorPanel.IsVisible = true;
        }
    }

    private void ShowContactPage(object? sender, RoutedEventArgs e)
    {
        InitialView.IsVisible = false;
        ContactForm.IsVisible = true;

        FullNameTextBox.Focus();
        // Places the caret after any pre-filled name, or at 0 when the text is null.
        FullNameTextBox.CaretIndex = FullNameTextBox.Text?.Length ?? 0;
    }
}
