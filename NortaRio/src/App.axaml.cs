/*
 * Avalonia application class that loads its XAML, routes three menu topics from PubSubService to
 * dialog openers, and on desktop lifetimes starts with a boot window as the main window. The boot
 * window is handed to DialogService, and a shutdown hook stops the live stream, bridge host and
 * MIDI pad services. Each dialog is shown modally over whatever window is currently MainWindow.
 */
using Avalonia;
using System;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using NortaRio.Views;
using NortaRio.ViewModels;
using NortaRio.Services;
using Serilog;

namespace NortaRio;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Subscribe to app-level menu events
        PubSubService.Subscribe("Menu.OpenContact", () => OnContactSupport(null, null!));
        // None of the handlers read sender or e, so passing null (with ! for the non-nullable
        // EventArgs) has no effect on them.
        PubSubService.Subscribe("Menu.OpenTutorial", () => OnOpenTutorial(null, null!));
        PubSubService.Subscribe("Menu.OpenAbout", () => OnOpenAbout(null, null!));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Avoid duplicate validations from both Avalonia and the CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();
            // Bootstrap: show simple splash/boot window.
            {
                var boot = new BootWindow
                {
                    DataContext = new BootWindowViewModel()
                };

                desktop.MainWindow = boot;
                // DialogService gets the boot window here because it is MainWindow at this point.
                NortaRio.Services.DialogService.Initialize(desktop.MainWindow);

                // Runs on desktop shutdown requests and stops the three services in this order.
                desktop.ShutdownRequested += (_, _) =>
                {
                    LiveStreamService.Stop();
                    BridgeServiceHost.Shutdown();
                    MidiPadService.Stop();
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// ToArray takes a snapshot first, so removing plugins does not alter the collection while it
    /// is being enumerated; every DataAnnotationsValidationPlugin found is removed.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    public void OnContactSupport(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // If the main window is MainProgram but its DataContext is not a MainProgramViewModel,
            // no dialog is shown at all.
            if (desktop.MainWindow is MainProgram mp)
            {
                if (mp.DataContext is MainProgramViewModel vm)
                {
                    var contactSupport = new ContactSupport { Program = vm.Program };
                    // The dialog serves as its own DataContext, so its bindings read its own
                    // Program property.
                    contactSupport.DataContext = contactSupport;
                    contactSupport.ShowDialog(mp);
                }
            }
            else
            {
                // Any other main window, such as the boot window, gets the dialog with no program
                // attached.
                var contactSupport = new ContactSupport { Program = null };
                contactSupport.DataContext = contactSupport;
                contactSupport.ShowDialog(desktop.MainWindow!);
            }
        }
    }

    public void OnOpenTutorial(object? sender, EventArgs e)
    {
        // The tutorial and about dialogs also bind to themselves.
        var tutorialDialog = new TutorialDialog();
        tutorialDialog.DataContext = tutorialDialog;
        // Show relative to the main window
        tutorialDialog.ShowDialog(((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow!);
    }
    public void OnOpenAbout(object? sender, EventArgs e)
    {
        var aboutNortaRio = new AboutNortaRio();
        aboutNortaRio.DataContext = aboutNortaRio;
        // Show relative to the main window
        aboutNortaRio.ShowDialog(((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow!);
    }
}
