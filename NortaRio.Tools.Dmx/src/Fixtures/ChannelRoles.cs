using System.Collections.Generic;

namespace NortaRio.Tools.Dmx.Fixtures;

/// <summary>The names a channel read off a fixture chart gets. Deliberately few—a chart publishes hundreds of
/// channels, and a crowd of extra labels helps nobody mixing a show.</summary>
public static class ChannelRoles
{
    /// <summary>
    /// Listed in the enum's declared order, so a role added to ChannelRole shows up here on its
    /// own; DisplayName then falls back to the member's name until it gets a label.
    /// </summary>
    public static IReadOnlyList<ChannelRole> All { get; } = System.Enum.GetValues<ChannelRole>();

    /// <summary>What a role is called on the faders.</summary>
    public static string DisplayName(this ChannelRole role) => role switch
    {
        ChannelRole.Generic => "Generic",
        ChannelRole.Intensity => "Dimmer",
        ChannelRole.Red => "Red",
        ChannelRole.Green => "Green",
        ChannelRole.Blue => "Blue",
        ChannelRole.White => "White",
        ChannelRole.Amber => "Amber",
        ChannelRole.UV => "UV",
        ChannelRole.Strobe => "Strobe",
        ChannelRole.Pan => "Pan",
        ChannelRole.PanFine => "Pan Fine",
        ChannelRole.Tilt => "Tilt",
        ChannelRole.TiltFine => "Tilt Fine",
        ChannelRole.Speed => "Speed",
        ChannelRole.ColorWheel => "Color Wheel",
        ChannelRole.Gobo => "Gobo",
        ChannelRole.Mode => "Mode / Program",
        ChannelRole.Fog => "Fog Output",
        ChannelRole.Fan => "Fan",
        ChannelRole.Switch => "On / Off",
        _ => role.ToString(),
    };

    /// <summary>False for the roles that aren't faded: strobe, pan and tilt, and on/off switches.</summary>
    public static bool CanFade(this ChannelRole role) => role switch
    {
        ChannelRole.Strobe or ChannelRole.Pan or ChannelRole.PanFine or ChannelRole.Tilt or ChannelRole.TiltFine or ChannelRole.Switch => false,
        _ => true,
    };

    /// <summary>A channel that sets a colour.</summary>
    public static bool IsColor(this ChannelRole role) => role is ChannelRole.Red or ChannelRole.Green
        or ChannelRole.Blue or ChannelRole.White or ChannelRole.Amber or ChannelRole.UV;

    /// <summary>The colour of this channel's lane in the output trace.</summary>
    public static string LaneColor(this ChannelRole role) => role switch
    {
        ChannelRole.Red => "#FF4040",
        ChannelRole.Green => "#40E060",
        ChannelRole.Blue => "#4080FF",
        ChannelRole.White => "#F0F0F0",
        ChannelRole.Amber => "#FFB020",
        ChannelRole.UV => "#A060FF",
        ChannelRole.Intensity => "#FFE08A",
        ChannelRole.Fog or ChannelRole.Fan => "#B8C4D0",
        ChannelRole.Strobe => "#FFFFFF",
        ChannelRole.Pan or ChannelRole.PanFine or ChannelRole.Tilt or ChannelRole.TiltFine => "#40D0D0",
        _ => "#FF6000",
    };
}
