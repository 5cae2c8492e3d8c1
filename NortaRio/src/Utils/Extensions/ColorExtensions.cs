using Avalonia.Media;

namespace NortaRio.Utils.Extensions
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Converts an Avalonia Color to a hex string (#RRGGBB).
        /// </summary>
        /// <param name="color">The Avalonia Color to convert.</param>
        /// <returns>A hex string representation of the color.</returns>
        public static string ToHex(this Color color)
        {
            // Alpha is written first only when not fully opaque, giving #AARRGGBB; opaque colours
            // stay #RRGGBB.
            if (color.A != 255)
            {
                return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            }
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
