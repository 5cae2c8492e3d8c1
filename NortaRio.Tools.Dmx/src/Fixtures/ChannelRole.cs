namespace NortaRio.Tools.Dmx.Fixtures;

/// <summary>
/// What a channel is for, independent of where it sits. The renderer and the
/// auto-dimmer ask roles, not addresses — so a PAR can be six different layouts,
/// or none the server has heard of, and everything downstream still works.
/// </summary>
public enum ChannelRole
{
    /// <summary>
    /// Generic is the default value of the enum. It covers channels that have no known role.
    /// </summary>
    Generic,
    Intensity,
    Red,
    Green,
    Blue,
    White,
    Amber,
    UV,
    Strobe,
    Pan,
    PanFine,
    Tilt,
    TiltFine,
    Speed,
    ColorWheel,
    Gobo,
    Mode,
    Fog,
    Fan,
    Switch,
}
