using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NortaRio.Tools.Dmx.Fixtures;

public sealed class FixtureRange
{
    public string Name { get; set; } = "";
    public int From { get; set; }
    public int To { get; set; } = 255;

    public FixtureRange() { }
    public FixtureRange(string name, int from, int to) { Name = name; From = from; To = to; }

    // Representative value for previews and the dropdown write-back.
    // A range starting at 0 returns 0, one running from above 0 up to 255 returns 255, and
    // any other range returns its midpoint.
    [JsonIgnore] public int Value => To >= 255 && From > 0 ? 255 : From == 0 ? 0 : (From + To) / 2;

    /// <summary>
    /// Both ends are inclusive, so 9 falls in 0-9 and 10 in 10-100.
    /// </summary>
    public bool Contains(int value) => value >= From && value <= To;
    public FixtureRange Clone() => new(Name, From, To);
}

public sealed class FixtureChannel
{
    public string Name { get; set; } = "";
    public ChannelRole Role { get; set; }
    public int Default { get; set; }
    public List<FixtureRange> Ranges { get; set; } = new();

    // Which LED of the fixture this channel drives, 1-based. Zero or unset leaves it to EffectiveLed.
    public int Led { get; set; }

    public FixtureChannel() { }
    public FixtureChannel(string name, ChannelRole role = ChannelRole.Generic, int defaultValue = 0, params FixtureRange[] ranges)
    {
        Name = name; Role = role; Default = defaultValue;
        // ranges is taken as passed; FixtureBuilder hands each channel a new array from its range
        // properties.
        Ranges = ranges.ToList();
    }

    /// <summary>
    /// Ranges are cloned one by one, so editing a copy never changes the profile it came from.
    /// </summary>
    public FixtureChannel Clone() => new()
    {
        Name = Name, Role = Role, Default = Default,
        Ranges = Ranges.Select(r => r.Clone()).ToList(),
        Led = Led,
    };

    /// <summary>
    /// Returns the same channel so it can be chained inside a builder call.
    /// </summary>
    public FixtureChannel OnLed(int led)
    {
        Led = led;
        return this;
    }

    // The LED this channel drives: Led when it is set, LED one for a colour channel without one,
    // and 0 (no LED) for any other channel without one.
    [JsonIgnore]
    public int EffectiveLed => Led > 0 ? Led : ChannelRoles.IsColor(Role) ? 1 : 0;

    /// <summary>
    /// Where ranges overlap the first in the list wins; null when none holds the value.
    /// </summary>
    public FixtureRange? RangeFor(int value) => Ranges.FirstOrDefault(r => r.Contains(value));
}

public sealed class FixtureProfile
{
    /// <summary>
    /// Also the cap LedCount applies, so a channel naming a higher LED is drawn on this one.
    /// </summary>
    public const int MaxLeds = 8;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "Generic";
    public string Category { get; set; } = "My Fixtures";
    public string Description { get; set; } = "";
    public List<FixtureChannel> Channels { get; set; } = new();

    // Names of the fixture's LEDs, one per LED in order. A LED without an entry is called by its number.
    public List<string> LedNames { get; set; } = new();

    // How many LEDs the fixture's channels drive.
    [JsonIgnore]
    public int LedCount => FixtureLook.LedCount(Channels);

    // What a LED of this fixture is called, by the name entered for it or by its number where it
    // went unnamed.
    public string LedName(int led) => LedNaming.Name(LedNames, led);

    public FixtureProfile SetLedNames(params string[] names)
    {
        LedNames = names.ToList();
        return this;
    }

    /// <summary>
    /// Not saved to JSON, so a profile read back comes in with IsCustom false until set.
    /// </summary>
    [JsonIgnore] public bool IsCustom { get; set; }

    [JsonIgnore] public int ChannelCount => Channels.Count;

    [JsonIgnore]
    public bool HasColor => Channels.Any(c => ChannelRoles.IsColor(c.Role));

    [JsonIgnore]
    public bool HasRgb => Channels.Any(c => c.Role == ChannelRole.Red)
                          && Channels.Any(c => c.Role == ChannelRole.Green)
                          && Channels.Any(c => c.Role == ChannelRole.Blue);

    [JsonIgnore]
    public bool HasIntensity => Channels.Any(c => c.Role == ChannelRole.Intensity);

    [JsonIgnore]
    public string Summary => $"{Manufacturer} · {ChannelCount} {(ChannelCount == 1 ? "channel" : "channels")}"
                                 + (LedCount > 1 ? $" · {LedCount} LEDs" : "");

    /// <summary>
    /// Deep copy: channels and the LED names list are new, so edits to the copy stay there.
    /// </summary>
    public FixtureProfile Clone() => new()
    {
        Id = Id, Name = Name, Manufacturer = Manufacturer, Category = Category,
        Description = Description, Channels = Channels.Select(c => c.Clone()).ToList(),
        LedNames = LedNames.ToList(),
        IsCustom = IsCustom,
    };

    public FixtureProfile SetManufacturer(string man)
    {
        Manufacturer = man;
        return this;
    }

    public override string ToString() => Name;

    // A single channel as compact JSON.
    public static string ChannelToJson(FixtureChannel channel) =>
        JsonSerializer.Serialize(channel, JsonOptions);

    // A single channel read back from JSON; null when the text is not valid JSON for one.
    public static FixtureChannel? ChannelFromJson(string json)
    {
        // Only JsonException is caught; a null or empty string reaches the serializer unchanged.
        try { return JsonSerializer.Deserialize<FixtureChannel>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Shared by ChannelToJson, ChannelFromJson, FromJson and as the base for ToJson, so channel
    /// roles are read and written the same way everywhere.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        // "Intensity" rather than 0: a channel's role is written as its name.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A copy of the shared options, so turning indenting on leaves compact single-channel JSON
    /// unaffected.
    /// </summary>
    public static string ToJson(IEnumerable<FixtureProfile> profiles) =>
        JsonSerializer.Serialize(profiles.ToList(), new JsonSerializerOptions(JsonOptions)
        {
            WriteIndented = true,
        });

    /// <summary>
    /// JSON of the literal null yields an empty list rather than null.
    /// </summary>
    public static List<FixtureProfile> FromJson(string json) =>
        JsonSerializer.Deserialize<List<FixtureProfile>>(json, JsonOptions) ?? new List<FixtureProfile>();
}
