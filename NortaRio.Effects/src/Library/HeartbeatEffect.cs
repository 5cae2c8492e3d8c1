/*
 * Lights the output during two beats at the start of each repeating cycle and sets it to 0 for the
 * rest of the cycle.
 */
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// A double beat - the shape of "lub-dub" - followed by a rest.
/// </summary>
public class HeartbeatEffect : EffectBase
{
    private const string OPT_REST = "Heartbeat.Rest";
    private const string OPT_BRIGHTNESS = "Heartbeat.Brightness";

    // Each beat and the gap between the two, so the whole double beat lasts about half a second.
    private const double BeatSeconds = 0.200;
    private const double GapSeconds = 0.125;

    public override string Name => "Heartbeat";

    public override string Description => "Two quick beats, then a rest";

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Digital, OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new NumberConfig(OPT_REST,
                "Rest Between Beats",
                "How long the light stays off after each pair of beats", 1.5)
            .SetMin(0.5).SetMax(5).SetIncrement(0.25).SetDecimals(2).SetUnit("seconds");

        if (outputType == OutputType.Analog)
        {
            yield return LevelOption(OPT_BRIGHTNESS,
                "Brightness",
                "How bright each beat is", 100);
        }
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        // The Brightness option is only offered for analog outputs.
        var brightness = GetLevel(OPT_BRIGHTNESS, 100);
        // The second beat starts 0.325 s into the cycle and ends at 0.525 s, so the default 1.5 s
        // rest makes the cycle 2.025 s.
        var first = BeatSeconds + GapSeconds;
        var second = first + BeatSeconds;
        var cycle = second + GetNumber(OPT_REST);

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // Time since the effect began, wrapped into the cycle: at 2.2 s with the default cycle
            // this is 0.175, inside the first beat.
            var into = context.FramesToSeconds(frame) % cycle;
            var beating = into < BeatSeconds || (into >= first && into < second);

            levels[frame] = beating ? brightness : 0;
        }
    }
}
