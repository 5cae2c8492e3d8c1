using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Effects;

/// <summary>
/// An animation drawn onto an output.
///
/// Make a new one by writing a class that inherits this, then adding it to
/// <see cref="EffectCatalog"/>. The editor builds the options below for the output
/// it's applied to, and Apply writes what Generate makes into the recording from
/// the Start option on.
/// 
/// Options whose keys start with "Effect." are the timing options every effect gets.
/// LEVELS ARE 0 (off) TO 255 (full).
/// </summary>
public abstract class EffectBase
{
  /// <summary>
  /// Where the effect starts in the recording, in seconds from the start. Defaults
  /// to the cursor
  /// </summary>
  public const string OPT_START = "Effect.Start";

  /// <summary>
  /// How long it lasts, in seconds. Defaults to the rest of the motions from the
  /// cursor, or to the selection's length when there is one
  /// </summary>
  public const string OPT_DURATION = "Effect.Duration";
  
  /// <summary>
  /// Used only when nothing follows the cursor and there is no selection, so a new effect never
  /// opens with a zero length.
  /// </summary>
  private const double DefaultDurationSeconds = 5;
  
  /// <summary>
  /// The name the editor shows
  /// </summary>
  public abstract string Name { get; }

  /// <summary>
  /// What it does, one line
  /// </summary>
  public abstract string Description { get; }

  /// <summary>
  /// The options Generate reads, through GetOption and GetNumber, after the timing
  /// options every effect has
  /// </summary>
  public List<ConfigBase> Options { get; private set; } = [];

  /// <summary>
  /// The output types this can be applied to
  /// </summary>
  public abstract IReadOnlyList<OutputType> SupportedOutputTypes { get; }

  /// <summary>
  /// Builds this effect's own options for the kind of output it will be written to
  /// </summary>
  /// <param name="outputType">the kind of output the effect will be written to</param>
  protected abstract IEnumerable<ConfigBase> DefineOptions(OutputType outputType);

  /// <summary>
  /// Whether it writes levels for an output
  /// </summary>
  /// <param name="outputType">an output's selected type</param>
  public bool Supports(OutputType outputType) =>
    SupportedOutputTypes.Contains(outputType);

  /// <summary>
  /// The output type it can be applied to: the one selected, preferred over the
  /// first it supports otherwise, null when it supports none
  /// </summary>
  /// <param name="output">the output it would be applied to</param>
  public OutputType? OutputTypeFor(OutputInfo output) =>
    Supports(output.DisplayType)
      ? output.DisplayType
      : output.AvailableTypes.Where(Supports).Select(t => (OutputType?)t).FirstOrDefault();
  
  /// <summary>
  /// Builds the options for the output it's applied to. Must be called before the
  /// options can be read, and each time the output's type or its motions change
  /// </summary>
  /// <param name="target">the output and what's around it</param>
  public void Prepare(EffectTarget target)
  {
    // Checked before anything is stored, so a refused target leaves the previous Target and
    // Options as they were.
    if (!Supports(target.OutputType))
      throw new ArgumentException($"{Name} can't be applied to a {target.OutputType} output", nameof(target));

    // Target is set before the options are built because the "To End" shortcut reads the start
    // option through this instance later.
    Target = target;
    // Timing options come first, so Options always begins with Start and Duration whatever the
    // effect adds.
    Options = [..DefineTimingOptions(target), ..DefineOptions(target.OutputType)];
  }

  /// <summary>
  /// Writes the effect's levels over part of a recording, from its start for its
  /// duration, cut off at the recording's end
  /// </summary>
  /// <param name="frames">the recording, one level a frame</param>
  public EffectResult Apply(IList<int> frames)
  {
    // Target holds null until Prepare runs, despite its non-null type, so this is the only guard
    // against reading options that don't exist yet.
    if (Target == null)
      throw new InvalidOperationException("Prepare must be called before Apply");
    // Checked here rather than in Prepare, so an audio effect can still be listed and configured
    // on a recording without sound.
    if (RequiresAudio && Target.Audio == null)
      throw new InvalidOperationException($"{Name} needs the recording to have audio");

    // Rounded to the nearest frame and clamped to the recording, so a start past the end gives an
    // empty run instead of an index error. At 30 fps, 2.51 s becomes frame 75.
    int start = Math.Clamp(
      (int)Math.Round(GetNumber(OPT_START) * Target.Fps),
      0, frames.Count);
    // At least one frame is asked for, but the clamp to what's left wins, so a start at the very
    // end yields a duration of zero and Generate gets an empty array.
    int duration = Math.Clamp(
      Math.Max(1, (int)Math.Round(GetNumber(OPT_DURATION) * Target.Fps)), 0,
      frames.Count - start);

    // A new unseeded Random for each Apply, so applying the same effect twice gives different
    // randomness.
    var context = new EffectContext(Target.Fps, Target.OutputType, new Random(), start, Target.Audio);
    // Generate only ever sees the frames it covers, indexed from 0; the start offset is added back
    // when copying.
    int[] levels = new int[duration];
    Generate(levels, context);

    // Levels are clamped before the digital cut, so anything Generate writes below 0 or above 255
    // still ends up as 0 or 255.
    for (int i = 0; i < duration; i++)
    {
      //Impulse circuits cannot handle in-between levels
      int level = Math.Clamp(levels[i], 0, 255);
      // 128 is the midpoint: 127 goes off and 128 goes full.
      if (context.IsDigital)
        level = level >= 128 ? 255 : 0;

      // Only frames in [start, start + duration) are overwritten; the recording's length never
      // changes here.
      frames[start + i] = level;
    }

    // The end is exclusive, so a zero-length run gives equal start and end.
    return new EffectResult(start, start + duration);
  }
  
  /// <summary>
  /// Builds the timing options every effect has, before its own: when it starts --
  /// at the cursor -- and how long it runs
  /// </summary>
  private IEnumerable<ConfigBase> DefineTimingOptions(EffectTarget target)
  {
    // Fps is taken as a double so every frame-to-seconds division below is fractional.
    double fps = target.Fps;
    // Zero or negative when the cursor is at or after the end of the motions, which picks the
    // fallback duration.
    int toEndFrames = target.FinalFrame - target.CursorFrame;

    //Starts where the cursor is
    double start = target.CursorFrame / fps;

    //How long it ends up being: from the cursor to the end of the motions, falling
    //back to five seconds when there is nothing after the cursor
    double duration = toEndFrames > 0 ? toEndFrames / fps : DefaultDurationSeconds;

    //Making one on a selection takes its length from that selection
    if (target.SelectedLength != null)
      duration = target.SelectedLength.Value / fps;

    // The default is rounded to two decimals to match what the field shows, so the start may be up
    // to half a hundredth of a second off the cursor frame.
    yield return new NumberConfig(OPT_START, "Start", "When the effect begins, from the start of the recording",
        Math.Round(start, 2))
      .SetMin(0)
      .SetMax(target.FrameCount / fps)
      .SetIncrement(0.1)
      .SetDecimals(2)
      .SetUnit("seconds");

    // The minimum is one frame rounded to hundredths. At 30 fps that is 0.03 s.
    yield return new NumberConfig(OPT_DURATION, "Duration", "How long the effect runs. " +
        "The recording is lengthened if it runs past the end.",
        Math.Round(duration, 2))
      .SetMin(Math.Round(1 / fps, 2))
      .SetMax(target.FrameCount / fps)
      .SetIncrement(0.5)
      .SetDecimals(2)
      .SetUnit("seconds")
      .AddShortcut("To End", () => Math.Round(target.FinalFrame / fps - GetNumber(OPT_START), 2));
  }

  /// <summary>
  /// Writes the effect's levels, 0 to 255, one a frame. Apply clamps them, and on
  /// digital outputs turns them into off or full
  /// </summary>
  /// <param name="levels">the length is how many frames it runs for</param>
  protected abstract void Generate(int[] levels, EffectContext context);

  /// <summary>
  /// Whether Generate uses the recording's sound. Apply refuses to run without it
  /// </summary>
  public virtual bool RequiresAudio => false;

  /// <summary>
  /// What it's being applied to. Only available after Prepare
  /// </summary>
  public EffectTarget Target { get; private set; } = null!;

  /// <summary>
  /// The option with that key; throws when this effect has none for the output
  /// type it was prepared for
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  protected ConfigBase GetOption(string key) =>
    Options.Find(o => o.Key == key) ??
    throw new KeyNotFoundException($"{Name} has no option \"{key}\" for a {Target?.OutputType} output");

  /// <summary>
  /// Whether the effect has that option for the output type it was prepared for
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  protected bool HasOption(string key) => Options.Any(o => o.Key == key);

  /// <summary>
  /// Reads a number option's value
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  protected double GetNumber(string key) =>
    Convert.ToDouble(GetOption(key).GetValue());

  /// <summary>
  /// Reads a number option's value as a whole number
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  protected int GetInt(string key) =>
    Convert.ToInt32(GetOption(key).GetValue());

  /// <summary>
  /// Reads a yes-or-no option
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  protected bool GetBool(string key) =>
    Convert.ToBoolean(GetOption(key).GetValue());
  
  /// <summary>
  /// A 0 to 100 percent slider for a level, read back with GetLevel
  /// </summary>
  /// <param name="value">the starting percentage</param>
  protected static SliderConfig LevelOption(string key, string name,
    string description, int value = 100) =>
    new SliderConfig(key, name, description, value)
      .SetMin(0).SetMax(100).SetUnit("%");


  /// <summary>
  /// Reads one as the 0 to 255 the outputs work in, from the 0 to 100 it's
  /// shown and edited in
  /// </summary>
  /// <param name="key">one of the IDs the options were given</param>
  /// <param name="fallback">used where the effect has no such option</param>
  protected int GetLevel(string key, int fallback = 100) =>
    (int)Math.Round(
      Math.Clamp(HasOption(key) ? GetInt(key) : fallback, 0, 100) * 255 / 100d);
}

/// <summary>
/// What an effect is being applied to
/// </summary>
/// <param name="OutputType">the type that output's been chosen</param>
/// <param name="Fps">the recording's frame rate</param>
/// <param name="CursorFrame">where the add button was pressed</param>
/// <param name="FinalFrame">the motions' end frame</param>
/// <param name="FrameCount">the whole recording's length in frames</param>
/// <param name="Audio">the recording's sound, null when it has none</param>
/// <param name="SelectedLength">how many frames are selected, null when there's no
/// selection; the duration defaults to it</param>
public sealed record EffectTarget(OutputType OutputType, int Fps, int CursorFrame, int FinalFrame, int FrameCount,
  AudioData? Audio = null, int? SelectedLength = null);

/// <summary>
/// Where in the recording the effect landed, for the editor to show and to cut
/// a selection to
/// </summary>
/// <param name="StartFrame">where it starts</param>
/// <param name="EndFrame">the exclusive end: where the rest of the recording picks up</param>
public sealed record EffectResult(int StartFrame, int EndFrame);
