/*
 * Gives each frame a colour whose hue turns steadily with time and goes once round the colour
 * wheel per cycle time. The colour-strength slider sets the saturation, and the value stays at
 * full. Generate reads the options by position, so their order in the constructor matters.
 */
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator;

/// <summary>Every colour in turn. One colour goes to every LED of a fixture, so give fixtures
///  a delay apart to make it move across them.</summary>
public sealed class RainbowEffect : DmxLookEffect
{
    private const string OPT_CYCLE = "Rainbow.Cycle";
    private const string OPT_SATURATION = "Rainbow.Saturation";

    public RainbowEffect()
    {
        Options =
        [
            new NumberConfig(OPT_CYCLE, "Cycle Time", "How long it takes to go all the way round the colours", 4)
                .SetMin(0.1).SetMax(600).SetIncrement(0.5).SetDecimals(1).SetUnit("seconds"),
            new SliderConfig(OPT_SATURATION, "Colour Strength", "Lower mixes in white for pastel colours", 100)
                .SetMin(0).SetMax(100).SetUnit("%"),
        ];
    }

    public override string Name => "Rainbow";

    public override string Description => "Cycles smoothly through every colour. Add a delay between fixtures for a rainbow that moves across them.";

    public override bool ChangesColor => true;

    public override EffectFrames Generate(int start, int length, int fps)
    {
        double cycle = Math.Max(.1, Convert.ToDouble(Options[0].GetValue()));
        // This turns the slider's percent into the 0 to 1 range, so 50 becomes 0.5.
        double saturation = Math.Clamp(Convert.ToDouble(Options[1].GetValue()), 0, 100) / 100;

        Rgb[] colors = new Rgb[length];
        for (int frame = 0; frame < length; frame++)
        {
            // For example, at 30 fps with a 4 second cycle, frame 60 gives 360·60/120 = 180°. The
            // hue keeps rising past 360 after one cycle.
            double hue = 360.0 * frame / (fps * cycle);
            colors[frame] = Rgb.FromHsv(hue, saturation, 1);
        }
        return new EffectFrames(null, colors);
    }
}
