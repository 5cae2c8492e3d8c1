using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MakerServices;
using NortaRio.Contracts.Logging;
using NortaRio.Devices;
using NortaRio.Logging;
using NortaRio.Resources;
using NortaRio.Services;
using NortaRio.Utils;
using Velopack;
using Velopack.Locators;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

/// <summary>
/// The maker's services stand-in (stubs/MakerServices) on a free loopback port. WhiteLabel reads
/// NORTARIO_SERVICES_URL once, so it is set before anything in this test run touches it.
/// </summary>
public static class MakerServicesStandIn
{
    /// <summary>
    /// Null until the module initializer runs Start.
    /// </summary>
    public static MakerServer Server { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        Server = MakerServer.Start();
        Environment.SetEnvironmentVariable("NORTARIO_SERVICES_URL", Server.Address.ToString());
    }

    /// <summary>The inbox folder of the message whose message.json holds the text.</summary>
    public static string? Received(string text) => Directory.GetDirectories(Server.Inbox)
        .FirstOrDefault(d => File.ReadAllText(Path.Combine(d, "message.json")).Contains(text));
}

/// <summary>Help menu, crash report, updates, firmware and Find a Human against the stand-in.</summary>
public class MakerServicesTests
{
    private static MakerServer Server => MakerServicesStandIn.Server;

    // what Main does first: the log (and crash file) paths, then the settings
    private static void Settings()
    {
        FreshStart();
        LoggingService.GetLogger();
        // Settings are loaded only when none are loaded yet, so earlier tests' settings aren't
        // reloaded.
        if (ProgramSettingsUtils.Settings is null) ProgramSettingsUtils.LoadSettings();
    }

    private static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public async Task TheInternetCheckReachesThePing()
    {
        Assert.True(await EnvironmentUtils.CheckForInternet());
        Assert.True(EnvironmentUtils.HasInternet);
    }

    [AvaloniaFact]
    public void ContactSupportRefusesAnEmptyNameThenSendsTheMessageWithTheLogs()
    {
        Settings();
        var window = new ContactSupport();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // A GUID in the message lets Received find this message among those left by earlier runs.
        string message = "Contact test " + Guid.NewGuid();
        window.FindControl<TextBox>("FullNameTextBox")!.Text = "";
        window.FindControl<TextBox>("EmailTextBox")!.Text = "ada@example.com";
        window.FindControl<TextBox>("IssueDescriptionTextBox")!.Text = message;

        Click(window, "SubmitButton");
        // The empty name is refused with an error and the form stays up, so nothing is sent on the
        // first submit.
        Assert.Equal("Invalid Name", window.FindControl<TextBlock>("NameError")!.Text);
        Assert.True(window.FindControl<StackPanel>("FormPanel")!.IsVisible);

        window.FindControl<TextBox>("FullNameTextBox")!.Text = "Ada Tester";
        Click(window, "SubmitButton");
        Until(() => window.FindControl<StackPanel>("SuccessPanel")!.IsVisible);
        var folder = MakerServicesStandIn.Received(message);
        Assert.NotNull(folder);
        // The sent message must come with the logs attached as logs.txt.
        Assert.True(File.Exists(Path.Combine(folder, "logs.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public void ACrashReportTheServerRefusesIsKeptForRetryThenSent()
    {
        Settings();
        var report = new CrashReport("in-memory", new InvalidOperationException("Crash test " + Guid.NewGuid()), "machine");
        // Marking the crash makes IsRecoveringFromCrash report true until the report has been
        // sent.
        LoggingService.MarkAsCrashed(report);
        var prompt = new CrashReportPrompt(report);
        prompt.Show();

        // The server refuses while this flag is set; the finally block clears it so the retry and
        // later tests are accepted.
        Server.Refuse = true;
        try
        {
            Click(prompt, "SubmitBtnFinal");
            Until(() => prompt.FindControl<StackPanel>("ErrorPanel")!.IsVisible);
            Assert.True(LoggingService.IsRecoveringFromCrash());
        }
        finally
        {
            Server.Refuse = false;
        }

        Click(prompt, "RetryBtn");
        Until(() => !LoggingService.IsRecoveringFromCrash());
        // The stored message is found by the first line of the report's exception text, trimmed.
        var folder = MakerServicesStandIn.Received(report.Exception!.Split('\n')[0].Trim());
        Assert.NotNull(folder);
        Assert.Contains("Crash test", File.ReadAllText(Path.Combine(folder, "crash.txt")));
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task TheTutorialsLinkOpensAServedPage()
    {
        var dialog = new TutorialDialog();
        using var client = new HttpClient();
        Assert.Contains("tutorials", await client.GetStringAsync(dialog.TutorialUrl));
    }

    [AvaloniaFact]
    public void AboutSaysACopyThatIsntInstalledGetsNoUpdates()
    {
        Settings();
        var about = new AboutNortaRio();
        Assert.Equal(ProgramUtils.GetVersionForDisplay(), about.CurrentVersion);
        var text = about.FindControl<TextBlock>("UpdateText")!;
        // Polls until the update text reads that only an installed copy gets updates.
        Until(() => text.Text == "Updates come only to an installed copy");
        about.Close();
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task AnInstalledBetaCopyIsPromptedWithTheBetaRelease()
    {
        Settings();
        var packages = Directory.CreateTempSubdirectory("nortario-packages").FullName;
        // A test locator over an empty temporary packages folder makes the updater treat this as
        // installed version 1.0.0.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("NortaRio", "1.0.0", packages, null)).Run();
        // With beta features on, the check must offer 1.2.0-beta, which the prompt shows as
        // v1.2.0.
        ProgramSettingsUtils.Settings.GetBetaFeatures = true;
        try
        {
            Assert.True(await UpdateService.CheckForUpdates());
            Assert.Equal("1.2.0-beta", UpdateService.AvailableVersion);
            var prompt = new UpdateAvailable();
            Assert.Equal("Version v1.2.0 is available!", prompt.FindControl<TextBlock>("UpdateText")!.Text);
            Assert.True(prompt.FindControl<Expander>("ReleaseNotesExpander")!.IsVisible);
        }
        finally
        {
            ProgramSettingsUtils.Settings.GetBetaFeatures = false;
            // Puts back the platform's default locator and deletes the temporary packages folder.
            VelopackApp.Build().SetLocator(VelopackLocator.CreateDefaultForPlatform()).Run();
            Directory.Delete(packages, true);
        }
    }

    [Fact]
    public async Task TheFirmwareCheckKeepsTheNewerFirmwareForExport()
    {
        await FirmwareService.CheckForUpdates();
        var pc410 = HardwareFactory.GetHardware(410, "")!;
        Assert.Equal(10, FirmwareService.GetAvailableVersion(pc410));
        using var firmware = FirmwareService.OpenFirmware(pc410)!;
        Assert.Equal("stand-in PC-410 firmware v10\n", new StreamReader(firmware).ReadToEnd());
    }

    [Fact]
    public async Task FindAHumanListsTheNamedCompanies()
    {
        var companies = await HumanSoundsService.LoadAsync();
        // Company names are sorted before comparing, and one of them is expected to have no
        // website.
        Assert.Equal(["Harbor Voice Works", "Night Owl Foley"], companies.Select(c => c.Company).Order());
        Assert.Null(companies.Single(c => c.Company == "Night Owl Foley").Website);
    }
}
