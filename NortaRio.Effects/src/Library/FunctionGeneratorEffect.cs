/*
 * Fills an analog output's levels with a repeating waveform. Each frame's position is counted in
 * cycles from the frequency and the starting phase. The whole part of the position identifies the
 * cycle, and the fractional part picks a point in a 0-to-1 shape, which is then mapped between the
 * Low and High levels.
 */
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Repeating waveforms: sine, square, triangle, the two sawtooths, and random steps.
/// </summary>
public class FunctionGeneratorEffect : EffectBase
{
    private const string OPT_WAVEFORM = "FunctionGenerator.Waveform";
    private const string OPT_FREQUENCY = "FunctionGenerator.Frequency";
    private const string OPT_DUTY_CYCLE = "FunctionGenerator.DutyCycle";
    private const string OPT_PHASE = "FunctionGenerator.Phase";
    private const string OPT_MIN = "FunctionGenerator.Min";
    private const string OPT_MAX = "FunctionGenerator.Max";

    private const int WAVE_SINE = 0;
    private const int WAVE_SQUARE = 1;
    private const int WAVE_TRIANGLE = 2;
    private const int WAVE_SAWTOOTH = 3;
    private const int WAVE_REVERSE_SAWTOOTH = 4;
    private const int WAVE_RANDOM = 5;

    public override string Name => "Function Generator";

    public override string Description => "A repeating waveform - sine, square, triangle, sawtooth or random steps";

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new DropDownConfig(OPT_WAVEFORM,
                "Waveform",
                "The shape of each cycle", WAVE_SINE)
            .AddOption("Sine", WAVE_SINE)
            .AddOption("Square", WAVE_SQUARE)
            .AddOption("Triangle", WAVE_TRIANGLE)
            .AddOption("Sawtooth (ramp up)", WAVE_SAWTOOTH)
            .AddOption("Reverse Sawtooth (ramp down)", WAVE_REVERSE_SAWTOOTH)
            .AddOption("Random Steps", WAVE_RANDOM);

        yield return new NumberConfig(OPT_FREQUENCY,
                "Frequency",
                "How many cycles happen every second", 1.0)
            .SetMin(0.01).SetMax(30).SetIncrement(0.1).SetDecimals(2).SetUnit("Hz");

        yield return new SliderConfig(OPT_DUTY_CYCLE,
                "Duty Cycle",
                "Square wave only: how much of each cycle is spent high", 50)
            .SetMin(1).SetMax(99).SetUnit("%");

        yield return new SliderConfig(OPT_PHASE,
                "Phase",
                "Where in the cycle the effect starts", 0)
            .SetMin(0).SetMax(359).SetUnit("°");

        yield return LevelOption(OPT_MIN,
            "Low",
            "Brightness at the bottom of the wave", 0);

        yield return LevelOption(OPT_MAX,
            "High",
            "Brightness at the top of the wave", 100);
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        var waveform = GetInt(OPT_WAVEFORM);
        // Frequency over frame rate gives cycles per frame: 2 Hz at 50 fps is 0.04.
        var cyclesPerFrame = GetNumber(OPT_FREQUENCY) / context.Fps;
        var duty = GetInt(OPT_DUTY_CYCLE) / 100.0;
        // Phase is kept in cycles, so 90° becomes a quarter cycle added to every position.
        var phase = GetInt(OPT_PHASE) / 360.0;
        var min = GetLevel(OPT_MIN, 100);
        var max = GetLevel(OPT_MAX, 100);

        // -1 matches no cycle, so the first frame always draws a random value.
        var activeStep = -1L;
        var stepValue = 0.0;

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // With 0.04 cycles per frame and 90° of phase, frame 30 is at 1.45: cycle 1, point
            // 0.45, which a 50% square wave counts as high.
            var position = frame * cyclesPerFrame + phase;
            var step = (long)Math.Floor(position);
            var point = position - step;

            if (step != activeStep)
            {
                // A new random value is drawn on entering each cycle, whatever the waveform;
                // Random Steps holds it for that whole cycle.
                stepValue = context.Random.NextDouble();
                activeStep = step;
            }

            // Every shape gives 0 to 1. The triangle peaks at the half-cycle point, and sine,
            // which is also used for any unknown waveform value, starts at the midpoint and rises.
            double amount = waveform switch
            {
                WAVE_SQUARE => point < duty ? 1 : 0,
                WAVE_TRIANGLE => point < 0.5 ? point * 2 : 2 - (point * 2),
                WAVE_SAWTOOTH => point,
                WAVE_REVERSE_SAWTOOTH => 1 - point,
                WAVE_RANDOM => stepValue,
                _ => (1 + Math.Sin(2 * Math.PI * point)) / 2,
            };

            // A Low above High turns the wave upside down, because max - min is then negative.
            levels[frame] = (int)Math.Round(min + ((max - min) * amount));
        }
    }
}
