/*
 * Starts the desktop program: it keeps the launch arguments, hooks process-wide handlers so
 * crashes and unobserved task faults get logged, and lets Velopack run its install hooks before
 * anything else. It then loads settings, runs the startup checks and services, and runs the
 * Avalonia UI until it closes. Afterwards it may relaunch the executable if RestartOnExit was set.
 * The static logger is shared by Main, Restart and ReportCrash, and Main disposes it at the end.
 */
using System.Diagnostics;
using NortaRio.Contracts.Logging;
using NortaRio.Logging;
using NortaRio.Resources;
using NortaRio.Services;
using NortaRio.Utils;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Serilog;
using Velopack;

namespace NortaRio;

internal sealed class Program
{
    public static string[]? OpeningArgs;
    private static Serilog.Core.Logger? _logger { get; set; }
    public static bool RestartOnExit { get; set; } = false;
    [STAThread]
    public static void Main(string[] args)
    {
        if (args != null)
        {
            OpeningArgs = args;
        }
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // The empty catch stops a failure during crash reporting from escaping this handler.
            try
            {
                Exception? ex = e.ExceptionObject as Exception;
                ReportCrash(ex!, "An exception crashed the program");
            }
            catch { }
        };
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            LoggingService.GetLogger().Error(e.Exception, "Unobserved task exception");
            // Marks the exception as handled once it has been logged.
            e.SetObserved();
        };
        try
        {
            _logger = LoggingService.GetLogger();
            VelopackApp app = VelopackApp.Build()
                .OnFirstRun((SemanticVersion version) =>
                {
                    _logger.Information("First run of Velopack version {Version}", version);
                    FileAssociationManager.RegisterFileAssociations();
                })
                .OnBeforeUninstallFastCallback(v =>
                {
                    FileAssociationManager.RemoveFileAssociations();
                });
            // Run happens before settings and UI start, so the first-run and uninstall callbacks
            // above can fire at this point.
            app.Run();
            ProgramSettingsUtils.LoadSettings();
            EnvironmentUtils.CheckForInternet();
            FirmwareService.CheckForUpdates();
            HumanSoundsService.LoadAsync();
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            // This is only read after the UI lifetime returns, so setting it while the window is
            // open leads to a relaunch on exit.
            if (RestartOnExit)
            {
                Restart();
            }
        }
        catch (Exception ex)
        {
            ReportCrash(ex, "Unhandled exception crashed the program");
        }
        finally
        {
            // Null-conditional because GetLogger may have failed before assignment.
            _logger?.Dispose();
        }
    }
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true });
    /// <summary>
    /// Launches the current executable again without passing the original arguments. A missing path
    /// or a start failure is only logged.
    /// </summary>
    private static void Restart()
    {
        try
        {
            string? path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
            {
                _logger?.Warning("Couldn't restart, the program's path is unknown");
                return;
            }
            _logger?.Information("Restarting the program");
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Failed to restart the program");
        }
    }
    /// <summary>
    /// Logs first, then hands a report with the opened program and machine data to LoggingService.
    /// </summary>
    private static void ReportCrash(Exception e, string msg)
    {
        _logger?.Fatal(e, msg);
        CrashReport report = new CrashReport(ProgramUtils.OpenedProgram, e, EnvironmentUtils.GetMachineData());
        LoggingService.MarkAsCrashed(report);
    }
}
