namespace NortaRio.Tools.Audio;

/// <summary>
/// Raised when a source cannot be decoded to PCM at all.
///
/// The distinction from a read *error* matters downstream: an unsupported source is a property of the
/// file and never becomes a zero-filled placeholder, so the call site can keep it out of the timeline
/// rather than silently rendering a gap.
/// </summary>
public class UnsupportedAudioException : Exception
{
    /// <summary>
    /// The inner exception is optional so a rejection found by inspection, with no underlying
    /// failure, can still be raised.
    /// </summary>
    public UnsupportedAudioException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
