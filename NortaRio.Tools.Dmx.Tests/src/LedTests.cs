using Xunit;
using NortaRio.Tools.Dmx.Fixtures;
using static NortaRio.Tools.Dmx.Fixtures.ChannelRole;

namespace NortaRio.Tools.Dmx.Tests;

/// <summary>LEDs: the rings one fixture carries.</summary>
public class LedTests
{
    /// <summary>An RGB fixture with two rings: a master, then a ring per led.</summary>
    private static List<FixtureChannel> TwoRings() =>
    [
        new("Master", Intensity, 255),                            // all
        new FixtureChannel("Inner Red", Red).OnLed(1), new FixtureChannel("Inner Green", Green).OnLed(1), new FixtureChannel("Inner Blue", Blue).OnLed(1),
        new FixtureChannel("Outer Red", Red).OnLed(2), new FixtureChannel("Outer Green", Green).OnLed(2), new FixtureChannel("Outer Blue", Blue).OnLed(2),
        new FixtureChannel("Outer Dimmer", Intensity, 255).OnLed(2)                 // only the outer ring
    ];

    [Fact]
    public void LedsAreCountedFromTheirChannels()
    {
        Assert.Equal(2, FixtureLook.LedCount(TwoRings()));
        // A single-emitter fixture is one led, whatever its channels;
        Assert.Equal(1, FixtureLook.LedCount([new("Red", Red), new("Dimmer", Intensity)]));
        // and so is one that simply doesn't say how many emitters it has;
        Assert.Equal(1, FixtureLook.LedCount([new("Fog", Fog)]));
        // and a fixture that declared more works it out from its channels too.
        Assert.Equal(4, FixtureLook.LedCount([new FixtureChannel("Red 4", Red).OnLed(4)]));
    }

    [Fact]
    public void EachLedShowsItsOwnColour()
    {
        var look = new Rgb[2];
        // Values follow the channel order of TwoRings: master, inner red, green, blue, outer red,
        // green, blue, outer dimmer. So the inner ring gets red and the outer ring blue, with both
        // dimmers full.
        FixtureLook.PreviewLeds(TwoRings(), [255, 255, 0, 0, 0, 0, 255, 255], Rgb.Black, look);
        Assert.Equal(new Rgb(255, 0, 0), look[0]);         // the inner ring is red
        Assert.Equal(new Rgb(0, 0, 255), look[1]);         // the outer ring is blue
    }

    [Fact]
    public void TheMasterDimsEveryLedAndAnLedDimmerOnlyItsOwn()
    {
        var look = new Rgb[2];
        // The outer dimmer at index 7 is closed while the master stays open.
        FixtureLook.PreviewLeds(TwoRings(), [255, 255, 0, 0, 255, 0, 0, 0], Rgb.Black, look);
        Assert.Equal(new Rgb(255, 0, 0), look[0]);
        Assert.Equal(Rgb.Black, look[1]);                  // the outer ring is off behind the closed dimmer

        // Here the master at index 0 is closed, and the outer dimmer and outer red are full.
        FixtureLook.PreviewLeds(TwoRings(), [0, 255, 0, 0, 255, 0, 0, 255], Rgb.Black, look);
        Assert.Equal(Rgb.Black, look[0]);                  // the master is shut
        Assert.Equal(Rgb.Black, look[1]);                  // and the outer ring with it, though its own dimmer is open
    }

    /// <summary>
    /// Red on one ring and blue on the other give (255, 0, 255), so the colours are combined
    /// channel by channel rather than one ring being picked.
    /// </summary>
    [Fact]
    public void TheWholeFixturePreviewIsTheBrightestOfItsLeds()
    {
        // so it still works wherever only one colour is shown for the whole fixture.
        Assert.Equal(new Rgb(255, 0, 255), FixtureLook.Preview(TwoRings(), [255, 255, 0, 0, 0, 0, 255, 255], Rgb.Black));
    }

    [Fact]
    public void ColourCanGoOnOneLedOrAll()
    {
        var channels = TwoRings();
        var values = new int[8];
        // Only the ring's colour channels are written; both dimmers stay at 0. GetColor still
        // reports red, so it reads colour without applying dimmers.
        FixtureLook.SetColor(channels, values, new Rgb(255, 0, 0), led: 2);
        Assert.Equal([0, 0, 0, 0, 255, 0, 0, 0], values);                 // only the outer ring lights
        Assert.Equal(new Rgb(255, 0, 0), FixtureLook.GetColor(channels, values, led: 2));
        Assert.Equal(Rgb.Black, FixtureLook.GetColor(channels, values, led: 1));
        // Led 0 means every ring, and it clears the red written before.
        FixtureLook.SetColor(channels, values, new Rgb(0, 255, 0), led: 0);
        Assert.Equal([0, 0, 255, 0, 0, 255, 0, 0], values);               // and now both do
    }

    [Fact]
    public void LedsAndTheirNamesTravelInFixtureFiles()
    {
        var profile = new FixtureProfile { Name = "Rings", Channels = TwoRings() }.SetLedNames(["Inner", "Outer"]);
        var fixture = FixtureFile.Read(FixtureFile.Write(profile))[0];
        Assert.Equal(2, fixture.LedCount);
        Assert.Equal("Outer", fixture.LedName(2));
        Assert.Equal("LED 3", fixture.LedName(3));                 // as far as it had names
        // Index 4 is Outer Red.
        Assert.Equal(2, fixture.Channels[4].Led);
        Assert.Contains("2 LEDs", fixture.Summary);
    }

    [Fact]
    public void ChannelTagsKeepTheirLed()
    {
        var outer = FixtureProfile.ChannelFromJson(FixtureProfile.ChannelToJson(new FixtureChannel("Outer Red", Red).OnLed(2)));
        Assert.Equal(2, outer.Led);
        // A tag with no led reads as 0, the same as the master in TwoRings, which carries no
        // OnLed.
        Assert.Equal(0, FixtureProfile.ChannelFromJson("""{"Name":"Old","Role":"Red"}""").Led);   // and old tags have none
    }

    [Fact]
    public void TheHyperionsHaveInnerAndOuterLeds()
    {
        var library = new FixtureLibrary(null);
        foreach (var id in new[] { "froggys-hyperion", "froggys-hyperion-tj10" })
        {
            var hyperion = library.Find(id);
            Assert.Equal(2, hyperion.LedCount);
            Assert.Equal("Inner", hyperion.LedName(1));
            Assert.All(hyperion.Channels.Where(c => c.Name.StartsWith("Inner")), c => Assert.Equal(1, c.Led));
            Assert.All(hyperion.Channels.Where(c => c.Name.StartsWith("Outer")), c => Assert.Equal(2, c.Led));
        }
    }
}
