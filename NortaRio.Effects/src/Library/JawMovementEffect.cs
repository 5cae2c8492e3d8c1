using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects.Library;

/// <summary>
/// Opens and closes a jaw along with the talking in the recording's audio.
///
/// A servo and a piston turn the same audio into movement differently. A servo follows the sound's loudness
/// between a closed and an open level, easing as it closes. A piston has no in-between - it is open or shut -
/// so it opens past a threshold and holds open through the dips between words.
/// </summary>
public class JawMovementEffect : EffectBase
{
    private const string OPT_STYLE = "Jaw.Style";
    private const string OPT_CLOSED = "Jaw.Closed";
    private const string OPT_OPEN = "Jaw.Open";
    private const string OPT_BOOST_THRESHOLD = "Jaw.BoostThreshold";
    private const string OPT_BOOST_AMOUNT = "Jaw.BoostAmount";
    private const string OPT_OPEN_THRESHOLD = "Jaw.OpenThreshold";
    private const string OPT_HOLD = "Jaw.Hold";
    private const string OPT_SHORTEST_OPEN = "Jaw.ShortestOpen";
    private const string OPT_READ_AHEAD = "Jaw.ReadAhead";
    private const string OPT_CHANNEL = "Jaw.Channel";

    private const int STYLE_NATURAL = 0;
    private const int STYLE_PRONOUNCED = 1;

    private const int CHANNEL_BOTH = 0;
    private const int CHANNEL_LEFT = 1;
    private const int CHANNEL_RIGHT = 2;

    // Frames at least this share of the loudest count as voiced when finding the typical loudness.
    private const double VoicedFraction = 0.05;

    // Fully open is this many times the typical voiced loudness, capped at the loudest frame.
    private const double TypicalToFullyOpen = 2.0;

    private const int DefaultClosed = 25;
    private const int DefaultOpen = 70;

    public override string Name => "Jaw Movement";

    public override string Description => "Opens and closes a jaw along with the talking in the recording's audio";

    public override bool RequiresAudio => true;

    public override IReadOnlyList<OutputType> SupportedOutputTypes { get; } = [OutputType.Digital, OutputType.Analog];

    protected override IEnumerable<ConfigBase> DefineOptions(OutputType outputType)
    {
        if (outputType == OutputType.Analog)
        {
            // Driving a servo to either end pushes it against its end stop, so the defaults stay short of both ends.
            yield return new DropDownConfig(OPT_STYLE,
                    "Style",
                    "How closely the output follows the sound", STYLE_NATURAL)
                .AddOption("Natural (follows the loudness)", STYLE_NATURAL)
                .AddOption("Pronounced (snappier, more deliberate movements)", STYLE_PRONOUNCED);

            yield return LevelOption(OPT_CLOSED,
                "Closed Level",
                "Output when the mouth is shut. For a servo, keep this off its end stop.", DefaultClosed);

            yield return LevelOption(OPT_OPEN,
                "Open Level",
                "Output when the mouth is at its widest. For a servo, keep this off its end stop.", DefaultOpen);

            yield return new SliderConfig(OPT_BOOST_THRESHOLD,
                    "Boost Threshold",
                    "Sound louder than this gets boosted by the Boost Amount, so quieter speech still moves the jaw", 4)
                .SetMin(0).SetMax(100).SetUnit("%");

            // 100% leaves the audio alone.
            yield return new SliderConfig(OPT_BOOST_AMOUNT,
                    "Boost Amount",
                    "How much to boost sound above the Boost Threshold. 100% is no boost.", 100)
                .SetMin(100).SetMax(400).SetUnit("%");
        }
        else
        {
            // A piston is either open or shut: it needs a level to open at, a hold so it doesn't chatter
            // through the dips between words, and a shortest time to stay open.
            yield return new SliderConfig(OPT_OPEN_THRESHOLD,
                    "Open Threshold",
                    "How loud the sound has to get before the jaw opens. Too low and it opens on breaths.", 20)
                .SetMin(1).SetMax(100).SetUnit("%");

            yield return new SliderConfig(OPT_HOLD,
                    "Hold",
                    "Once open, the jaw stays open until the sound drops this far below the Open Threshold. Stops it chattering.", 8)
                .SetMin(0).SetMax(50).SetUnit("%");

            yield return new SliderConfig(OPT_SHORTEST_OPEN,
                    "Shortest Open",
                    "Once the jaw opens it stays open at least this long. A piston can't open and shut again any faster than this.", 100)
                .SetMin(0).SetMax(500).SetUnit(" ms");
        }

        yield return new SliderConfig(OPT_READ_AHEAD,
                "Read Ahead",
                "Moves ahead of the sound by this much, giving a piston or servo time to get there",
                outputType == OutputType.Digital ? DefaultOpen : 50)
            .SetMin(0).SetMax(500).SetUnit(" ms");

        var channelDesc = Target?.Audio?.channels == 2
            ? "Which side of the stereo audio to listen to. Handy when each side is a different character."
            : "Which side of the stereo audio to listen to. This recording is mono, so every choice sounds the same.";

        yield return new DropDownConfig(OPT_CHANNEL,
                "Audio Channel",
                channelDesc, CHANNEL_BOTH)
            .AddOption("Both", CHANNEL_BOTH)
            .AddOption("Left", CHANNEL_LEFT)
            .AddOption("Right", CHANNEL_RIGHT);
    }

    protected override void Generate(int[] levels, EffectContext context)
    {
        if (context.Audio is null)
        {
            return;
        }

        var loudness = MeasureLoudness(context.Audio, GetInt(OPT_CHANNEL));
        // Read ahead shifts which audio frame is read, e.g. 70 ms at 40 fps is 3 frames early.
        var readAheadFrames = (int)Math.Round(GetInt(OPT_READ_AHEAD) / 1000.0 * context.Fps);

        var sound = new double[levels.Length];

        for (var frame = 0; frame < levels.Length; frame++)
        {
            // StartFrame places this effect within the whole recording's audio; frames outside the
            // audio count as silence.
            var index = context.StartFrame + frame + readAheadFrames;
            sound[frame] = index >= 0 && index < loudness.Length ? loudness[index] : 0;
        }

        if (context.IsDigital)
        {
            Piston(levels, sound, context);
        }
        else
        {
            Servo(levels, sound, context);
        }
    }

    /// <summary>
    /// A piston: the audio is measured against itself and reduced to opens and shuts - speech becomes
    /// rhythmic, punctuated opening and closing, rather than continuous tiny twitching.
    /// </summary>
    private void Piston(int[] levels, double[] sound, EffectContext context)
    {
        var open = GetInt(OPT_OPEN_THRESHOLD) / 100.0;
        // The shut level sits Hold below the open level, never below 0, so between the two the
        // piston keeps its current state.
        var shut = Math.Max(0, open - (GetInt(OPT_HOLD) / 100.0));
        // At least one frame, so a Shortest Open of 0 still keeps a jaw open for the frame it
        // opens on.
        var shortest = Math.Max(1, (int)Math.Round(GetInt(OPT_SHORTEST_OPEN) / 1000.0 * context.Fps));

        var isOpen = false;
        var openFor = 0;

        for (var frame = 0; frame < levels.Length; frame++)
        {
            if (isOpen)
            {
                // Between words the sound dips below the threshold, and a piston that shut on every dip would
                // chatter.
                isOpen = openFor < shortest || sound[frame] >= shut;
            }
            else
            {
                isOpen = sound[frame] >= open;
            }

            // openFor counts frames open in a row and resets on shutting, so Shortest Open is
            // timed from each new opening.
            openFor = isOpen ? openFor + 1 : 0;
            levels[frame] = isOpen ? 255 : 0;
        }
    }

    /// <summary>
    /// A servo: the audio's loudness becomes a jaw position between the two levels, boosted first and then
    /// smoothed along the way.
    /// </summary>
    private void Servo(int[] levels, double[] sound, EffectContext context)
    {
        var pronounced = GetInt(OPT_STYLE) == STYLE_PRONOUNCED;
        var closed = GetLevel(OPT_CLOSED, 0);
        var open = GetLevel(OPT_OPEN, 100);
        var boostThreshold = GetInt(OPT_BOOST_THRESHOLD) / 100.0;
        var boostAmount = GetInt(OPT_BOOST_AMOUNT) / 100.0;

        // Pronounced follows the sound straight away; Natural eases the closing.
        var release = pronounced ? 1 : context.PerFrame(0.45);
        var position = 0.0;

        for (var frame = 0; frame < levels.Length; frame++)
        {
            var amount = sound[frame];

            if (amount > boostThreshold)
            {
                amount *= boostAmount;
            }

            // A boost can push loudness past 1, so it is clamped before it becomes a position.
            amount = Math.Clamp(amount, 0, 1);

            if (pronounced)
            {
                amount = Pronounce(amount);
            }

            // Opening is always instant, and only the closing is eased.
            position = amount >= position
                ? amount
                : position + ((amount - position) * release);

            // Position 0 gives the Closed level and 1 the Open level; Open below Closed is allowed
            // and moves the jaw the other way.
            levels[frame] = (int)Math.Round(closed + ((open - closed) * position));
        }
    }

    /// <summary>
    /// Turns the smooth shape of the audio into something closer to on-or-off: quiet sounds are dropped and
    /// the rest is pushed towards the ends.
    /// </summary>
    private static double Pronounce(double amount)
    {
        // Below 0.08 counts as silence, so breaths and background noise leave the jaw shut.
        if (amount < 0.08)
        {
            return 0;
        }

        // Loudness from 0.08 to 0.68 is stretched across the whole range; anything louder is fully
        // open.
        var eased = Math.Clamp((amount - 0.08) / 0.6, 0, 1);

        // Applying the smoothstep curve twice pushes values harder towards 0 and 1, e.g. 0.25
        // becomes about 0.10.
        eased = eased * eased * (3 - (2 * eased));

        return eased * eased * (3 - (2 * eased));
    }

    /// <summary>
    /// Reduces the recording's audio to how loud it is in each frame, scaled so a typical voiced frame sits
    /// well short of fully open.
    /// </summary>
    private static double[] MeasureLoudness(AudioData audio, int channel)
    {
        var left = audio.leftChannel ?? new();
        // The right channel falls back to the left when the audio is mono or has no right data, so
        // every channel choice still works.
        var right = audio.channels == 2 && audio.rightChannel?.Count > 0 ? audio.rightChannel : left;

        // Frame count follows the left channel; a shorter right channel is padded with the left's
        // values.
        var loudness = new double[left.Count];

        for (var frame = 0; frame < loudness.Length; frame++)
        {
            var l = left[frame].RMS;
            var r = frame < right.Count ? right[frame].RMS : l;

            loudness[frame] = channel switch
            {
                CHANNEL_LEFT => left[frame].RMS,
                CHANNEL_RIGHT => r,
                _ => (left[frame].RMS + r) / 2,
            };
        }

        var loudest = loudness.Length > 0 ? loudness.Max() : 0;

        // Silent or empty audio is returned unscaled, avoiding a division by zero below.
        if (loudest <= 0)
        {
            return loudness;
        }

        // How loud the voiced frames typically are: the middle one of those that aren't near silent.
        var typical = loudness
            .Where(v => v >= loudest * VoicedFraction)
            .OrderBy(v => v)
            .ToArray();

        // The loudest frame always passes the voiced filter, so typical is never empty here.
        var fullyOpen = Math.Min(loudest, typical[typical.Length / 2] * TypicalToFullyOpen);

        for (var frame = 0; frame < loudness.Length; frame++)
        {
            loudness[frame] = Math.Min(1, loudness[frame] / fullyOpen);
        }

        return loudness;
    }
}
