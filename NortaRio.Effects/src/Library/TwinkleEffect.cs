using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Twinkle: the light sitting mostly still and now and then swelling up until it is at its brightest and letting itself back down again.
/// </summary>
/// <remarks>
/// Not on the LC-1600. Found in testing the mouse on its own and not ported there.
/// </remarks>
public class TwinkleEffect : EffectBase
{
    public override string Name => "Twinkle";
    public override string Description => "At random moments the light swells up to full brightness and back down";

    private const string OPT_STYLE = "Twinkle.Style";
    private const string OPT_LONGEST_GAP = "Twinkle.LongestGap";
    private const string OPT_BRIGHTNESS = "Twinkle.Brightness";

    private const int STYLE_GLOW = 0;
    private const int STYLE_DARK = 1;
    private const int GlowRestLevel = 150;
    /// <summary>
    /// Also the increment of the gap option, so changing it changes that setting's step.
    /// </summary>
    private const double ShortestGapSeconds = 0.25;
    private const double StepSeconds = 0.075;
    /// <summary>
    /// Five steps of 51 make exactly 255, so from a rest of 0 the swell reaches full on its fifth
    /// step.
    /// </summary>
    private const int StepSize = 51;
    private const int Steps = 10;

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Digital, OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        if (outputType == OutputType.Analog)
        {
            yield return new DropDownConfig(OPT_STYLE, "Style", "What the light does between twinkles", STYLE_GLOW)
                .AddOption("Glow (rests dimly lit)", STYLE_GLOW)
                .AddOption("Dark (rests off)", STYLE_DARK);
        }

        yield return new NumberConfig(OPT_LONGEST_GAP, "Longest Gap", "The most time that can pass between twinkles. Each gap is a random length up to this.", 2.5)
            .SetMin(0.3).SetMax(5).SetIncrement(ShortestGapSeconds).SetDecimals(2).SetUnit("seconds");

        if (outputType == OutputType.Analog)
        {
            yield return LevelOption(OPT_BRIGHTNESS, "Brightness", "How bright each twinkle gets");
        }
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        // Only the mouse defines a style, so the keyboard always rests dark.
        var restLevel = HasOption(OPT_STYLE) && GetInt(OPT_STYLE) == STYLE_GLOW ? GlowRestLevel : 0;
        var longestGap = Math.Max(ShortestGapSeconds, GetNumber(OPT_LONGEST_GAP));
        var brightness = GetLevel(OPT_BRIGHTNESS);

        var steps = Shape(restLevel);
        // Fractional: 0.075 s at 60 fps is 4.5 frames, which makes a twinkle 45 frames long.
        var framesPerStep = StepSeconds * context.Fps;

        // Each wait is a fresh draw, so the twinkles land at whatever spacing things have drifted to instead of
        // always a fixed number of seconds apart.
        var untilNextTwinkle = context.RandomFrames(ShortestGapSeconds, longestGap);
        // -1 means resting; otherwise this is the count of frames into the current twinkle.
        var currentStep = -1;

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // The countdown only runs while resting, so each gap is measured from the end of the
            // last twinkle.
            if (currentStep < 0 && --untilNextTwinkle <= 0)
            {
                currentStep = 0;
            }

            var level = restLevel;

            if (currentStep >= 0)
            {
                // Which shape step is on now, worked out from how far in we are rather than counted by hand. The 1e-9
                // shaves off what floating point would otherwise do right at each boundary.
                var step = (int)Math.Floor(currentStep / framesPerStep + 1e-9);

                // The frame that runs past the last step shows the rest level and starts the next
                // wait.
                if (step < Steps)
                {
                    level = steps[step];
                    currentStep++;
                }
                else
                {
                    // Back at the rest level, so the wait starts again.
                    currentStep = -1;
                    untilNextTwinkle = context.RandomFrames(ShortestGapSeconds, longestGap);
                }
            }

            levels[frame] = level * brightness / 255;
        }
    }

    /// <summary>
    /// What the light is at through one twinkle's shape, both directions included, ready to step through a frame at a time.
    /// </summary>
    /// <remarks>
    /// Five up and five back down, a symmetric swell to full and back rather than a lopsided one.
    /// </remarks>
    private static int[] Shape(int restLevel)
    {
        // The level carries from step to step and is held between the rest level and 255; from a
        // rest of 150 the shape runs 201, 252, 255, 255, 255, 204, 153, 150, 150, 150.
        var steps = new int[Steps];
        var level = restLevel;

        for (var step = 0; step < Steps; step++)
        {
            level = Math.Min(Math.Max(level + (step < Steps / 2 ? StepSize : -StepSize), restLevel), 255);
            steps[step] = level;
        }

        return steps;
    }
}
