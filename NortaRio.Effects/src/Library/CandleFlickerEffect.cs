/*
 * Fills an analog output's levels with a candle flame. Generate picks one of two flame models by
 * the Style option, takes one level from it per frame and scales that level by the Brightness
 * option. When Blow Out is on, the last frames also pass through BlowOutFade, which flickers under
 * a ceiling that falls to zero. The flame models and the fade keep their own state between calls,
 * so their NextFrame calls must run once per frame, in frame order.
 */
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// A candle flame that wavers - either realistically, or in that old-fashioned jittery way.
/// </summary>
public class CandleFlickerEffect : EffectBase
{
    private const string OPT_STYLE = "Candle.Style";
    private const string OPT_BRIGHTNESS = "Candle.Brightness";
    private const string OPT_WIND = "Candle.Wind";
    private const string OPT_BLOW_OUT = "Candle.BlowOut";

    private const int STYLE_REALISTIC = 0;
    private const int STYLE_JITTERY = 1;

    public override string Name => "Candle Flicker";

    public override string Description => "A candle flame, gently wavering or nervously jittering, that can be blown out at the end";

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        yield return new DropDownConfig(OPT_STYLE,
                "Style",
                "How the flame moves", STYLE_REALISTIC)
            .AddOption("Realistic (steady flame disturbed by wind)", STYLE_REALISTIC)
            .AddOption("Jittery (constant quick flicker)", STYLE_JITTERY);

        yield return LevelOption(OPT_BRIGHTNESS,
            "Brightness",
            "How bright the flame is at its brightest", 100);

        yield return new SliderConfig(OPT_WIND,
                "Wind",
                "Realistic style only: how often gusts disturb the flame", 10)
            .SetMin(1).SetMax(20);

        yield return new BoolConfig(OPT_BLOW_OUT,
            "Blow Out At End",
            "The flame gutters and fades to dark at the end of the effect", false);
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        var brightness = GetLevel(OPT_BRIGHTNESS, 100);
        // Any style value other than Jittery gets the realistic flame.
        IFlame flame = GetInt(OPT_STYLE) == STYLE_JITTERY
            ? new JitteryFlame(context)
            : new RealisticFlame(context, GetInt(OPT_WIND));

        // The blow-out gets about 1.275 seconds of frames, at least one and never more than the
        // whole effect; with Blow Out off, no frames are set aside.
        var blowOutFrames = GetBool(OPT_BLOW_OUT)
            ? Math.Min(levels.Length, Math.Max(1, context.SecondsToFrames(BlowOutFade.Seconds)))
            : 0;
        var flameFrames = levels.Length - blowOutFrames;
        var fade = new BlowOutFade(context, blowOutFrames);

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // The flame is advanced on every frame, fade frames included, so it keeps moving
            // underneath the fade.
            var level = flame.NextFrame();

            if (frame >= flameFrames)
            {
                level = fade.NextFrame(level);
            }

            // Integer scaling by brightness/255: a level of 200 at brightness 128 gives 25600 /
            // 255 = 100.
            levels[frame] = level * brightness / 255;
        }
    }

    interface IFlame
    {
        int NextFrame();
    }

    /// <summary>
    /// The jittery flame: jumps to a random bright level and holds it for a short, random time.
    /// </summary>
    sealed class JitteryFlame : IFlame
    {
        private const int Min = 150;
        private const double ShortestHold = 0.005;
        private const double LongestHold = 0.095;

        private readonly EffectContext _context;
        private int _framesLeft;
        private int _level;

        public JitteryFlame(EffectContext context) => _context = context;

        public int NextFrame()
        {
            // _framesLeft starts at zero, so the first call picks a level at once, and a hold of
            // one frame or less lasts exactly one frame.
            if (--_framesLeft <= 0)
            {
                // Random.Next excludes its upper bound, so levels run from 150 to 255.
                _level = _context.Random.Next(Min, 256);
                _framesLeft = _context.RandomFrames(ShortestHold, LongestHold);
            }

            return _level;
        }
    }

    /// <summary>
    /// A steady flame disturbed by wind: random gusts stir the wind up, the stronger wind makes the flame jump
    /// more often, and the shown level chases the flame.
    /// </summary>
    sealed class RealisticFlame : IFlame
    {
        private const double FirmwareStepsPerSecond = 100;
        private const double FlameCreepPerSecond = FirmwareStepsPerSecond;
        private const double ShownChasePerSecond = 2 * FirmwareStepsPerSecond;
        private const double WindDecayPerSecond = FirmwareStepsPerSecond;
        private const double WindBaseline = 30;

        private readonly EffectContext _context;
        private readonly double _gustsPerSecond;
        private double _flame = 255;
        private double _shown = 255;
        private double _wind = WindBaseline;

        public RealisticFlame(EffectContext context, int wind)
        {
            _context = context;

            // Random.Next excludes its upper bound, so with Wind at 10 this draws 1 to 9, and Wind
            // values of 1 or 2 always give 1.
            var wind256 = context.Random.Next(1, Math.Max(2, wind));
            // With 9 drawn, 9/256 × 35/256 × 100 ≈ 0.48, the rate passed to Chance on every frame.
            _gustsPerSecond = wind256 / 256.0 * (35.0 / 256.0) * FirmwareStepsPerSecond;
        }

        public int NextFrame()
        {
            // Each rate below is per second and is multiplied by this frame length, which keeps
            // the movement speed the same at any frame rate.
            var secondsPerFrame = _context.SecondsPerFrame;

            if (_context.Chance(_gustsPerSecond))
            {
                // A gust sets the wind anywhere from 0 to 255. A value below the baseline stays
                // there until the next gust, because decay only runs above it.
                _wind = _context.Random.Next(256);
            }

            if (_wind > WindBaseline)
            {
                _wind = Math.Max(WindBaseline, _wind - (WindDecayPerSecond * secondsPerFrame));
            }

            _flame = Math.Min(255, _flame + (FlameCreepPerSecond * secondsPerFrame));

            // Stronger wind means more frequent jumps: the baseline of 30 gives about 2.9 per
            // second, and a wind of 255 gives about 24.9.
            var relightPerSecond = _wind / 4 / 256 * FirmwareStepsPerSecond;

            if (_context.Chance(relightPerSecond))
            {
                // A jump lands anywhere from 0 to 255, and the creep above then pulls the flame
                // back toward full.
                _flame = _context.Random.Next(256);
            }

            var chase = ShownChasePerSecond * secondsPerFrame;
            // The shown level moves toward the flame by at most chase per frame and stops on it
            // rather than overshooting.
            _shown = _flame > _shown
                ? Math.Min(_flame, _shown + chase)
                : Math.Max(_flame, _shown - chase);

            return (int)Math.Round(_shown);
        }
    }

    /// <summary>
    /// The flame gutters and dies: its ceiling falls to dark while it keeps flickering below it.
    /// </summary>
    sealed class BlowOutFade
    {
        /// <summary>
        /// Public so Generate can size the blow-out from it.
        /// </summary>
        public const double Seconds = 1.275;

        private const int Spread = 60;
        private const double ShortestFlicker = 0.005;
        private const double LongestFlicker = 0.070;

        private readonly EffectContext _context;
        private readonly int _frames;
        private int _frame;
        private int _framesToFlicker;
        private int _level = -1;

        public BlowOutFade(EffectContext context, int frames)
        {
            _context = context;
            // Clamped to at least one so the ceiling calculation never divides by zero.
            _frames = Math.Max(1, frames);
        }

        public int NextFrame(int flameLevel)
        {
            if (_level < 0)
            {
                _level = flameLevel;
            }

            // _frame is counted before the ceiling is worked out, so the fade's last frame has a
            // ceiling of 0 and is dark. With 50 frames, the first ceiling is round(255 × 0.98) =
            // 250.
            _frame++;

            var maximum = (int)Math.Round(255 * (1 - _frame / (double)_frames));

            if (maximum <= 0)
            {
                return _level = 0;
            }

            // _framesToFlicker starts at zero, so the first call draws at once. Each draw picks a
            // level up to 60 below the ceiling, ceiling included, and holds it for a random
            // stretch.
            if (--_framesToFlicker <= 0)
            {
                _framesToFlicker = _context.RandomFrames(ShortestFlicker, LongestFlicker);
                _level = _context.Random.Next(Math.Max(0, maximum - Spread), maximum + 1);
            }
            else if (_level > maximum)
            {
                _level = maximum;
            }

            return _level;
        }
    }
}
