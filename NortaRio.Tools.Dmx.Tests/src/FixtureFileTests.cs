/*
 * Tests fixture file reading and writing and the custom fixture library. They cover round trips
 * through Write and Read, the shapes Read accepts, the messages given for unusable input, how
 * starting values and file names are cleaned up, and how FixtureLibrary backs up a broken file and
 * handles imports. Each test builds its own fixture from SkullEyes and its own library, so the
 * tests share no state.
 */
using System;
using NortaRio.Tools.Dmx.Fixtures;
using Xunit;

namespace NortaRio.Tools.Dmx.Tests;

public class FixtureFileTests
{
	/// <summary>
	/// Sample custom fixture with two channels, the second carrying one named range. The id
	/// parameter lets a test make several fixtures that differ only by id.
	/// </summary>
	private static FixtureProfile SkullEyes(string id = "custom-skull") => new()
	{
		Id = id,
		Name = "Skull Eyes",
		Manufacturer = "Haunt Co",
		Description = "Two red eyes",
		IsCustom = true,
		Channels =
		[
			new FixtureChannel("Left", ChannelRole.Red, 255),
			new FixtureChannel("Mode", ChannelRole.Mode, 0, [new FixtureRange("Blink", 100, 199)]),
		],
	};

	[Fact]
	public void AFixtureSurvivesExportAndImport()
	{
		var fixture = SkullEyes();
		string json = FixtureFile.Write(fixture);

		var read = Assert.Single(FixtureFile.Read(json));
		Assert.Contains("nortario-dmx-fixture", json);
		Assert.Contains("\"Mode\"", json); // enums are written out by name
		Assert.Equal("custom-skull", read.Id);
		Assert.Equal("Skull Eyes", read.Name);
		Assert.Equal("Haunt Co", read.Manufacturer);
		Assert.Equal(ChannelRole.Red, read.Channels[0].Role);
		Assert.Equal(255, read.Channels[0].Default);
		Assert.Equal("Blink", read.Channels[1].Ranges[0].Name);
	}

	[Fact]
	public void BareFixturesAndWholeLibrariesAreReadToo()
	{
		// A single fixture someone typed into a file by hand
		string bare = """{ "name": "Hand Made", "channels": [ { "name": "Power", "role": "Switch" } ] }""";
		Assert.Equal("Hand Made", Assert.Single(FixtureFile.Read(bare)).Name);

		// And a whole library, which is just fixtures inside a wrapper
		string library = FixtureProfile.ToJson([SkullEyes("a"), SkullEyes("b")]);
		Assert.Equal(2, FixtureFile.Read(library).Count);
	}

	/// <summary>
	/// Each row pairs bad input with a fragment that the FixtureFileException message must contain.
	/// </summary>
	[Theory]
	[InlineData("not json at all", "couldn't be read as JSON")]
	[InlineData("""{ "hello": "world" }""", "doesn't have a fixture")]
	[InlineData("""{ "Name": "", "Channels": [ { "Name": "A" } ] }""", "no name")]
	[InlineData("""{ "Name": "Empty", "Channels": [] }""", "no channels")]
	[InlineData("""{ "Name": "Bad", "Channels": [ { "Name": "Sparks", "Ranges": [ { "Name": "Off", "From": 0, "To": 358 } ] } ] }""", "\"Off\" runs 0-358")]
	[InlineData("""{ "Name": "Odd", "Channels": [ { "Name": "X", "Role": "Laser" } ] }""", "type this version doesn't know")]
	public void UnusableFilesSayWhy(string json, string expected)
	{
		var ex = Assert.Throws<FixtureFileException>(() => FixtureFile.Read(json));
		Assert.Contains(expected, ex.Message);
	}

	[Fact]
	public void StartingValuesAreKeptInRange()
	{
		// Written out by hand, so it can be wrong – but it's never exported like that
		var read = FixtureFile.Read("""{ "Name": "Loud", "Channels": [ { "Name": "Level", "Default": 900 } ] }""");
		// A default of 900 is read back as 255.
		Assert.Equal(255, read[0].Channels[0].Default);
	}

	[Fact]
	public void FileNamesAreSafe()
	{
		// The colon becomes an underscore, while the apostrophe and spaces are kept.
		Assert.Equal("Froggy's Fog_ Titan.json", FixtureFile.SuggestedFileName(new FixtureProfile { Name = "Froggy's Fog: Titan" }));
		// The initializer sets a name and Also then clears it, so this checks the fallback name
		// for an empty Name.
		Assert.Equal("Fixture.json", FixtureFile.SuggestedFileName(new FixtureProfile { Name = "???" }.Also(p => p.Name = "")));
	}

	[Fact]
	public void AnUnreadableLibraryIsKeptAsideBeforeTheNextSave()
	{
		var path = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory().FullName, "fixtures.json");
		// Truncated JSON, so the library file cannot be parsed.
		System.IO.File.WriteAllText(path, "{ \"fixtures\": [");
		var library = new FixtureLibrary(path);

		library.SaveCustom(SkullEyes());

		// The unreadable text is copied to a ".bak" file next to the library before SaveCustom
		// writes the new contents.
		Assert.Equal("{ \"fixtures\": [", System.IO.File.ReadAllText(path + ".bak"));
	}

	[Fact]
	public void ImportingSomethingNewAddsIt()
	{
		// A null path gives a library with no file behind it.
		var library = new FixtureLibrary(path: null);
		var added = library.ImportCustom(SkullEyes());

		Assert.Same(added, Assert.Single(library.Custom));
		Assert.Equal("custom-skull", added.Id);
		Assert.True(added.IsCustom);
		Assert.Equal("My Fixtures", added.Category); // it turns up in the tree where you'll look for it
	}

	[Fact]
	public void ImportingOneYouHaveCanReplaceIt()
	{
		var library = new FixtureLibrary(path: null);
		library.SaveCustom(SkullEyes());

		var update = SkullEyes();
		update.Description = "Now blinking";
		Assert.NotNull(library.FindExisting(update));

		library.ImportCustom(update, replace: true);
		Assert.Equal("Now blinking", Assert.Single(library.Custom).Description);
	}

	[Fact]
	public void OrKeepBothWithTheCopyRenamed()
	{
		var library = new FixtureLibrary(path: null);
		library.SaveCustom(SkullEyes());

		// Importing a fixture with the same id with replace false keeps both. The copy gets a new
		// id and a numbered name.
		var copy = library.ImportCustom(SkullEyes(), replace: false);

		Assert.Equal(2, library.Custom.Count);
		Assert.NotEqual("custom-skull", copy.Id);
		Assert.Equal("Skull Eyes (2)", copy.Name);
	}

	[Fact]
	public void ABuiltInFixtureComesInAsYourOwn()
	{
		var library = new FixtureLibrary(path: null);

		var builtIn = library.Find("generic-rgb")!;
		var brought = library.ImportCustom(FixtureFile.Read(FixtureFile.Write(builtIn))[0]);

		Assert.NotEqual("generic-rgb", brought.Id);
		Assert.True(brought.IsCustom);
		Assert.Same(builtIn, library.Find("generic-rgb"));
	}
}

internal static class TestExtensions
{
	/// <summary>
	/// Runs the action on the value and returns the value, so a property can be changed inside a
	/// single expression.
	/// </summary>
	public static T Also<T>(this T value, Action<T> change) { change(value); return value; }
}
