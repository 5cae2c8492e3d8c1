using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using ElevenLabsStandIn;
using NortaRio.Services.Secrets;
using NortaRio.Tools.Common;
using NortaRio.Tools.SoundEditor;
using NortaRio.Tools.SoundEditor.Generate;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

/// <summary>The ElevenLabs stand-in (stubs/ElevenLabsStandIn) on a free loopback port, with the client pointed at it.</summary>
public sealed class ElevenLabsStandInFixture : IDisposable
{
    /// <summary>
    /// The one key passed to the server as accepted; any other key is refused.
    /// </summary>
    public const string Key = "sk_test_key";

    /// <summary>Where the connected panes keep the key; removed at the end.</summary>
    public const string KeyName = "ElevenLabs.Test";

    /// <summary>
    /// Property initialisers run before the constructor body, so Server is started by the time its
    /// address is put in the environment.
    /// </summary>
    public StandInServer Server { get; } = StandInServer.Start([Key]);

    public ElevenLabsStandInFixture() =>
        Environment.SetEnvironmentVariable("NORTARIO_ELEVENLABS_URL", Server.Address.ToString());

    public void Dispose()
    {
        // The shared stored key is removed before the server is stopped.
        SecretStore.Remove(KeyName);
        Server.Dispose();
    }
}

/// <summary>Tools ▸ Sound Editor ▸ Generate, through the pane's view model, against the stand-in.</summary>
public class GenerateSoundTests(ElevenLabsStandInFixture standIn) : IClassFixture<ElevenLabsStandInFixture>
{
    private static GenerateSoundViewModel Pane(string? keyName = null, SoundEditorViewModel? editor = null) =>
        new(editor ?? new SoundEditorViewModel(new DesignToolHost())) { KeyName = keyName ?? "ElevenLabs.Test." + Guid.NewGuid().ToString("N") };

    private static async Task<GenerateSoundViewModel> ConnectedPane(SoundEditorViewModel? editor = null)
    {
        var pane = Pane(ElevenLabsStandInFixture.KeyName, editor);
        pane.ApiKeyInput = ElevenLabsStandInFixture.Key;
        await pane.ConnectWithInputAsync();
        // The pane's error is the assert message, so a failed connection shows why.
        Assert.True(pane.IsConnected, pane.Error);
        return pane;
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task AKeyConnectsShowsCreditsIsKeptAndForgotten()
    {
        var keyName = "ElevenLabs.Test." + Guid.NewGuid().ToString("N");
        var pane = Pane(keyName);
        // A wrong key is tried first; it must be refused with a message before the right key
        // connects.
        pane.ApiKeyInput = "sk_not_a_key";
        await pane.ConnectWithInputAsync();
        Assert.False(pane.IsConnected);
        Assert.Contains("didn't accept that API key", pane.Error);

        pane.ApiKeyInput = ElevenLabsStandInFixture.Key;
        await pane.ConnectWithInputAsync();
        Assert.True(pane.IsConnected);
        Assert.True(pane.CreditsLeft > 0);
        Assert.Contains("credits left", pane.AccountText);
        Assert.NotNull(pane.SelectedVoice);

        // Where the computer keeps secrets the next pane connects by itself; elsewhere the pane said why it couldn't keep the key.
        var next = Pane(keyName);
        await next.StartAsync();
        // Whether the second pane connects depends on whether the store really kept the key, so
        // both outcomes are accepted.
        bool kept = SecretStore.Get(keyName) == ElevenLabsStandInFixture.Key;
        Assert.Equal(kept, next.IsConnected);
        // The reason is looked for on the first pane, the one that tried to store the key.
        if (!kept) Assert.Contains("couldn't be saved securely", pane.Status);

        next.Disconnect();
        Assert.False(next.IsConnected);
        // Polls until the stored key is gone after disconnecting.
        await UntilAsync(() => SecretStore.Get(keyName) == null);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task ACharacterVoiceSpeaksALineIntoANewClipAtThePlayhead()
    {
        var editor = new SoundEditorViewModel(new DesignToolHost());
        var pane = await ConnectedPane(editor);
        long before = pane.CreditsLeft!.Value;

        // Text of only spaces doesn't count, so generating is not allowed.
        pane.SpeechText = "   ";
        Assert.False(pane.CanGenerate);

        pane.SpeechText = "[whispers] You should not have come here.";
        await pane.GenerateAsync();
        // The second line is generated with the playhead at 1.5 s, so the second clip starts
        // there; the two clips end up on two tracks.
        editor.Playhead = 1.5;
        await pane.GenerateAsync();

        var clips = editor.Project.AllClips.ToList();
        Assert.Equal(2, clips.Count);
        Assert.Equal(1.5, clips[1].Start, 3);
        Assert.InRange(clips[1].Duration, 1, 10);
        Assert.Equal(2, editor.Project.Tracks.Count);
        Assert.StartsWith("Added", pane.Status);
        // Credits are polled for, since the pane doesn't have to show the lower balance at once.
        await UntilAsync(() => pane.CreditsLeft < before);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task ACharacterIsDesignedAsTakesAndTheOneKeptBecomesTheVoice()
    {
        var pane = await ConnectedPane();
        pane.SelectedTab = GenerateSoundViewModel.DesignTab;
        pane.VoiceDescription = "An old sailor, gruff and slow, a british man.";
        await pane.GenerateAsync();

        Assert.Equal(3, pane.Takes.Count);
        // Three takes, compared through their audio as Base64 strings, must all differ.
        Assert.Equal(3, pane.Takes.Select(t => Convert.ToBase64String(t.Take.Audio)).Distinct().Count());
        // Where the computer has no sound, the player says so in the main window's snackbar.
        NortaRio.Utils.WindowUtils.Snackbar ??= new AvaloniaDialogs.Views.Snackbar();
        await pane.PlayTakeAsync(pane.Takes[1]);
        Assert.True(pane.Takes[1].IsPlaying);
        // Playing the same take again stops it.
        await pane.PlayTakeAsync(pane.Takes[1]);
        Assert.False(pane.Takes[1].IsPlaying);

        await pane.UseTakeAsync(pane.Takes[1]);
        Assert.Equal(GenerateSoundViewModel.VoiceTab, pane.SelectedTab);
        // The voice kept from the take is named from the description up to its first comma and is
        // placed first in the list.
        Assert.Equal("An old sailor", pane.SelectedVoice!.Name);
        Assert.Same(pane.SelectedVoice, pane.Voices[0]);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task ASoundEffectHasTheChosenLength()
    {
        var editor = new SoundEditorViewModel(new DesignToolHost());
        var pane = await ConnectedPane(editor);
        pane.SelectedTab = GenerateSoundViewModel.SoundTab;
        pane.SoundDescription = "Heavy iron chains rattle in a stone dungeon";
        pane.ChooseLength = true;
        // With ChooseLength on, the 2-second length is expected to hold, to within 0.1 s.
        pane.LengthSeconds = 2;
        pane.Loop = true;
        pane.PromptInfluence = 0.8;
        await pane.GenerateAsync();

        var clip = Assert.Single(editor.Project.AllClips);
        Assert.Equal(2, clip.Duration, 0.1);
        Assert.StartsWith("Added", pane.Status);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task CancelStopsARequestAndAddsNothing()
    {
        var editor = new SoundEditorViewModel(new DesignToolHost());
        var pane = await ConnectedPane(editor);
        pane.SelectedTab = GenerateSoundViewModel.SoundTab;
        pane.SoundDescription = "Distant thunder";
        // A one-second server delay keeps the request running while Cancel is called; the finally
        // block clears it because the server is shared across the class.
        standIn.Server.Delay = TimeSpan.FromSeconds(1);
        try
        {
            // Not awaited here, so IsGenerating can be checked while the request is still running.
            var generating = pane.GenerateAsync();
            Assert.True(pane.IsGenerating);
            pane.Cancel();
            await generating;
        }
        finally
        {
            standIn.Server.Delay = TimeSpan.Zero;
        }

        Assert.Equal("Cancelled.", pane.Status);
        Assert.Empty(editor.Project.AllClips);
        Assert.False(pane.IsGenerating);
    }
}
