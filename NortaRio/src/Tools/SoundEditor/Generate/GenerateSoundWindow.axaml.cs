/*
 * Hosts the sound generator view model as this window's DataContext and forwards every button
 * click to it. Opening the window starts the view model, and closing it disposes the view model.
 * Async work goes through Run, which awaits it, logs any exception and shows the exception's
 * message in the view model's Error. Take and company buttons find their item through the clicked
 * control's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Logging;
using NortaRio.Logging;

using System;
using System.Threading.Tasks;

using NortaRio.Resources;
using NortaRio.Services;

namespace NortaRio.Tools.SoundEditor.Generate;



/// <summary>
/// Interaction logic for GenerateSoundWindow.xaml
/// </summary>
public partial class GenerateSoundWindow : Window
{
    /// <summary>
    /// Shared by all handlers; it is disposed on Closed, so its lifetime matches the window's.
    /// </summary>
    private readonly GenerateSoundViewModel _generator;

    public GenerateSoundWindow(GenerateSoundViewModel generator)
    {
        _generator = generator;

        // Assigned before InitializeComponent so the loaded bindings resolve against the view
        // model.
        DataContext = generator;
        InitializeComponent();

        // Startup waits until the window is shown, and any failure is reported through Run.
        Opened += (_, _) => Run(_generator.StartAsync);
        Closed += (_, _) => _generator.Dispose();
    }

    // Design-time constructor
    public GenerateSoundWindow()
        : this(new GenerateSoundViewModel(new SoundEditorViewModel(new Common.DesignToolHost())))
    {
    }

    // ----- Button event handlers -----

    private void Connect_Click(object? sender, RoutedEventArgs e)
        => Run(_generator.ConnectWithInputAsync);

    private void Disconnect_Click(object? sender, RoutedEventArgs e)
        => _generator.Disconnect();

    private void Generate_Click(object? sender, RoutedEventArgs e)
        => Run(_generator.GenerateAsync);

    private void Cancel_Click(object? sender, RoutedEventArgs e)
        => _generator.Cancel();

    private void PlayTake_Click(object? sender, RoutedEventArgs e)
    {
        // `sender` is the Button that was clicked; its DataContext is the item bound to the ItemsControl.
        if (sender is Control control && control.DataContext is VoiceTakeViewModel take)
        {
            Run(() => _generator.PlayTakeAsync(take));
        }
    }

    private void UseTake_Click(object? sender, RoutedEventArgs e)
    {
        // A click on a control whose DataContext is not a take does nothing.
        if (sender is Control control && control.DataContext is VoiceTakeViewModel take)
        {
            Run(() => _generator.UseTakeAsync(take));
        }
    }

    private void OpenCreateKey_Click(object? sender, RoutedEventArgs e)
        => Run(async () => await Launcher.LaunchUriAsync(new Uri(_generator.CreateKeyUrl)));

    private void OpenCompanyWebsite_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is SoundCompany company
            && company.WebsiteUri is not null)
        {
            // With Company "X" and ProductName "Y Z", the query appended is
            // "?utm_source=X%20Y%20Z"; only spaces are escaped.
            var url = new Uri(company.WebsiteUri.ToString() + "?utm_source=" + (WhiteLabel.Company + " " + WhiteLabel.ProductName).Replace(" ", "%20"));
            Run(async () => await Launcher.LaunchUriAsync(url));
        }
    }

    private void EmailCompany_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is SoundCompany company
            && company.EmailUri is not null)
        {
            var uri = company.EmailUri;
            Run(async () => await Launcher.LaunchUriAsync(uri));
        }
    }

    /// <summary>
    /// Async void lets synchronous event handlers start the work, and the catch keeps exceptions
    /// from escaping it.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Generate a Sound failed");
            _generator.Error = exception.Message;
        }
    }
}
