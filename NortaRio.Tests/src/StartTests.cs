using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NortaRio.Contracts.Devices;
using NortaRio.Utils;
using NortaRio.ViewModels;
using NortaRio.Views;
using Velopack;
using static NortaRio.Tests.UiWait;

[assembly: AvaloniaTestApplication(typeof(NortaRio.Tests.TestApp))]
// One application and dispatcher for the whole run, as the program has. Remade per test, the
// dispatcher's reset dropped the continuations of program work still under way when a test ended
// (a write's release of SaveQueue among them, so every later save waited for ever), and the
// disposed font manager was reached again by windows and state the program keeps in statics
// ("fonts:SystemFonts" not found).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace NortaRio.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings, logs and recovery files of the run go to a folder of its own.
        // The folder must exist, or the program's data folder resolves to the working directory.
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nortario-tests-" + Guid.NewGuid()));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data.FullName);
        // What Program.Main does before the UI starts.
        VelopackApp.Build().Run();
        ProgramSettingsUtils.LoadSettings();
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

public class StartTests
{
    [AvaloniaFact]
    public void NewProjectWithAChosenDeviceOpensItsTimeline()
    {
        // The session built the program's App from App.axaml; the boot window is then made as
        // App makes it for a desktop run.
        FreshStart();
        Assert.IsType<App>(Application.Current);
        var boot = new BootWindow { DataContext = new BootWindowViewModel() };
        NortaRio.Services.DialogService.Initialize(boot);
        boot.Show();
        Dispatcher.UIThread.RunJobs();

        boot.NewProgram(boot, new RoutedEventArgs());
        var select = WaitFor(() => boot.OwnedWindows.OfType<SelectDeviceDialog>().FirstOrDefault());
        var tile = select.GetVisualDescendants().OfType<Button>()
            .First(b => b.Tag is IAbyssDevice device && device.ProductName.Contains("PC-410"));
        tile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        select.FindControl<Button>("ContinueButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The main window puts its snackbar in WindowUtils when it is made.
        var main = WaitFor(() => WindowUtils.Snackbar is { } snackbar ? TopLevel.GetTopLevel(snackbar) as MainProgram : null);
        var vm = Assert.IsType<MainProgramViewModel>(main.DataContext);
        var device = Assert.Single(vm.Program.Devices);
        Assert.Contains("PC-410", device.Hardware.ProductName);
        var timeline = WaitFor(() => main.GetVisualDescendants().OfType<DeviceTimeline>().FirstOrDefault());
        Assert.Same(device, Assert.IsType<NortaRio.ViewModels.Controls.DeviceTimelineViewModel>(timeline.DataContext).DeviceProgramInfo);
        Assert.False(boot.IsVisible);
    }
}
