namespace NortaRio.Bridge.Session;

/// <summary>
/// Result of reading a frame.
/// </summary>
internal enum FrameReadResult
{
    /// <summary>
    /// BadCrc is kept apart from NotAFrame because framing was found but the checksum failed.
    /// </summary>
    Frame,
    BadCrc,
    NotAFrame,
}
