using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Effects.Library;

namespace NortaRio.Effects;

/// <summary>
/// Every effect the app offers. New ones are added here, and only here
/// </summary>
public static class EffectCatalog
{
  /// <summary>
  /// Factories rather than instances, so every call hands out fresh effects whose Options and
  /// Target aren't shared between uses.
  /// </summary>
  private static readonly List<Func<EffectBase>> Factories =
  [
    () => new JawMovementEffect(),
    () => new StrobeEffect(),
    () => new BlinkEffect(),
    () => new TwinkleEffect(),
    () => new HeartbeatEffect(),
    () => new PulseEffect(),
    () => new CandleFlickerEffect(),
    () => new PowerSurgeEffect(),
    () => new PowerOutageEffect(),
    () => new FunctionGeneratorEffect()
  ];

  /// <summary>
  /// Makes one of each, in the order the editor lists them
  /// </summary>
  public static List<EffectBase> CreateAll() =>
    Factories.Select(create => create()).ToList();

  /// <summary>
  /// Those the selected output can be applied to, at one of its types
  /// </summary>
  /// <param name="output">the output the button dropped down for</param>
  public static List<EffectBase> CreateFor(OutputInfo output) =>
    CreateAll().Where(e => e.OutputTypeFor(output) != null).ToList();
}
