namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// How loud an edited sound may be made when it is written out.
/// </summary>
public enum MasterLevel
{
    /// <summary>Only as loud as it was without overshooting the top - the default</summary>
    PreventClipping,

    /// <summary>The loudest moment is made the loudest the file allows</summary>
    Normalize,

    /// <summary>Left at the level the mix has</summary>
    None,
}
