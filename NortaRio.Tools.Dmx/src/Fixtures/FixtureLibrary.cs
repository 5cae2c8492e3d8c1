using System.Collections.Generic;
using System.IO;
using System.Linq;
using NortaRio.Tools.Dmx.Fixtures.BuiltIn;

namespace NortaRio.Tools.Dmx.Fixtures;

/// <summary>
/// Every fixture the patch can pick from: the ones that ship with the app, and the ones you made yourself.
/// </summary>
public sealed class FixtureLibrary
{
    /// <summary>
    /// A null file keeps the custom library in memory only: nothing is loaded and saves are not
    /// written.
    /// </summary>
    public FixtureLibrary(string? path)
    {
        _customFile = path;
        // Loads in the constructor, so Custom is filled before any caller sees the library.
        LoadCustom();
    }

    /// <summary>Every category, in the order they are listed.</summary>
    public static IReadOnlyList<string> Categories { get; } =
        [CategoryCustom, CategoryGlobalSpecialEffects, CategoryFroggysFog, "Basic", CategoryLights, CategoryEffects, CategoryMovingHeads];

    /// <summary>The fixtures the app ships with.</summary>
    public IReadOnlyList<FixtureProfile> BuiltIn { get; } = BuiltInProfiles;

    /// <summary>The fixtures you've made and saved.</summary>
    public IReadOnlyList<FixtureProfile> Custom => _custom;

    /// <summary>
    /// Custom fixtures come first, so Find returns your copy over a built-in fixture with the same
    /// id.
    /// </summary>
    public IEnumerable<FixtureProfile> All => _custom.Concat(BuiltInProfiles);

    public FixtureProfile? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>Adds a fixture to your library, or replaces the one with its id, and writes the library to disk.</summary>
    public void SaveCustom(FixtureProfile profile)
    {
        profile.IsCustom = true;
        profile.Category = CategoryCustom;
        // A blank id gets a fresh GUID so a new fixture never matches an existing one when
        // replacing.
        if (string.IsNullOrWhiteSpace(profile.Id)) profile.Id = "custom-" + System.Guid.NewGuid().ToString("N");
        int at = _custom.FindIndex(p => p.Id == profile.Id);
        if (at >= 0) _custom[at] = profile;
        else _custom.Add(profile);
        // Kept sorted by name on every save, so the list and the file keep the same order.
        _custom.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.CurrentCultureIgnoreCase));
        WriteCustom();
    }

    public void RemoveCustom(FixtureProfile profile)
    {
        if (_custom.RemoveAll(p => p.Id == profile.Id) > 0) WriteCustom();
    }

    /// <summary>Your copy of a fixture by the id it carries, when there is one.</summary>
    public FixtureProfile? FindExisting(FixtureProfile imported)
        => string.IsNullOrWhiteSpace(imported.Id) ? null : _custom.FirstOrDefault(p => p.Id == imported.Id);

    /// <summary>
    /// Puts a fixture from a file into your library. When you already have one that is the same fixture, keeps
    /// it and replaces it if <paramref name="replace"/>; otherwise brings a copy in under a name that
    /// isn't taken, so nothing is overwritten without being asked.
    /// </summary>
    public FixtureProfile ImportCustom(FixtureProfile imported, bool replace = false)
    {
        // Works on a copy so the profile read from the file stays as it was.
        var copy = imported.Clone();
        var existing = FindExisting(copy);
        bool replacing = existing is not null && replace;

        // Clearing the id makes SaveCustom mint a new one, so a kept copy never shares an id with
        // your fixture or a built-in one.
        if (!replacing && (existing is not null || BuiltInProfiles.Any(p => p.Id == copy.Id))) copy.Id = "";
        if (!replacing) copy.Name = UniqueName(copy.Name);
        SaveCustom(copy);
        return copy;
    }

    private string UniqueName(string name)
    {
        // Matched ignoring case, so "Par" and "PAR" count as the same name; e.g. "Par" taken gives
        // "Par (2)", then "Par (3)".
        bool Taken(string candidate) => _custom.Any(p => string.Equals(p.Name, candidate, System.StringComparison.CurrentCultureIgnoreCase));
        if (!Taken(name)) return name;
        for (int n = 2; ; n++)
        {
            string candidate = $"{name} ({n})";
            if (!Taken(candidate)) return candidate;
        }
    }

    private void LoadCustom()
    {
        // A missing file is a first run, not an error: the library just starts empty.
        if (_customFile is null || !File.Exists(_customFile)) return;
        try
        {
            foreach (var profile in FixtureProfile.FromJson(File.ReadAllText(_customFile)))
            {
                // Entries without channels are skipped rather than failing the whole load.
                if (profile.Channels is null || profile.Channels.Count == 0) continue;
                profile.IsCustom = true;
                profile.Category = CategoryCustom;
                _custom.Add(profile);
            }
        }
        catch (System.Exception)
        {
            _custom.Clear();
            // Keeps the unreadable file aside, so the next save doesn't write over the only copy.
            try { File.Copy(_customFile, _customFile + ".bak", true); }
            catch (System.Exception) { _writeBlocked = true; }
        }
    }

    private void WriteCustom()
    {
        if (_customFile is null || _writeBlocked) return;
        // Creates the folder first so the first save on a new machine doesn't fail.
        Directory.CreateDirectory(Path.GetDirectoryName(_customFile)!);
        File.WriteAllText(_customFile, FixtureProfile.ToJson(_custom));
    }

    private readonly string? _customFile;
    private bool _writeBlocked;
    private readonly List<FixtureProfile> _custom = [];
    private static readonly List<FixtureProfile> BuiltInProfiles = BuiltInFixtures.Create();

    public const string CategoryBasic = "Basic";
    public const string CategoryLights = "Lights";
    public const string CategoryEffects = "Effects";
    public const string CategoryMovingHeads = "Moving Heads";
    public const string CategoryGlobalSpecialEffects = "Global Special Effects";
    public const string CategoryFroggysFog = "Froggy's Fog";
    public const string CategoryCustom = "My Fixtures";
}
