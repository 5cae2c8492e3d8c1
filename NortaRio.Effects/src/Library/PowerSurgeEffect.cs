using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Power Surge: a mostly steady light that is occasionally thrown off by a burst of wild flickering, the light equivalent of a power surge hitting the lamp and the lamp fighting it off.
/// </summary>
public class PowerSurgeEffect : EffectBase
{
    public override string Name => "Power Surge";
    public override string Description => "A steady light hit now and then by a burst of wild flickering";

    private const string OPT_STYLE = "Surge.Style";
    private const string OPT_LONGEST_GAP = "Surge.LongestGap";
    private const string OPT_BRIGHTNESS = "Surge.Brightness";

    private const int STYLE_SURGE = 0;
    private const int STYLE_BROWNOUT = 1;

    /// <summary>
    /// How the steady part and the burst compare, which is what the two styles are.
    /// </summary>
    /// <remarks>
    /// Surge keeps the light at a middling level and now and then flares it up into a bright flicker. Brownout is that reversed, the light normally sits at full and the burst throws it into a flicker anywhere from nearly dark to full before it settles again.
    /// </remarks>
    private sealed record Style(int RestLevel, int BurstMin, int BurstMax, double BurstSecondsMin, double BurstSecondsMax);

    private static readonly Style Surge = new(RestLevel: 150, BurstMin: 200, BurstMax: 255, BurstSecondsMin: 0.05, BurstSecondsMax: 0.1);
    private static readonly Style Brownout = new(RestLevel: 255, BurstMin: 20, BurstMax: 255, BurstSecondsMin: 0.1, BurstSecondsMax: 0.75);

    /// <summary>
    /// The shortest the gap between two bursts can come back as. Each gap is drawn fresh, between this and the longest, so the bursts land at whatever spacing things have drifted to instead of always a fixed number of seconds apart.
    /// </summary>
    private const double ShortestGapSeconds = 2.5;

    /// <summary>
    /// How long a burst holds one flicker level before the next one is picked. A cut to the lamp does not ease in, so the flicker steps rather than sweeping.
    /// </summary>
    private const double BurstJumpSeconds = 0.03333333333333333;

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Digital, OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        if (outputType == OutputType.Analog)
        {
            yield return new DropDownConfig(OPT_STYLE, "Style", "Which way the power jumps", STYLE_BROWNOUT)
                .AddOption("Brownout (full light stutters dim)", STYLE_BROWNOUT)
                .AddOption("Surge (dim light flares bright)", STYLE_SURGE);
        }

        yield return new NumberConfig(OPT_LONGEST_GAP, "Longest Gap", "The most time that can pass between bursts. Each gap is a random length up to this.", 2)
            .SetMin(ShortestGapSeconds).SetMax(25).SetIncrement(0.5).SetDecimals(1).SetUnit("seconds");

        if (outputType == OutputType.Analog)
        {
            yield return LevelOption(OPT_BRIGHTNESS, "Brightness", "Scales the whole effect");
        }
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        var random = context.Random;
        // Only the mouse defines a style option, so the keyboard always runs Brownout.
        var style = HasOption(OPT_STYLE) && GetInt(OPT_STYLE) == STYLE_SURGE ? Surge : Brownout;
        // Keeps the draw range from inverting when the setting is below the shortest gap.
        var longestGap = Math.Max(ShortestGapSeconds, GetNumber(OPT_LONGEST_GAP));
        var brightness = GetLevel(OPT_BRIGHTNESS);
        // At least one frame, so the modulo below never gets a zero divisor.
        var burstJumpFrames = Math.Max(1, context.SecondsToFrames(BurstJumpSeconds));

        var bursting = false;
        // The countdown starts on a gap, so the light always opens at its rest level.
        var untilNextBurst = context.RandomFrames(ShortestGapSeconds, longestGap);
        var level = style.RestLevel;
        var sinceLastBurstJump = 0;

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // Testing for zero or below, not exactly zero, means a draw of zero frames still flips
            // on this frame instead of counting down past it.
            if (--untilNextBurst <= 0)
            {
                bursting = !bursting;
                // Resetting to 0 makes the first frame of a burst pick a new level at once.
                sinceLastBurstJump = 0;
                untilNextBurst = bursting ? context.RandomFrames(style.BurstSecondsMin, style.BurstSecondsMax) : context.RandomFrames(ShortestGapSeconds, longestGap);
            }

            if (!bursting)
            {
                level = style.RestLevel;
            }
            else if (sinceLastBurstJump++ % burstJumpFrames == 0)
            {
                // The upper bound of Next is exclusive, hence the +1 to make BurstMax reachable.
                level = random.Next(style.BurstMin, style.BurstMax + 1);
            }

            // Multiplies before dividing so the integer math keeps its precision; 150 at
            // brightness 128 gives 19200 / 255 = 75.
            levels[frame] = level * brightness / 255;
        }
    }
}
