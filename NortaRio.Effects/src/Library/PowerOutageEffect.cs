using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// The power failing: the light struggles, sputters, and goes out. It can come back on at the end.
/// </summary>
public class PowerOutageEffect : EffectBase
{
    private const string OPT_SPUTTER_TIME = "Outage.SputterTime";
    private const string OPT_SPEED = "Outage.Speed";
    private const string OPT_RETURNS = "Outage.PowerReturns";
    private const string OPT_BRIGHTNESS = "Outage.Brightness";

    public override string Name => "Power Outage";

    public override string Description => "The light sputters and dies, and can sputter back to life at the end";

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new NumberConfig(OPT_SPUTTER_TIME,
                "Sputter Time",
                "How long the light struggles before going dark", 1.5)
            .SetMin(0).SetMax(60).SetIncrement(0.25).SetDecimals(2).SetUnit("seconds");

        yield return new SliderConfig(OPT_SPEED,
                "Sputter Speed",
                "How quickly the light stutters while it struggles", 6)
            .SetMin(1).SetMax(10);

        yield return new BoolConfig(OPT_RETURNS,
                "Power Returns",
                "Sputter back on at the end of the effect instead of staying dark", false);

        if (outputType == OutputType.Analog)
        {
            yield return LevelOption(OPT_BRIGHTNESS,
                "Brightness",
                "How bright the light is when the power is on", 100);
        }
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        var brightness = GetLevel(OPT_BRIGHTNESS, 100);
        var speed = GetInt(OPT_SPEED);
        var returns = GetBool(OPT_RETURNS);

        var sputterFrames = context.SecondsToFrames(GetNumber(OPT_SPUTTER_TIME));
        // With Power Returns, the sputter can take at most half the effect so that the dying and
        // the returning never overlap.
        sputterFrames = Math.Min(sputterFrames, returns ? levels.Length / 2 : levels.Length);

        // Everything between the two sputters stays dark.
        Array.Clear(levels);

        Sputter(levels, 0, sputterFrames, dying: true, brightness, speed, context);

        if (returns)
        {
            var tail = levels.Length - sputterFrames;
            // The return uses the same length as the dying and ends exactly on the last frame.
            Sputter(levels, tail, sputterFrames, dying: false, brightness, speed, context);

            // End lit rather than flickering on: the power has to be *back*.
            levels[^1] = brightness;
        }
    }

    /// <summary>
    /// The light sputtering between off and on.
    /// </summary>
    /// <param name="dying">True to go out, false to come back on.</param>
    private static void Sputter(int[] levels, int start, int length, bool dying, int brightness, int speed, EffectContext context)
    {
        var random = context.Random;
        // Speed 10 gives runs of up to 0.04 seconds and speed 1 up to 0.4 seconds, always at least
        // one frame.
        var minLength = Math.Max(1, context.SecondsToFrames((11 - speed) * 0.04));

        var frame = 0;

        while (frame < length)
        {
            // Early on the odds heavily favour the light being on; it only really gives up near the end.
            var progress = frame / (double)length;
            var lit = dying ? 1 - progress : progress;

            // The power of 0.7 lifts the odds, e.g. halfway through the chance of being on is
            // about 0.62 rather than 0.5.
            var on = random.NextDouble() < Math.Pow(lit, 0.7);
            var stretch = random.Next(1, minLength + 1);

            for (var held = 0; held < stretch && frame < length; held++, frame++)
            {
                // On is 60-100% of brightness and off is a 0-15% glow, both varying every frame.
                levels[start + frame] = on
                    ? (int)(brightness * (0.6 + (random.NextDouble() * 0.4)))
                    : (int)(brightness * random.NextDouble() * 0.15);
            }
        }
    }
}
