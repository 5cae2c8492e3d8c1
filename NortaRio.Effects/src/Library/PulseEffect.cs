using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Pulse: the light going up and down on its own, the way a pulse effect breathes, swelling toward the top of its range and dropping back toward the bottom.
/// </summary>
/// <remarks>
/// The LC-1600's pulse effect does not look like a sine wave. Read frame by frame, its level runs up and down in near-straight lines, so its wave has corners rather than a curve. Both shapes are here, the swell is the default because it is the calmer one and the linear one sits behind it for the people after the LC-1600's look specifically.
/// </remarks>
public class PulseEffect : EffectBase
{
    public override string Name => "Pulse";
    public override string Description => "Brightness rising and falling, like breathing";

    private const string OPT_RATE = "Pulse.Rate";
    private const string OPT_SHAPE = "Pulse.Shape";
    private const string OPT_MIN = "Pulse.Min";
    private const string OPT_MAX = "Pulse.Max";

    private const int SHAPE_SMOOTH = 0;
    private const int SHAPE_LINEAR = 1;

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new NumberConfig(OPT_RATE, "Rate", "How many pulses happen every second", 0.5)
            .SetMin(0.05).SetMax(10).SetIncrement(0.1).SetDecimals(2).SetUnit("pulses / second");

        yield return new DropDownConfig(OPT_SHAPE, "Shape", "How the brightness moves between dimmest and brightest", SHAPE_SMOOTH)
            .AddOption("Smooth (breathing)", SHAPE_SMOOTH)
            .AddOption("Linear (ramp up and down, like the LC-1600)", SHAPE_LINEAR);

        yield return LevelOption(OPT_MIN, "Dimmest", "Brightness at the bottom of each pulse", 0);
        yield return LevelOption(OPT_MAX, "Brightest", "Brightness at the top of each pulse");
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        // The fraction of a pulse that passes each frame: 0.5 pulses a second at 60 fps is 1/120,
        // so one pulse spans 120 frames.
        var framesPerPulse = GetNumber(OPT_RATE) / context.Fps;
        // Any value other than linear falls through to the smooth shape.
        var shape = GetInt(OPT_SHAPE);
        var min = GetLevel(OPT_MIN);
        var max = GetLevel(OPT_MAX);

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // Worked out from the frame number each time rather than added up, so rounding cannot
            // drift; % 1 keeps phase in [0, 1).
            var phase = frame * framesPerPulse % 1;
            // A Dimmest above Brightest just runs the wave upside down. Smooth at phase 0.25
            // between 0 and 255 gives 127.5, which Math.Round takes to the even 128.
            levels[frame] = (int)Math.Round(min + (max - min) * Shape(shape, phase));
        }
    }

    /// <summary>
    /// Where in the pulse the light is, from 0 at the bottom to 1 at the top.
    /// </summary>
    /// <remarks>
    /// Phase runs 0 to 1 through one full rise and fall, so both shapes start at the bottom, which is what the mouse has been doing since boot.
    ///
    /// The triangle is a straight ramp up to the top and straight back down, which is the LC-1600's line.
    /// </remarks>
    private static double Shape(int shape, double phase) => shape == SHAPE_LINEAR
        ? phase < 0.5 ? phase * 2 : 2 - phase * 2
        : (1 - Math.Cos(2 * Math.PI * phase)) / 2;
}
