using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NortaRio.Tools.Dmx.Fixtures;

// What a LED is called: a fixture's entries are a list, one per LED, and a LED without a usable
// entry falls back to its number -- "LED 2".
public static class LedNaming
{
    /// <summary>
    /// led is 1-based. Blank, whitespace or missing entries, a null list, or led below one all give
    /// "LED n". Names are trimmed.
    /// </summary>
    public static string Name(IReadOnlyList<string>? names, int led) =>
        names is not null && led >= 1 && led <= names.Count && !string.IsNullOrWhiteSpace(names[led - 1])
            ? names[led - 1].Trim()
            : $"LED {led}";

    public static string ToJson(IEnumerable<string> names) => JsonSerializer.Serialize(names.ToList());
    /// <summary>
    /// Blank or malformed JSON gives an empty list, so every LED falls back to its number.
    /// </summary>
    public static List<string> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch (JsonException) { return new List<string>(); }
    }
}
