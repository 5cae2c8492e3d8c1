/*
 * Builds a colour for each frame of a clip that flips between one chosen pair of colours at a set
 * number of switches per second. The constructor turns the pair table into a drop-down whose
 * values are the pair indexes. Generate reads that index and the rate back from Options by
 * position, so the order the options are added in must stay the same.
 */
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator;

/// <summary>Switches between two colours. Give fixtures a delay apart and neighbours flash
///  opposite colours.</summary>
public sealed class AlternateColorsEffect : DmxLookEffect
{
    private const string OPT_RATE = "Alternate.Rate";
    private const string OPT_COLORS = "Alternate.Colors";

    private static readonly (string Name, Rgb A, Rgb B)[] Pairs =
    [
        ("Red and blue", new Rgb(255, 0, 0), new Rgb(0, 0, 255)),
        ("Red and white", new Rgb(255, 0, 0), new Rgb(255, 255, 255)),
        ("Blue and white", new Rgb(0, 0, 255), new Rgb(255, 255, 255)),
        ("Amber and white", new Rgb(255, 150, 0), new Rgb(255, 255, 255)),
        ("Green and purple", new Rgb(0, 255, 0), new Rgb(128, 0, 255)),
        ("Orange and purple", new Rgb(255, 96, 0), new Rgb(128, 0, 255)),
    ];

    public AlternateColorsEffect()
    {
        DropDownConfig colors = new(OPT_COLORS, "Colours", "The two colours to switch between", 0);
        for (int i = 0; i < Pairs.Length; i++)
            colors.AddOption(Pairs[i].Name, i);

        Options =
        [
            colors,
            new NumberConfig(OPT_RATE, "Switches", "How many times a second the colour changes", 2)
                .SetMin(0.1).SetMax(30).SetIncrement(0.5).SetDecimals(1).SetUnit("per second"),
        ];
    }

    public override string Name => "Alternating Colours";

    public override string Description => "Switches between two colours, like police lights. Give fixtures a delay so neighbours are opposite colours.";

    public override bool ChangesColor => true;

    /// <summary>
    /// Drop-down values outside the table are clamped to the first or last pair.
    /// </summary>
    public override EffectFrames Generate(int start, int length, int fps)
    {
        (string _, Rgb a, Rgb b) = Pairs[Math.Clamp(Convert.ToInt32(Options[0].GetValue()), 0, Pairs.Length - 1)];
        // The rate is held at 0.1 or above, the same as the option's minimum.
        double rate = Math.Max(.1, Convert.ToDouble(Options[1].GetValue()));

        Rgb[] colors = new Rgb[length];
        for (int frame = 0; frame < length; frame++)
            colors[frame] = (int)(frame * rate / fps) % 2 == 0 ? a : b;
        // Only the colour part is filled. The first part is left null.
        return new EffectFrames(null, colors);
    }
}
