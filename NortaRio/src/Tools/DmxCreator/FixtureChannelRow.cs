/*
 * Immutable display row for one fixture channel; HasLed is true only when LedText is non-empty.
 */
using Avalonia.Media;

namespace NortaRio.Tools.DmxCreator;

public sealed record FixtureChannelRow(
    string Name,
    string SlotText,
    IBrush Accent,
    bool IsLocked,
    string LedText)
{
    public bool HasLed => LedText.Length > 0;
}
