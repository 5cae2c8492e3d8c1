using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NortaRio.Tools.Dmx.Fixtures;

/// <summary>
/// The one error the import path throws for a file it refuses; its message is written to be shown
/// to the user as it stands.
/// </summary>
public sealed class FixtureFileException : Exception
{
    public FixtureFileException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Reading and writing the .json a fixture comes as. One file may hold any number of fixtures, so anyone can
/// publish a whole manufacturer's range on one page.
/// </summary>
public static class FixtureFile
{
    /// <summary>The marker every exported fixture carries, so no other .json gets mistaken for one.</summary>
    public const string Format = "nortario-dmx-fixture";

    /// <summary>The version of the file this build writes. A file from a newer build still loads whatever this
    /// build understands of it—see <see cref="Read"/>—so not everyone has to update before files can be shared.</summary>
    public const int Version = 1;

    /// <summary>
    /// The file-dialog filter; only the extension is checked here, and the content is checked by
    /// Read.
    /// </summary>
    public static string[] Patterns => ["*.json"];

    public static string Write(FixtureProfile profile)
    {
        // Works on a copy so the caller's fixture keeps its own category; an exported fixture
        // always arrives filed under My Fixtures.
        var copy = profile.Clone();
        copy.Category = FixtureLibrary.CategoryCustom;
        return JsonSerializer.Serialize(new Envelope { Fixture = copy }, WriteOptions);
    }

    /// <summary>A file name that will hold the fixture, with the characters Windows won't have in a name
    /// swapped out—fixture names are friendlier than that.</summary>
    public static string SuggestedFileName(FixtureProfile profile)
    {
        // Adds the Windows-reserved characters to the platform list, so a name made on another
        // system still gives a file name Windows accepts.
        var invalid = System.IO.Path.GetInvalidFileNameChars()
            .Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|'])
            .ToHashSet();
        // Trailing spaces and dots are trimmed because Windows drops them from names; a name of
        // only such characters falls back to "Fixture".
        var safe = new string(profile.Name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return (string.IsNullOrEmpty(safe) ? "Fixture" : safe) + ".json";
    }

    /// <summary>Every fixture a file holds; throws when the file isn't one this program wrote.</summary>
    public static List<FixtureProfile> Read(string json)
    {
        JsonDocument document;
        // Trailing commas and comments are allowed because fixture files are often written by
        // hand.
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException e) { throw new FixtureFileException("This isn't a fixture file. It couldn't be read as JSON.", e); }
        using (document)
        {
            var root = document.RootElement;
            List<FixtureProfile> profiles;
            try
            {
                if (root.ValueKind == JsonValueKind.Array)
                {
                    // The simplest form: a bare list of fixtures. No version, so assume this one.
                    profiles = JsonSerializer.Deserialize<List<FixtureProfile>>(root, ReadOptions) ?? [];
                }
                else if (root.ValueKind == JsonValueKind.Object && Property(root, "Fixture") is { } holder)
                {
                    // A single-fixture file in its envelope; a newer version gets a friendlier error if it can't be read.
                    profiles = Property(root, "Version") is { ValueKind: JsonValueKind.Number } v && v.GetInt32() > Version
                        ? TryNewer(holder)
                        : [JsonSerializer.Deserialize<FixtureProfile>(holder, ReadOptions)!];
                }
                else if (root.ValueKind == JsonValueKind.Object && Property(root, "Channels") is not null)
                {
                    // Someone exported a fixture but no envelope—the object is the fixture itself.
                    profiles = [JsonSerializer.Deserialize<FixtureProfile>(root, ReadOptions)!];
                }
                else throw new FixtureFileException("This JSON file doesn't have a fixture in it.");
            }
            catch (JsonException e) { throw new FixtureFileException("The fixture couldn't be read: " + Explain(e), e); }

            // A JSON null in a bare list deserializes to a null entry; dropping them before the
            // count means a list of only nulls counts as empty.
            profiles.RemoveAll(p => p is null);
            if (profiles.Count == 0) throw new FixtureFileException("This file doesn't have any fixtures in it.");
            // Every fixture must pass, so one bad entry refuses the whole file rather than
            // importing part of it.
            foreach (var profile in profiles) Check(profile);
            return profiles;
        }
    }

    /// <summary>One fixture a newer file holds. If even this is refused, say so—and where, if it's<br/>
    /// something we might look like we understand but actually don't, like a channel Role.</summary>
    private static List<FixtureProfile> TryNewer(JsonElement fixture)
    {
        // Unknown properties from a newer build are skipped by the serializer; only values it
        // can't map, such as an unknown enum name, throw here.
        try { return [JsonSerializer.Deserialize<FixtureProfile>(fixture, ReadOptions)!]; }
        catch (JsonException e)
        {
            throw new FixtureFileException("This fixture was made with a newer version of NortaRio. Update to use it. (" + Explain(e) + ")", e);
        }
    }

    /// <summary>Checks a fixture is whole enough to show and patch, and fills in what it leaves out.</summary>
    public static void Check(FixtureProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name)) throw new FixtureFileException("The fixture has no name.");
        if (profile.Channels is null || profile.Channels.Count == 0) throw new FixtureFileException($"{profile.Name} has no channels.");
        // 512 is the slot count of one DMX universe, so a larger fixture could never be patched.
        if (profile.Channels.Count > 512) throw new FixtureFileException($"{profile.Name} has {profile.Channels.Count} channels, more than DMX can carry.");

        // Trim what identifies the fixture, and fill in gaps a hand-written file won't have been strict about.
        profile.Name = profile.Name.Trim();
        profile.Manufacturer = string.IsNullOrWhiteSpace(profile.Manufacturer) ? "Generic" : profile.Manufacturer.Trim();
        profile.Description ??= "";
        profile.LedNames ??= [];
        for (int i = 0; i < profile.Channels.Count; i++)
        {
            // Channels are numbered from 1 in messages to match the fader numbering, so index 0 is
            // "channel 1".
            var channel = profile.Channels[i] ?? throw new FixtureFileException($"{profile.Name}: channel {i + 1} is empty.");
            string label = string.IsNullOrWhiteSpace(channel.Name) ? $"channel {i + 1}" : $"channel {i + 1} ({channel.Name})";
            channel.Name ??= "";
            // DMX values are one byte, so a default outside 0-255 is pulled to the nearest edge
            // rather than refused; named ranges are refused instead because a clamped range would
            // change its meaning.
            channel.Default = int.Clamp(channel.Default, 0, 255);
            channel.Led = Math.Max(0, channel.Led);
            channel.Ranges ??= [];
            foreach (var range in channel.Ranges)
            {
                if (range is null || range.From < 0 || range.To > 255 || range.From > range.To)
                    throw new FixtureFileException(range is null
                        ? $"{profile.Name}, {label}: a named value is empty."
                        : $"{profile.Name}, {label}: \"{range.Name}\" runs {range.From}-{range.To}, which isn't from low to high between 0 and 255.");
            }
        }
    }

    /// <summary>A property by name on a parsed fixture file, matched across differences in case, so hand-written<br/>
    /// files and other programs can't fail on <c>channels</c> against <c>Channels</c>.</summary>
    private static JsonElement? Property(JsonElement element, string name)
    {
        // Returns the first match, so an object with both "fixture" and "Fixture" uses whichever
        // comes first in the file.
        foreach (var p in element.EnumerateObject())
            if (string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>A deserialization error with the property it's about named, where it makes sense to<br/>
    /// translate. Here it's the one that matters most: an enum value this build doesn't know.</summary>
    private static string Explain(JsonException e)
    {
        string? path = e.Path;
        // Keyed on the path only: any error under a property whose name contains "Role" is
        // reported as an unknown channel type.
        return path is { Length: > 0 } && path.Contains("Role", System.StringComparison.OrdinalIgnoreCase)
            ? "a channel has a type this version doesn't know (" + path + ")."
            : e.Message;
    }

    /// <summary>The wrapper a fixture travels in: the fixture, and what wrote it.</summary>
    private sealed class Envelope
    {
        /// <summary>
        /// Both marker values are set by default, so every written file carries the current format
        /// and version without the writer setting them.
        /// </summary>
        public string Format { get; set; } = FixtureFile.Format;
        public int Version { get; set; } = FixtureFile.Version;
        public FixtureProfile? Fixture { get; set; }
    }

    /// <summary>
    /// Copies of the shared profile options, so read and write settings differ only in indenting
    /// and case-insensitive names.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new(FixtureProfile.JsonOptions) { WriteIndented = true };
    private static readonly JsonSerializerOptions ReadOptions = new(FixtureProfile.JsonOptions) { PropertyNameCaseInsensitive = true };
}
