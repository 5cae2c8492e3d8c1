using System.Collections.Generic;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Effects;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
/// What comes back from one of these: levels and colours. Either may be null.
/// </summary>
public sealed record EffectFrames(int[]? Levels, Rgb[]? Colors);

/// <summary>
/// One look that can be applied to a lighting channel: a steady look, a catalogue
/// effect that drives the brightness, or a colour effect.
/// </summary>
public abstract class DmxLookEffect
{
	public abstract string Name { get; }
	public abstract string Description { get; }

	/// <remarks>
	/// Both can be null.
	/// </remarks>
	public abstract EffectFrames Generate(int start, int length, int fps);

	/// <summary>Whether this one changes the colour rather than only the brightness.</summary>
	public virtual bool ChangesColor => false;

	public List<ConfigBase> Options { get; protected set; } = [];

	public override string ToString() => Name;

	/// <summary>
	/// The steady look, every catalogue effect that supports DMX (those needing audio only
	/// when the target has audio), and the colour effects.
	/// </summary>
	/// <remarks>
	/// Made fresh on each call.
	/// </remarks>
	public static List<DmxLookEffect> CreateAll(EffectTarget target)
	{
		// The steady look is always first, and the two colour effects are always last.
		var effects = new List<DmxLookEffect> { new SteadyLook() };
		foreach (var effect in EffectCatalog.CreateAll())
		{
			if (!effect.Supports(OutputType.Analog))
			{
				continue;
			}

			// An audio-driven effect is left out when the target has no audio.
			if (effect.RequiresAudio && target.Audio is null)
			{
				continue;
			}

			// Each effect is prepared for the target before it is wrapped.
			effect.Prepare(target);
			effects.Add(new BrightnessEffect(effect));
		}

		effects.Add(new RainbowEffect());
		effects.Add(new AlternateColorsEffect());
		return effects;
	}
}

/// <summary>Holds the look for the whole time.</summary>
public sealed class SteadyLook : DmxLookEffect
{
	public override string Name => "Steady";
	public override string Description => "Holds the look for the whole time, with the fades above.";

	/// <summary>
	/// Both are null: the steady look writes no levels or colours of its own.
	/// </summary>
	public override EffectFrames Generate(int start, int length, int fps) => new(null, null);
}
