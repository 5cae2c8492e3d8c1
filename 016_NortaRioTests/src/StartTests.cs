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

[assembly: AvaloniaTestApplication(typeof(NortaRio.Tests.TestApp))]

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

    // runs the UI until the value shows up
    private static T WaitFor<T>(Func<T?> find) where T : class => UiWait.For(find, 200);
}
