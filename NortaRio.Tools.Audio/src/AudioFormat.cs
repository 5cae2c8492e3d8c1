namespace NortaRio.Tools.Audio;

/// <summary>
/// Central constants for the audio editing stack.
///
/// Everything related to timeline editing runs at a single fixed format:
/// 44.1 kHz, stereo, 32-bit float, interleaved. Keeping the whole timeline at one rate means putting
/// a clip end to end with another extracted from a different file never involves resampling at the
/// copy seam, and ambiences generated in either tool can be combined without negotiating a format.
/// Resampling exists in this module for importing an extracted PCM at its native rate and for the
/// rare case where a project genuinely is at another rate.
/// </summary>
public static class AudioFormat
{
    public const int SampleRate = 44_100;
    public const int Channels = 2;

    /// <summary>
    /// Rounds to the nearest frame rather than truncating, so 1.5 s gives exactly 66150 frames and
    /// 0.00001 s gives 0, not a stray frame.
    /// </summary>
    public static int SecondsToFrames(double seconds)
        => (int)Math.Round(seconds * SampleRate);

    public static double FramesToSeconds(long frames)
        => frames / (double)SampleRate;

    /// <summary>
    /// Amplitude decibels, so -6 dB is a gain of about 0.501 and +20 dB is exactly 10.
    /// </summary>
    public static double DbToGain(double db) => Math.Pow(10, db / 20.0);

    /// <summary>
    /// Zero or negative gain has no logarithm, so it maps to negative infinity instead of producing
    /// NaN.
    /// </summary>
    public static double GainToDb(double gain)
        => gain <= 0 ? double.NegativeInfinity : 20 * Math.Log10(gain);
}
