using NortaRio.Contracts.Devices.ConfigOptions;

namespace NortaRio.Effects;

/// <summary>
/// Keeps an effect's option values after it's used, so the next time the same
/// effect is chosen for the same output it opens with them.
/// 
/// Keyed by output ID and class, because the same class means a different kind of
/// light on every output.
/// </summary>
public static class EffectMemory
{
  /// <summary>
  /// Gives an option its value back from when the same effect was last selected.
  /// A brand new effect starts on its defaults; one that's been used before opens
  /// with what was last chosen
  /// </summary>
  /// <param name="outputKey">the output ID this is for</param>
  /// <param name="effect">the effect class, a fresh instance chosen from the picker</param>
  public static void Recall(string outputKey, EffectBase effect)
  {
    // An effect with nothing stored for this output keeps the defaults Prepare gave it.
    if (!Remembered.TryGetValue((outputKey, effect.GetType()), out Dictionary<string, object>? values))
      return;

    // Needs Prepare first, since Options is empty before that and nothing would be restored.
    foreach (ConfigBase option in effect.Options)
    {
      //Where to start, and the length on a selection, are decided by the form, not
      //remembered from an effect's last run
      if (option.Key == EffectBase.OPT_START || (option.Key == EffectBase.OPT_DURATION && effect.Target?.SelectedLength != null))
        continue;

      //Only put back where the stored value still has the option's type
      if (values.TryGetValue(option.Key, out object? value) && value.GetType() == option.GetValueType())
        option.SetValue(value);
    }
  }

  /// <summary>
  /// Saves an effect's current option values, keyed by output ID and class. Do it
  /// after generating
  /// </summary>
  /// <param name="outputKey">the output ID this is for</param>
  /// <param name="effect">the effect class</param>
  public static void Remember(string outputKey, EffectBase effect) =>
    //Where an effect's previous run was is not something to put back next time
    //it's chosen
    Remembered[(outputKey, effect.GetType())] = effect.Options.
      Where(o => o.Key != EffectBase.OPT_START).
      ToDictionary(o => o.Key, o => o.GetValue());
  
  //Keyed by the output ID and the class. The same class on a different output is a
  //different light, so remembering it across outputs would be wrong
  private static readonly Dictionary<(string outputKey, Type effect), Dictionary<string, object>> Remembered = [];
}
