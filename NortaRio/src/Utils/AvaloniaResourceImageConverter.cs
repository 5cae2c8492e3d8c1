/*
 * Loads an image from the application's embedded assets for a path string bound in the UI. It
 * returns null for anything other than a non-empty string, and for any path that fails to load.
 * The conversion only runs one way, and `Instance` gives bindings a shared converter.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NortaRio.Utils;

/// <summary>
/// Converts a resource path string to an Avalonia bitmap using the avares:// URI scheme.
/// </summary>
public class AvaloniaResourceImageConverter : IValueConverter
{
    public static readonly AvaloniaResourceImageConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not string path || path.Length == 0) return null;

        try
        {
            var uri = new Uri($"avares://NortaRio{path}");
            return new Bitmap(AssetLoader.Open(uri));
        }
        catch
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
