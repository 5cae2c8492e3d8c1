using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Stays lit and blinks off for a moment at random, with a random gap between
/// blinks up to the longest gap, never shorter than the shortest one.
/// Analog outputs also get a brightness for the lit part.
/// </summary>
public class BlinkEffect : EffectBase
{
  /// <summary>
  /// The keys are prefixed with the effect's name so they can't collide with the "Effect." timing
  /// keys in Options or in what EffectMemory stores.
  /// </summary>
  private const string OPT_LONGEST_GAP = "Blink.LongestGap";
  private const string OPT_BRIGHTNESS = "Blink.Brightness";

  /// <summary>
  /// Also the floor for the longest gap. The option's minimum of 0.3 is above it, so the random
  /// range is never empty there.
  /// </summary>
  private const double ShortestGapSeconds = 0.25;
  /// <summary>
  /// One blink always lasts this long. At 30 fps it is 4 frames after rounding.
  /// </summary>
  private const double BlinkSeconds = 0.15;

  public override string Name => "Blink";

  public override string Description =>
    "Stays lit and blinks off for a moment at random, like a pair of eyes";

  protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
  {
    yield return new NumberConfig(OPT_LONGEST_GAP, "Longest Gap",
        "The most time that can pass between blinks. Each gap is a random length up to this.",
        5)
      .SetMin(0.3)
      .SetMax(50)
      .SetIncrement(0.5)
      .SetDecimals(1)
      .SetUnit("seconds");
    
    //Digital outputs are only on or off, so only analog ones get a brightness
    if (outputType == OutputType.Analog)
      yield return LevelOption(OPT_BRIGHTNESS, "Brightness", "How bright the light is between blinks",
        100);
  }

  /// <summary>
  /// On digital outputs no brightness option exists, so GetLevel's fallback of 100 gives full 255.
  /// </summary>
  protected override void Generate(int[] levels, EffectContext context) 
  {
    //The longest gap is never below the shortest one
    int level = GetLevel(OPT_BRIGHTNESS, 100);
    double longestGap = Math.Max(ShortestGapSeconds, GetNumber(OPT_LONGEST_GAP));

    bool lit = true;
    // The first switch happens after a random gap, so runs don't all blink at the same moment
    // after they start.
    int untilSwitch = context.RandomFrames(ShortestGapSeconds, longestGap);
    for (int frame = 0; frame < levels.Length; frame++)
    {
      // The count is decremented before the check, so a gap of n frames switches on the nth frame.
      if (--untilSwitch <= 0)
      {
        lit = !lit;
        // Lit spells get a random length; the off spell is fixed, and always at least one frame.
        untilSwitch = lit ? context.RandomFrames(ShortestGapSeconds, longestGap) :
          Math.Max(1, context.SecondsToFrames(BlinkSeconds));
      }

      levels[frame] = lit ? level : 0;
    }
  }

  public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } =
    [OutputType.Digital, OutputType.Analog];
}
