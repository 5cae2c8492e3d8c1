namespace NortaRio.Bridge.Protocol;

/// <summary>
/// Types of bridge wrapper frames.
/// </summary>
public enum WrapperType : byte
{
    Ping = 0x01,
    Stats = 0x02,
    BusJunk = 0x03,
    SelfTest = 0x04,
    HostJunk = 0x05,
    Echo = 0x06,
    SetName = 0x07,
    /// <summary>
    /// Abyss and AbyssQuiet carry bus packets; the 0x20 range carries firmware updates.
    /// </summary>
    Abyss = 0x10,
    AbyssQuiet = 0x11,
    UpdateBegin = 0x20,
    UpdateData = 0x21,
    UpdateEnd = 0x22,
}
