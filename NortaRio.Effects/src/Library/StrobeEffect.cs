using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Strobe: hard, evenly spaced flashes, the light on for a short bright burst and then dark for the rest of its time.
/// </summary>
/// <remarks>
/// Not on the LC-1600. Found testing the mouse on its own and not ported there. On the mouse it is the fast one, fast enough to tremble. A slow strobe looks like someone just turning the light on and off at the wall.
/// </remarks>
public class StrobeEffect : EffectBase
{
    public override string Name => "Strobe";
    public override string Description => "Sharp, evenly spaced flashes";

    private const string OPT_RATE = "Strobe.Rate";
    private const string OPT_FLASH_LENGTH = "Strobe.FlashLength";
    private const string OPT_BRIGHTNESS = "Strobe.Brightness";

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Digital, OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new NumberConfig(OPT_RATE, "Rate", "How many flashes happen every second", 8)
            .SetMin(0.1).SetMax(30).SetIncrement(0.5).SetDecimals(1).SetUnit("flashes / second");

        yield return new SliderConfig(OPT_FLASH_LENGTH, "Flash Length", "How much of each flash the light spends on", 30)
            .SetMin(1).SetMax(90).SetUnit("%");

        if (outputType == OutputType.Analog)
        {
            yield return LevelOption(OPT_BRIGHTNESS, "Brightness", "How bright each flash is");
        }
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        // Can be fractional: 60 fps at 8 flashes a second is 7.5 frames, so flashes start
        // alternately 8 and 7 frames apart.
        var framesPerFlash = context.Fps / GetNumber(OPT_RATE);
        // At least one frame is lit, so a 1% flash still shows; 30% of 7.5 frames is 2.25, which
        // lights 3 frames and then 2 in turn.
        var onFrames = Math.Max(1, framesPerFlash * GetInt(OPT_FLASH_LENGTH) / 100);
        var brightness = GetLevel(OPT_BRIGHTNESS);

        for (var frame = 0; frame < levels.Length; frame++)
        {
            levels[frame] = frame % framesPerFlash < onFrames ? brightness : 0;
        }
    }
}
