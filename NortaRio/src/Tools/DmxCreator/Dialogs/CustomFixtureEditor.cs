using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator.Dialogs;

// The ways a channel can work, as choices on a combobox, each with the name it is shown by.
public sealed record RoleChoice(ChannelRole Role, string Name)
{
    public static IReadOnlyList<RoleChoice> All { get; } = ChannelRoles.All
        .Select(r => new RoleChoice(r, ChannelRoles.DisplayName(r))).ToList();
}

// Where a channel can be put: the whole fixture (0) or one of its LEDs, shown by name.
public sealed record LedOption(int Led, string Name)
{
    public override string ToString() => Name;
}

// The field for one LED's name; every edit is handed straight back to the fixture.
public sealed partial class LedNameRow : ObservableObject
{
    private readonly System.Action<string> _changed;

    public LedNameRow(int led, string name, System.Action<string> changed)
    {
        Led = led;
        // The field is set directly so building a row doesn't call back into the fixture.
        _name = name;
        _changed = changed;
    }

    public int Led { get; }
    public string Watermark => $"LED {Led}";

    [ObservableProperty] private string _name;

    partial void OnNameChanged(string value) => _changed(value);
}

// One channel in the custom fixture builder.
public sealed partial class CustomChannelRow : ObservableObject
{
    public CustomChannelRow(FixtureChannel? channel = null)
    {
        _name = channel?.Name ?? "";
        // With no channel given, the role starts as Off.
        _role = RoleChoice.All.First(c => c.Role == (channel?.Role ?? ChannelRole.Generic));
        _default = channel?.Default ?? 0;
        _rangesText = channel == null
            ? "" : string.Join(", ", channel.Ranges.Select(r => $"{r.Name} {r.From}-{r.To}"));
        Led = channel?.Led ?? 0;
    }

    public IReadOnlyList<RoleChoice> RoleChoices => RoleChoice.All;

    // The LED this channel belongs to, 0 for the whole fixture. It follows the option
    // picked in the LED column.
    public int Led { get; private set; }

    // The choices the LED column offers, recalculated as the fixture's LEDs change.
    public void UseLedOptions(IReadOnlyList<LedOption> options, bool show)
    {
        // Led is read before LedOption is set, because setting LedOption runs OnLedOptionChanged
        // and overwrites Led.
        int led = Led;
        LedOptions = options;
        // If the channel's old LED is no longer offered, it falls back to the first option, which
        // is always "Whole fixture" (0).
        LedOption = options.FirstOrDefault(o => o.Led == led) ?? options.FirstOrDefault();
        Led = LedOption?.Led ?? 0;
        ShowLed = show;
    }

    [ObservableProperty] private IReadOnlyList<LedOption> _ledOptions = System.Array.Empty<LedOption>();
    [ObservableProperty] private LedOption? _ledOption;
    [ObservableProperty] private bool _showLed;

    [ObservableProperty] private string _number = "";
    [ObservableProperty] private string _name;
    [ObservableProperty] private RoleChoice _role;
    [ObservableProperty] private int _default;
    [ObservableProperty] private string _rangesText;

    partial void OnLedOptionChanged(LedOption? value)
    {
        if (value != null) Led = value.Led;
    }

    // Picking a role names the channel after it, until the person has renamed it (so
    // choosing "Intensity" doesn't leave a channel called "Amber"), and an intensity
    // channel still left at 0 is given the full-on value it nearly always wants.
    partial void OnRoleChanged(RoleChoice value)
    {
        // A name equal to any role's display name counts as not yet renamed, so switching roles
        // keeps replacing it.
        if (string.IsNullOrWhiteSpace(Name) || RoleChoice.All.Any(r => r.Name == Name))
            Name = value.Role == ChannelRole.Generic ? "" : value.Name;
        // Only a default still at 0 is raised, so a default the person set is kept.
        if (value.Role == ChannelRole.Intensity && Default == 0) Default = 255;
    }
}

// Building a fixture out of nothing, for one that isn't in the library and has no definition
// to import: a rig of plain LEDs is exactly this, and it's also what you do when you'd rather
// not find and edit a definition file.
public sealed partial class CustomFixtureModel : ObservableObject
{
    public CustomFixtureModel(FixtureProfile? existing)
    {
        _existing = existing;
        _name = existing?.Name ?? "";
        // "Generic" is shown as blank, and a blank manufacturer is written back as "Generic" in
        // Build.
        _manufacturer = existing?.Manufacturer is "Generic" ? "" : existing?.Manufacturer ?? "";
        foreach (FixtureChannel channel in existing?.Channels ?? [])
            Channels.Add(new CustomChannelRow(channel));
        // The editor always starts with at least one channel.
        if (Channels.Count == 0) Channels.Add(new CustomChannelRow());
        // At least 2, so a fixture with one LED can still be split. Existing fixtures keep their
        // count as the limit.
        MaxLeds = System.Math.Max(2, existing?.LedCount ?? 1);
        _ledNames = existing?.LedNames.ToList() ?? [];
        // Clamped to 1..MaxLeds, so a stored count of 0 or less becomes 1.
        _ledCount = System.Math.Clamp(existing?.LedCount ?? 1, 1, MaxLeds);
        Renumber();
        RefreshLeds();
    }

    public string Title => _existing == null ? "Build a Fixture" : "Edit " + _existing.Name;

    public ObservableCollection<CustomChannelRow> Channels { get; } = [];

    // The most LEDs the fixture can be given: as many as it already has, and two at least.
    public int MaxLeds { get; }
    public bool CanHaveLeds => MaxLeds > 1;
    public bool HasLeds => LedCount > 1;

    // How many LEDs the fixture has, 1 meaning it shows in one piece.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLeds))]
    private int _ledCount;

    // The names the LEDs are given, padded with blanks as LEDs are added.
    private readonly List<string> _ledNames;
    public ObservableCollection<LedNameRow> LedNameRows { get; } = [];

    partial void OnLedCountChanged(int value) => RefreshLeds();

    // LedNameRows is kept in step with LedCount, with the LED options refreshed whenever
    // the count or a name changes.
    private void RefreshLeds()
    {
        while (_ledNames.Count < LedCount) _ledNames.Add("");
        // Rows are rebuilt from _ledNames, which only ever grows, so names typed for LEDs that
        // were removed return if the count is raised again.
        LedNameRows.Clear();
        for (int led = 1; led <= LedCount; led++)
        {
            // The index is copied per pass so each row's callback writes its own slot in
            // _ledNames, not the final loop value.
            int index = led - 1;
            LedNameRows.Add(new LedNameRow(led, _ledNames[index], name =>
            {
                _ledNames[index] = name;
                RefreshLedOptions();
            }));
        }
        RefreshLedOptions();
    }

    // What a channel can be put on: the fixture as a whole, or any of its LEDs by name.
    private void RefreshLedOptions()
    {
        var options = new List<LedOption> { new LedOption(0, "Whole fixture") };
        for (int led = 1; led <= LedCount; led++)
            options.Add(new LedOption(led, LedNaming.Name(_ledNames, led)));
        foreach (CustomChannelRow channel in Channels)
            channel.UseLedOptions(options, HasLeds);
    }

    [ObservableProperty]
    private string _name;

    [ObservableProperty] private string _manufacturer;
    [ObservableProperty] private string _problem = "";

    private readonly FixtureProfile? _existing;
    /// <summary>
    /// Name, then two numbers joined by "-", an en dash or "to" in any case, so "Strobe 10 to 255"
    /// and "Off 0-9" both match; the name may be empty.
    /// </summary>
    private static readonly Regex RangePattern = new(
        @"^(?<name>.*?)\s*(?<from>\d{1,3})\s*(?:-|–|to)\s*(?<to>\d{1,3})$",
        RegexOptions.IgnoreCase);

    public void AddChannel()
    {
        Channels.Add(new CustomChannelRow());
        Renumber();
        RefreshLedOptions();
    }

    public void RemoveChannel(CustomChannelRow row)
    {
        // The last channel can't be removed, so a fixture always has one.
        if (Channels.Count <= 1) return;
        Channels.Remove(row);
        Renumber();
    }

    private void Renumber()
    {
        for (int i = 0; i < Channels.Count; i++) Channels[i].Number = (i + 1).ToString();
    }

    // Turns what's on screen into a fixture, or says what's wrong. A channel's ranges are
    // typed as a comma-separated list, like "Off 0-9, Strobe 10-255".
    public FixtureProfile? Build()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Problem = "Give the fixture a name.";
            return null;
        }

        var channels = new List<FixtureChannel>();
        foreach (CustomChannelRow row in Channels)
        {
            // A channel left unnamed takes its role's name.
            string channelName = string.IsNullOrWhiteSpace(row.Name)
                ? row.Role.Name : row.Name.Trim();
            var ranges = new List<FixtureRange>();
            foreach (string part in row.RangesText.Split(',',
                System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                Match m = RangePattern.Match(part);
                if (!m.Success)
                {
                    Problem = $"Channel {row.Number}: \"{part}\" should be a name and two numbers, like Off 0-9.";
                    return null;
                }
                // The pattern allows at most three digits, so parsing can't overflow, but values
                // up to 999 get through and are caught by the range check below.
                int from = int.Parse(m.Groups["from"].Value);
                int to = int.Parse(m.Groups["to"].Value);
                if (from > 255 || to > 255 || from > to)
                {
                    Problem = $"Channel {row.Number}: \"{part}\" needs to go from low to high, between 0 and 255.";
                    return null;
                }
                // Trims a trailing ':' or '=' so "Off: 0-9" and "Off = 0-9" both give the name
                // "Off".
                string rangeName = m.Groups["name"].Value.Trim().TrimEnd(':', '=').Trim();
                // A range with no name is named after its numbers, for example "10-20".
                ranges.Add(new FixtureRange(
                    string.IsNullOrEmpty(rangeName) ? $"{from}-{to}" : rangeName,
                    from, to));
            }
            // A single-LED fixture has no LEDs to belong to, and the controls are hidden
            // then: whatever number they were left on must not end up in the file.
            int led = HasLeds ? System.Math.Clamp(row.Led, 0, LedCount) : 0;
            channels.Add(new FixtureChannel(
                    channelName, row.Role.Role,
                    System.Math.Clamp(row.Default, 0, 255), ranges.ToArray())
                .OnLed(led));
        }

        // Every LED past the first has to have a channel on it: an LED no channel is on
        // can't be lit at all, and would just show up as an empty bar in the preview.
        if (HasLeds)
        {
            // LED 1 is not checked; only LEDs from 2 up must have a channel.
            for (int led = 2; led <= LedCount; led++)
            {
                if (channels.Any(c => c.Led == led)) continue;
                Problem = "Nothing is on " + LedNaming.Name(_ledNames, led) +
                    ". Choose it for that LED's channels in the LED column, or lower the number of LEDs.";
                return null;
            }
        }

        // The message is cleared only once the whole fixture is valid.
        Problem = "";
        // Only the first LedCount names are saved, trimmed, and none when the fixture is in one
        // piece. An existing fixture keeps its Id and a non-empty description.
        return new FixtureProfile
        {
            Id = _existing?.Id ?? "",
            Name = Name.Trim(),
            Manufacturer = string.IsNullOrWhiteSpace(Manufacturer) ? "Generic" : Manufacturer.Trim(),
            Description = _existing?.Description is { Length: > 0 } d ? d : "One of your fixtures.",
            Channels = channels,
            LedNames = HasLeds ? _ledNames.Take(LedCount).Select(n => n.Trim()).ToList() : [],
            IsCustom = true
        };
    }
}
