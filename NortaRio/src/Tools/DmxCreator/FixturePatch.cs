using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using OutputGroups = NortaRio.Contracts.Devices.Outputs.OutputGroups;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator;
using DmxInfo = NortaRio.Contracts.Devices.Outputs.DMXInfo;

/// <summary>
/// A group of channels sharing an id, seen from the output side. A recording carries DMX outputs
/// with no textual positions, so the unit and the look are rebuilt here from the metadata the
/// creator stamps and never from channel colours, which real controllers leave free-form.
/// </summary>
public static class FixturePatch
{
    public const string TagId = "Fixture.Id";
    public const string TagName = "Fixture.Name";
    public const string TagModel = "Fixture.Model";
    public const string TagProfile = "Fixture.Profile";
    public const string TagIndex = "Fixture.Index";
    public const string TagChannel = "Fixture.Channel";
    public const string TagTint = "Fixture.Tint";
    public const string TagLedNames = "Fixture.LedNames";

    /// <summary>The fixtures a recording's outputs describe, restored with their look; an output
    /// with no fixture id reads as its own unit rather than being dropped.</summary>
    public static List<PatchedFixture> Read(Recording recording)
    {
        var units = new List<object>();
        var groups = new Dictionary<string, Group>();
        // Info and frames are paired by position, so any surplus on the longer list is skipped.
        for (var i = 0; i < recording.DynamicOutputInfo.Count && i < recording.DynamicFrames.Count; i++)
        {
            var output = recording.DynamicOutputInfo[i];
            var frames = recording.DynamicFrames[i];
            var metadata = output.Metadata;
            FixtureChannel? channel = null;
            if (metadata.TryGetValue(TagId, out var id) && metadata.TryGetValue(TagChannel, out var text))
            {
                channel = FixtureProfile.ChannelFromJson(text);
            }

            // An output lacking either the id or a channel shape that parses stays a loose unit,
            // not part of a fixture.
            if (id is null || channel is null)
            {
                units.Add((output, frames));
                continue;
            }

            // Name, model, profile, tint and LED names come from the first channel seen for an id;
            // later channels' copies are not read.
            if (!groups.TryGetValue(id, out var group))
            {
                group = new Group
                {
                    Id = id,
                    Name = metadata.GetValueOrDefault(TagName, output.Name),
                    Model = metadata.GetValueOrDefault(TagModel, "Fixture"),
                    Profile = metadata.GetValueOrDefault(TagProfile, ""),
                    Tint = Rgb.FromHex(metadata.GetValueOrDefault(TagTint, output.Color)),
                    LedNames = LedNaming.FromJson(metadata.GetValueOrDefault(TagLedNames)),
                };
                groups[id] = group;
                // Units keep the order their first channel appears, so fixtures and loose outputs
                // come back interleaved as recorded.
                units.Add(group);
            }

            // A missing or unparsable index falls back to arrival order, e.g. the third channel
            // read gets 2; stamped and fallback values can collide, and OrderBy then keeps arrival
            // order.
            var index = int.TryParse(metadata.GetValueOrDefault(TagIndex), out var stamped)
                ? stamped : group.Channels.Count;
            group.Channels.Add((index, channel, output, frames));
        }

        var result = new List<PatchedFixture>();
        foreach (var unit in units)
        {
            if (unit is Group group)
            {
                var ordered = group.Channels.OrderBy(c => c.Index).ToList();
                result.Add(new PatchedFixture(
                    group.Id,
                    isLoose: false,
                    group.Name,
                    group.Model,
                    group.Profile,
                    group.Tint,
                    ordered.Select(c => c.Channel).ToList(),
                    ordered.Select(c => c.Output).ToList(),
                    ordered.Select(c => c.Frames).ToList(),
                    recording,
                    group.LedNames));
            }
            else if (unit is ITuple tuple && tuple.Length == 2
                     && tuple[0] is DmxInfo output && tuple[1] is List<int> frames)
            {
                result.Add(new PatchedFixture(
                    output.HardwareId,
                    isLoose: true,
                    output.Name,
                    model: "Timeline channel",
                    profileId: "",
                    Rgb.FromHex(output.Color),
                    [new FixtureChannel(output.Name, ChannelRole.Generic)],
                    [output],
                    [frames],
                    recording));
            }
        }

        return result;
    }

    /// <summary>Builds the output a profile channel becomes, with the identity and the channel's
    /// full shape written next to the generic colour and channel the recording keeps.</summary>
    public static DmxInfo CreateOutput(string fixtureId, string fixtureName, FixtureProfile profile, int index, int slot, Rgb tint)
    {
        var channel = profile.Channels[index];
        // The output's display colour is written here; the tint tag below keeps the unit colour,
        // since channel colours cannot be read back as the tint.
        var output = new DmxInfo(ChannelName(fixtureName, channel), slot, ChannelColor(channel, tint));
        var metadata = output.Metadata;
        metadata[TagId] = fixtureId;
        metadata[TagName] = fixtureName;
        metadata[TagModel] = profile.Name;
        metadata[TagProfile] = profile.Id;
        metadata[TagIndex] = index.ToString();
        metadata[TagChannel] = FixtureProfile.ChannelToJson(channel);
        metadata[TagTint] = ToHex(tint);
        // The group label is set alongside the metadata so grouping matches the fixture id and
        // name.
        OutputGroups.Set(output, fixtureId, fixtureName);
        // LED names are stamped only for multi-LED profiles; a read without the tag gets whatever
        // LedNaming makes of null.
        if (profile.LedCount > 1)
        {
            metadata[TagLedNames] = LedNaming.ToJson(profile.LedNames);
        }

        return output;
    }

    public static string ChannelName(string fixtureName, FixtureChannel channel)
        => string.IsNullOrWhiteSpace(channel.Name) ? fixtureName : $"{fixtureName} · {channel.Name}";

    /// <summary>The colour a channel displays: its own lane colour for a colour or shutter lane,
    /// the unit's tint for the rest, so a saturation or shape channel reads as the whole unit.</summary>
    public static string ChannelColor(FixtureChannel channel, Rgb tint)
        => ChannelRoles.IsColor(channel.Role) || channel.Role == ChannelRole.Strobe
            ? ChannelRoles.LaneColor(channel.Role)
            : ToHex(tint);

    public static string ToHex(Rgb color)
        => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>The colour a freshly patched unit starts with: a unit with no notion of colour
    /// opens in its primary channel's lane colour; a unit that mixes colour, or has no channels,
    /// opens white, its colour lanes keeping their own.</summary>
    public static Rgb DefaultTint(FixtureProfile profile)
        => !profile.HasColor && profile.Channels.Count > 0
            ? Rgb.FromHex(ChannelRoles.LaneColor(profile.Channels[FixtureLook.PrimaryIndex(profile.Channels)].Role))
            : new Rgb(255, 255, 255);

    /// <summary>Renames a unit everywhere it is kept.</summary>
    public static void Rename(PatchedFixture fixture, string name)
    {
        for (var i = 0; i < fixture.Outputs.Count; i++)
        {
            var output = fixture.Outputs[i];
            // A loose output has no fixture metadata, so only its name changes.
            if (fixture.IsLoose)
            {
                output.Name = name;
                continue;
            }

            output.Metadata[TagName] = name;
            // Channels and outputs share an index, which Read keeps by building both from the same
            // ordered list.
            output.Name = ChannelName(name, fixture.Channels[i]);
            OutputGroups.Set(output, fixture.Id, name);
        }
    }

    /// <summary>Re-colours a unit's generic colour keys; the channels it moves keep theirs.</summary>
    public static void SetTint(PatchedFixture fixture, Rgb tint)
    {
        fixture.Tint = tint;
        for (var i = 0; i < fixture.Outputs.Count; i++)
        {
            var output = fixture.Outputs[i];
            if (fixture.IsLoose)
            {
                // A loose output's colour is its tint, so the whole colour is replaced.
                output.Color = ToHex(tint);
                continue;
            }

            output.Metadata[TagTint] = ToHex(tint);
            // Colour and shutter lanes keep their lane colour; only the other channels take the
            // new tint.
            output.Color = ChannelColor(fixture.Channels[i], tint);
        }
    }

    private sealed class Group
    {
        public required string Id;
        public required string Name;
        public required string Model;
        public required string Profile;
        public required Rgb Tint;
        public readonly List<(int Index, FixtureChannel Channel, DmxInfo Output, List<int> Frames)> Channels = [];
        public required List<string> LedNames;
    }
}
