using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects;

/// <summary>
/// What Generate is given: the recording's frame rate, the type of output it's
/// being applied to, a random source, where the effect starts and the recording's
/// sound, with helpers that turn seconds into frames so an effect runs the same at
/// any frame rate
/// </summary>
/// <param name="startFrame">where the effect starts in the recording</param>
/// <param name="fps">how many frames are written per second</param>
/// <param name="outputType">the kind of output the effect is written to</param>
/// <param name="random">the random source the effect draws from</param>
/// <param name="audio">the recording's sound, null when it has none</param>
public sealed class EffectContext(int fps, OutputType outputType, Random random, int startFrame = 0,
    AudioData? audio = null)
{
  /// <summary>
  /// How many frames per second the recording is written at
  /// </summary>
  public int Fps { get; } = fps;

  /// <summary>
  /// Which kind of output the effect is being written to
  /// </summary>
  public OutputType OutputType { get; } = outputType;

  /// <summary>
  /// The random source the effect draws from
  /// </summary>
  public Random Random { get; } = random;

  /// <summary>
  /// The recording's sound, so an effect can answer to it. Null where the
  /// recording doesn't have any
  /// </summary>
  public AudioData? Audio { get; } = audio;

  /// <summary>
  /// The frame in the recording where the effect starts
  /// </summary>
  public int StartFrame { get; } = startFrame;

  /// <summary>
  /// Whether the output is digital, only on or off. Apply turns every level there
  /// into 0 or 255
  /// </summary>
  public bool IsDigital => OutputType == OutputType.Digital;

  /// <summary>
  /// Rounded to the nearest frame, not truncated. At 30 fps, 0.15 s gives 4.5, which rounds to
  /// even, so 4 frames.
  /// </summary>
  public int SecondsToFrames(double seconds) =>
    (int)Math.Round(seconds * Fps);

  /// <summary>
  /// Cast first, so the division is fractional rather than whole-number.
  /// </summary>
  public double FramesToSeconds(int frames) =>
    (double)frames / Fps;
  
  /// <summary>
  /// How long one frame is, in seconds -- an effect that just counts frames would
  /// run faster at a higher frame rate
  /// </summary>
  public double SecondsPerFrame => 1.0 / Fps;

  /// <summary>
  /// A chance a frame written for 60 frames per second, scaled to the recording's
  /// frame rate and capped at 1
  /// </summary>
  public double PerFrame(double chanceAt60Fps) =>
    Math.Min(1, chanceAt60Fps * 60 / Fps);

  /// <summary>
  /// Whether something that happens timesPerSecond times a second on average
  /// happens on this frame.
  /// 1 - e^(-rate / fps) rather than rate / fps, so it stays a probability even
  /// when the rate reaches the frame rate
  /// </summary>
  public bool Chance(double timesPerSecond) =>
    Random.NextDouble() < 1 - Math.Exp(-timesPerSecond / Fps);

  /// <summary>
  /// A random number of frames between two lengths in seconds, at least one
  /// </summary>
  /// <param name="minSeconds">the shortest length</param>
  /// <param name="maxSeconds">the longest length</param>
  public int RandomFrames(double minSeconds, double maxSeconds)
  {
    // A maximum below the minimum counts as no spread, so the result is then just the minimum.
    double seconds = minSeconds + Random.NextDouble() * Math.Max(0, maxSeconds - minSeconds);
    // Never zero, so a countdown that starts from this always advances.
    return Math.Max(1, SecondsToFrames(seconds));
  }
}
