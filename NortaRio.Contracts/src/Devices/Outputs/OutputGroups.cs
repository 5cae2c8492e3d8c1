namespace NortaRio.Contracts.Devices.Outputs;

/// <summary>
/// An artist's group, carried as metadata rather than in place of the name. It plays nothing, and an
/// entry made by an older version has none, which loads as an ungrouped output.
/// </summary>
public static class OutputGroups
{
    /// <summary>
    /// The keys a group is stored under. The old fixture keys still answer, so an export saved by a
    /// release that grouped outputs under fixtures still keeps its groups.
    /// </summary>
    public const string KeyId = "Group.Id";
    /// <summary>
    /// Both keys are written together by Set and removed together by Clear, so an output carries a
    /// whole group or none.
    /// </summary>
    public const string KeyName = "Group.Name";
    private const string LegacyFixtureId = "Fixture.Id";
    private const string LegacyFixtureName = "Fixture.Name";

    /// <summary>
    /// The identity a group is judged by. Never the name: two groups may share one.
    /// </summary>
    public static string IdOf(OutputInfo output) => Get(output, KeyId) ?? Get(output, LegacyFixtureId);

    /// <summary>
    /// What the group is shown as, falling back to the output's own name.
    /// </summary>
    public static string NameOf(OutputInfo output) => Get(output, KeyName) ?? Get(output, LegacyFixtureName) ?? output.Name;

    /// <summary>
    /// The old fixture keys are left in place, but the new keys win on reading because IdOf and
    /// NameOf try them first.
    /// </summary>
    public static void Set(OutputInfo output, string id, string name)
    {
        output.Metadata ??= [];
        output.Metadata[KeyId] = id;
        output.Metadata[KeyName] = name;
    }

    /// <summary>
    /// Leftover legacy fixture keys still group the output after this, since IdOf falls back to
    /// them.
    /// </summary>
    public static void Clear(OutputInfo output)
    {
        output.Metadata?.Remove(KeyId);
        output.Metadata?.Remove(KeyName);
    }

    /// <summary>
    /// Blank or whitespace values count as absent, so an emptied key falls through to the legacy
    /// key or the output's name.
    /// </summary>
    private static string Get(OutputInfo output, string key)
        => output.Metadata != null && output.Metadata.TryGetValue(key, out var value)
           && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// The outputs in order, with the outputs of one group gathered where the group first appears. An
    /// ungrouped output stands alone, and a group of one is shown as the output it holds.
    /// </summary>
    public static List<OutputGroupEntry> Arrange(
        IReadOnlyList<OutputInfo> outputs, Func<OutputInfo, bool> include = null)
    {
        var entries = new List<OutputGroupEntry>();
        // Keyed by group id only; the entry in this map is the same object held in entries, so
        // adding an index here grows the entry already placed in order.
        var groups = new Dictionary<string, OutputGroupEntry>();

        for (var index = 0; index < outputs.Count; index++)
        {
            var output = outputs[index];
            // Skipped outputs are left out entirely, yet the indexes kept still point into the
            // full outputs list, not the filtered one.
            if (include != null && !include(output)) continue;

            var identity = IdOf(output);
            if (identity == null)
            {
                entries.Add(new OutputGroupEntry(null, output.Name, [index]));
                continue;
            }

            if (groups.TryGetValue(identity, out var group))
                group.Indexes.Add(index);
            else
            {
                group = new OutputGroupEntry(identity, NameOf(output), [index]);
                groups[identity] = group;
                entries.Add(group);
            }
        }

        // A group left with one member after filtering is shown as that output, e.g. a group
        // holding index 4 alone becomes an ungrouped entry named after output 4.
        return entries.Select(entry => entry.IsGroup && entry.Indexes.Count == 1
            ? new OutputGroupEntry(null, outputs[entry.Indexes[0]].Name, entry.Indexes)
            : entry).ToList();
    }
}

public sealed record OutputGroupEntry(string GroupId, string Name, List<int> Indexes)
{
    public bool IsGroup => GroupId != null;
}
