using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices.Outputs;
using Xunit;

namespace NortaRio.Devices.Tests;

/// <summary>
/// The group logic is pure data — no devices, no windows — so it is tested directly at the
/// level it lives at.
/// </summary>
public class OutputGroupTests
{
    private static OutputInfo Output(string name, string? group = null)
    {
        var info = new OutputInfo(OutputType.Unknown, name, name, color: "#FF6000");
        // Id and name differ on purpose, e.g. "par" and "PAR", so the asserts can tell which one
        // Arrange shows as the group name.
        if (group != null) OutputGroups.Set(info, group, group.ToUpperInvariant());

        return info;
    }

    /// <summary>A compact picture of the arranged list: only indexes and group names.</summary>
    private static string Describe(List<OutputGroupEntry> entries) => string.Join(" | ",
        entries.Select(e => e.IsGroup ? $"{e.Name}[{string.Join(",", e.Indexes)}]" : e.Indexes[0].ToString()));

    [Fact]
    public void OutputsWithoutGroupsStayAsTheyAre()
    {
        var outputs = new[] { Output("a"), Output("b"), Output("c") };

        Assert.Equal("0 | 1 | 2", Describe(OutputGroups.Arrange(outputs)));
    }

    [Fact]
    public void GroupsGatherWhereTheirFirstOutputIs()
    {
        var outputs = new[]
        {
            Output("x"),              // 0
            Output("r", "par"),       // 1
            Output("g", "par"),       // 2
            Output("y"),              // 3
            Output("b", "par")        // 4
        };

        // "PAR" starts where its first output was; the whole group sits together.
        Assert.Equal("0 | PAR[1,2,4] | 3", Describe(OutputGroups.Arrange(outputs)));
    }

    [Fact]
    public void AGroupOfOneIsJustAnOutput()
    {
        var outputs = new[] { Output("fog", "fogger"), Output("a") };

        var entries = OutputGroups.Arrange(outputs);

        Assert.Equal("0 | 1", Describe(entries));
        // A lone member stays a plain entry, so its name comes from the output and the group name
        // is dropped.
        Assert.Equal("fog", entries[0].Name); // keeps its own name, not the group's
    }

    [Fact]
    public void LeftOutOutputsDontCountTowardsAGroup()
    {
        var outputs = new[] { Output("r", "port"), Output("g", "port"), Output("b", "port") };

        // Filtered-out outputs don't count as members, but the indexes still point into the full
        // array, so "g" leaves a gap between 0 and 2.
        var entries = OutputGroups.Arrange(outputs, o => o.Name != "g");

        Assert.Equal("PORT[0,2]", Describe(entries));
        // Only one of the three passes the predicate now, so no group at all.
        Assert.Equal("0", Describe(OutputGroups.Arrange(outputs, o => o.Name == "r")));
    }

    [Fact]
    public void DmxCreatorFixturesFromBeforeGroupsStillGroup()
    {
        // The DMX creator tagged its channels this way. Nothing is lost.
        var r = new DMXInfo("Par · Red", 1) { Metadata = { ["Fixture.Id"] = "abc", ["Fixture.Name"] = "Par" } };
        var g = new DMXInfo("Par · Green", 2) { Metadata = { ["Fixture.Id"] = "abc", ["Fixture.Name"] = "Par" } };

        // Two channels sharing the old Fixture.Id tag become one group with that id and name, even
        // though no group tag was ever set.
        var entry = Assert.Single(OutputGroups.Arrange(new OutputInfo[] { r, g }));
        Assert.Equal("abc", entry.GroupId);
        Assert.Equal("Par", entry.Name);
    }

    [Fact]
    public void TheGroupTagWinsOverTheOldFixtureTag()
    {
        // A creator fixture keeps both, so renaming it can write the new tag while the old one
        // still says where it came from.
        var r = new DMXInfo("Renamed · Red", 1)
        {
            Metadata = { ["Fixture.Id"] = "old", ["Fixture.Name"] = "Old" }
        };

        OutputGroups.Set(r, "new", "Renamed");

        Assert.Equal("new", OutputGroups.IdOf(r));
        Assert.Equal("Renamed", OutputGroups.NameOf(r));
    }

    [Fact]
    public void GroupsCanBeTakenAway()
    {
        var r = Output("a", "g");

        OutputGroups.Clear(r);

        Assert.Null(OutputGroups.IdOf(r));
        // Once the group is cleared, the name falls back to the output's own name.
        Assert.Equal("a", OutputGroups.NameOf(r));
    }

    [Fact]
    public void CopiedOutputsGetTheirOwnMetadata()
    {
        var original = Output("r", "port");
        // The copy constructor must give the copy its own metadata dictionary: the copy keeps the
        // group tag, while a key added to the copy never shows up on the original.
        var copy = new OutputInfo(original);

        copy.Metadata["Extra"] = "1";
        Assert.Equal("port", OutputGroups.IdOf(copy));
        Assert.False(original.Metadata.ContainsKey("Extra"));
    }
}
