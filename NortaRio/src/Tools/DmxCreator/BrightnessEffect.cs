using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator;

/// <summary>Any brightness effect as something to put on a fixture's look.</summary>
public sealed class BrightnessEffect : DmxLookEffect
{
    private readonly NortaRio.Effects.EffectBase _effect;

    public BrightnessEffect(NortaRio.Effects.EffectBase effect)
    {
        _effect = effect;
        //show the effect's own options, the timing becomes the clip's
        Options = [.. effect.Options.Where(o => o.Key != "Effect.Start" && o.Key != "Effect.Duration")];
    }

    public override string Name => _effect.Name;

    public override string Description => _effect.Description;

    public override EffectFrames Generate(int start, int length, int fps)
    {
        //the effect runs within its start and duration, so set those to the clip's
        SetTiming("Effect.Start", start / (double)fps);
        SetTiming("Effect.Duration", length / (double)fps);

        // The buffer covers the frames before the clip too, so an effect that counts from the
        // buffer's first frame lines up with the clip start; only the clip's part is kept.
        int[] full = new int[start + length];
        _effect.Apply(full);
        return new EffectFrames(full[start..], null);
    }

    private void SetTiming(string key, double seconds)
    {
        // An effect with no option by this key keeps its own timing.
        NortaRio.Contracts.Devices.ConfigOptions.ConfigBase? option = _effect.Options.Find(o => o.Key == key);
        option?.SetValue(seconds);
    }
}
