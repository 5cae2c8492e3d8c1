using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Logging;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Services.Secrets;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Tools.Audio.Generation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.SoundEditor.Generate;

/// <summary>
/// What the Generating pane shows. Only one of these is on screen at a time, so they share
/// voices, takes, credits and the one API key rather than keeping half a dozen copies of each.
/// </summary>
public partial class GenerateSoundViewModel : ObservableObject, IDisposable
{
    public const int VoiceTab = 0;
    public const int DesignTab = 1;
    public const int SoundTab = 2;
    public const int HumanTab = 3;

    /// <summary>
    /// The voice and model you used, so opening the editor starts where you left off.
    /// Lost when the app closes.
    /// </summary>
    private static string? _lastVoiceId;
    private static string? _lastModelId;

    private readonly SoundEditorViewModel _editor;
    private ElevenLabsClient? _client;
    private CancellationTokenSource? _generating;

    /// <summary>
    /// Where ElevenLabs keeps the API key, and the client over it. Overridden in tests, which
    /// aren't signed in to anything.
    /// </summary>
    public string KeyName { get; init; } = "ElevenLabs.ApiKey";
    public Func<string, ElevenLabsClient> CreateClient { get; init; } = key => new ElevenLabsClient(key);

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private bool _revealKey;
    [ObservableProperty] private string _apiKeyInput = "";
    [ObservableProperty] private string _accountText = "";

    [ObservableProperty] private bool _isFreePlan;
    [ObservableProperty] private long? _creditsLeft;

    /// <summary>Which of <see cref="VoiceTab"/>, <see cref="DesignTab"/>, <see cref="SoundTab"/> and <see cref="HumanTab"/> is showing.</summary>
    [ObservableProperty] private int _selectedTab;

    public ObservableCollection<ElevenLabsVoice> Voices { get; } = new();
    public ElevenLabsModel[] Models { get; } = ElevenLabsClient.Models.ToArray();

    [ObservableProperty] private ElevenLabsVoice? _selectedVoice;
    [ObservableProperty] private ElevenLabsModel _selectedModel;

    /// <summary>Off by default, so ElevenLabs picks the length of the sound.</summary>
    [ObservableProperty] private bool _chooseLength;

    [ObservableProperty] private string _voiceDescription = "";
    public ObservableCollection<VoiceTakeViewModel> Takes { get; } = new();
    private string _designedDescription = "";

    [ObservableProperty] private string _speechText = "";
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";

    [ObservableProperty] private string _soundDescription = "";
    [ObservableProperty] private double _lengthSeconds = 5;
    [ObservableProperty] private bool _loop;
    [ObservableProperty] private double _promptInfluence = 0.3;

    /// <summary>The companies in a shuffled order, so the same one isn't always first.</summary>
    [ObservableProperty] private IReadOnlyList<SoundCompany> _companies = Shuffled(HumanSoundsService.Companies);
    private AudioPlaybackService? _preview;            // A take, not the project.
    private VoiceTakeViewModel? _playing;

    public GenerateSoundViewModel(SoundEditorViewModel editor)
    {
        _editor = editor;
        // Starts on the model last used this session when it is still in Models; otherwise the
        // first one. Models must not be empty, or indexing it throws.
        _selectedModel = Models.FirstOrDefault(m => m.Id == _lastModelId) ?? Models[0];
        _editor.PropertyChanged += OnEditorChanged;
        Takes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTakes));
    }

    public bool NotConnected => !IsConnected;
    public bool CanConnect => !IsConnecting && !string.IsNullOrWhiteSpace(ApiKeyInput);

    public bool CanGenerate => IsConnected && !IsGenerating && SelectedTab switch
    {
        DesignTab => VoiceDescription.Trim().Length >= 20,
        VoiceTab => SelectedVoice != null && !string.IsNullOrWhiteSpace(SpeechText)
            && SpeechText.Trim().Length <= SelectedModel.MaxCharacters,
        SoundTab => !string.IsNullOrWhiteSpace(SoundDescription),
        _ => false,
    };

    /// <summary>The Human SFX pane has its own Search button, so the common one would sit empty under it.</summary>
    public bool ShowGenerateBar => IsConnected && SelectedTab != HumanTab;
    public bool HasCompanies => Companies.Count > 0;
    public string GenerateText => SelectedTab == DesignTab ? "Create Character" : "Generate";
    public bool HasTakes => Takes.Count > 0;

    /// <summary>The counter under the description box, saying what's still needed while it's too short.</summary>
    public string DescriptionCountText
    {
        get
        {
            var length = VoiceDescription.Trim().Length;
            return length >= 20
                ? $"{length:N0} characters"
                : $"{length} of at least 20 characters. " +
                  "Say who they are, their age, accent, tone and how they speak.";
        }
    }

    /// <summary>Hidden until there's something to show, so its spacing doesn't move things.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>The ElevenLabs page where an API key is made.</summary>
    public string CreateKeyUrl => "https://elevenlabs.io/app/settings/api-keys";

    public string PlacementText => "Goes on a new track at " + _editor.PlayheadText;

    /// <summary>The cost of the speech beside Generate.</summary>
    public string SpeechCostText
    {
        get
        {
            var characters = SpeechText.Trim().Length;
            return characters > SelectedModel.MaxCharacters
                ? $"{characters:N0} characters, over the {SelectedModel.MaxCharacters:N0} {SelectedModel.Name} allows"
                : $"{characters:N0} characters, about {ElevenLabsClient.EstimateSpeechCredits(SpeechText, SelectedModel):N0} credits";
        }
    }

    public string LengthText => $"{LengthSeconds:0.0} s";

    /// <summary>The cost of the sound beside Generate.</summary>
    public string SoundCostText => ChooseLength
        ? $"About {ElevenLabsClient.EstimateSoundCredits(LengthSeconds):N0} credits"
        : "ElevenLabs picks the length. About 40 credits per second of sound";

    public string InfluenceText => PromptInfluence < 0.34 ? "Creative" : PromptInfluence < 0.67 ? "Balanced" : "Literal";

    /// <summary>What the showing tab's Generate costs, beside the button.</summary>
    public string CostText => SelectedTab switch
    {
        VoiceTab => SpeechCostText,
        SoundTab => SoundCostText,
        _ => "",
    };

    /// <summary>
    /// A saved key connects on its own, early, so the pane shows a voice list rather than
    /// asking for the key again. A saved key that's refused is removed.
    /// </summary>
    public async Task StartAsync()
    {
        // Loading the companies runs alongside reading the key and connecting, and is only awaited
        // afterwards.
        var loading = HumanSoundsService.LoadAsync();
        var key = await Task.Run(() => SecretStore.Get(KeyName));
        if (!string.IsNullOrWhiteSpace(key))
            await ConnectAsync(key!, save: false);

        // Only filled in when nothing is there yet.
        var companies = await loading;
        // Companies may already have been set while the load ran, so the loaded list only fills an
        // empty one.
        if (!HasCompanies) Companies = Shuffled(companies);
    }

    /// <summary>A fresh order each time, so the same company isn't always first.</summary>
    private static SoundCompany[] Shuffled(IReadOnlyList<SoundCompany> companies)
    {
        var shuffled = companies.ToArray();
        Random.Shared.Shuffle(shuffled);
        return shuffled;
    }

    public Task ConnectWithInputAsync() => ConnectAsync(ApiKeyInput.Trim(), save: true);

    private async Task ConnectAsync(string key, bool save)
    {
        IsConnecting = true;
        Error = "";
        var client = CreateClient(key);
        try
        {
            try
            {
                ShowAccount(await client.GetAccountAsync());
            }
            catch (ElevenLabsException access) when (access.IsMissingPermission)
            {
                // A narrow key still works; the credits just can't be shown.
                AccountText = "Connected. Give the key the \"User (read)\" permission to see credits here.";
                CreditsLeft = null;
            }

            Voices.Clear();
            try
            {
                foreach (var voice in await client.GetVoicesAsync()) Voices.Add(voice);
            }
            catch (ElevenLabsException access) when (access.IsMissingPermission)
            {
                Error = "The key needs the \"Voices (read)\" permission for character voices. Sound effects still work.";
            }

            // Prefers the voice last spoken with this session, then the first in the list; null
            // when the key can't read voices, which keeps CanGenerate false on the Voice tab.
            SelectedVoice = Voices.FirstOrDefault(v => v.Id == _lastVoiceId) ?? Voices.FirstOrDefault();
            if (save)
            {
                var saved = await Task.Run(() => SecretStore.Set(KeyName, key));
                if (!saved)
                    Status = "The key couldn't be saved securely on this computer, so it'll only be used until the Sound Editor is closed.";
            }

            // The old client is only swapped out once the new key has proven itself, so a failed
            // attempt leaves an existing connection as it was.
            _client?.Dispose();
            _client = client;
            ApiKeyInput = "";
            IsConnected = true;
        }
        catch (ElevenLabsException exception)
        {
            client.Dispose();
            Error = exception.Message;
            // Only a key that came from the store is removed when refused; a typed key was never
            // saved, and a network error or other failure keeps the stored one for the next start.
            if (!save && exception.IsBadKey)
                await Task.Run(() => SecretStore.Remove(KeyName));
        }
        catch (Exception exception)
        {
            client.Dispose();
            LoggingService.GetLogger()?.Error(exception, "Couldn't connect to ElevenLabs");
            Error = "Couldn't connect to ElevenLabs. " + exception.Message;
        }
        finally
        {
            IsConnecting = false;
        }
    }

    public void Disconnect()
    {
        Cancel();
        _client?.Dispose();
        _client = null;
        _ = Task.Run(() => SecretStore.Remove(KeyName));
        Voices.Clear();
        SelectedVoice = null;
        AccountText = "";
        CreditsLeft = null;
        IsFreePlan = false;
        IsConnected = false;
        Status = "";
        Error = "";
    }

    private void ShowAccount(ElevenLabsAccount account)
    {
        CreditsLeft = account.CreditsLeft;
        IsFreePlan = account.IsFree;
        var plan = string.IsNullOrWhiteSpace(account.Tier) ? "" : char.ToUpper(account.Tier[0]) + account.Tier[1..].Replace('_', ' ');
        AccountText = $"{plan} plan · {account.CreditsLeft:N0} credits left";
    }

    /// <summary>
    /// What the footer button does. The Human SFX pane hides that button and searches itself,
    /// so nothing reaches here on that tab.
    /// </summary>
    public async Task GenerateAsync()
    {
        if (_client == null || !CanGenerate) return;
        if (SelectedTab == DesignTab)
        {
            await DesignAsync();
            return;
        }

        // Taken before any await so the sound lands where the playhead was when Generate was
        // pressed, even if it moves during the request.
        var at = _editor.Playhead;

        // Everything the request needs is copied up front so edits made while it runs change
        // neither the request nor the name, placement or remembered voice afterwards. On the Sound
        // tab the voice may be null; the null-forgiving operator only reads it on the Voice tab.
        var voice = SelectedVoice!;
        var model = SelectedModel;
        var tab = SelectedTab;
        var text = tab == VoiceTab ? SpeechText.Trim() : SoundDescription.Trim();

        _generating = new CancellationTokenSource();
        IsGenerating = true;
        Error = "";
        Status = tab == VoiceTab ? $"{voice.Name} is speaking..." : "Making the sound...";
        try
        {
            var bytes = tab == VoiceTab
                ? await _client.SpeakAsync(voice.Id, text, model, _generating.Token)
                : await _client.SoundEffectAsync(text, ChooseLength ? LengthSeconds : null, PromptInfluence, Loop, _generating.Token);

            var name = tab == VoiceTab ? $"{voice.Name}: {Shorten(WithoutTags(text), 28)}" : Shorten(text, 32);
            // Decoding happens off the UI thread, like a load.
            var source = await Task.Run(() => SoundSource.FromFile(name, bytes));
            // Into its own lane rather than a gap between the others, which is the point of a track.
            var clip = _editor.AddGeneratedSound(source, at);
            Status = $"Added \"{name}\" at {SoundEditorViewModel.FormatTime(clip.Start, precise: true)}.";
            if (tab == VoiceTab)
            {
                // Remembered only after speech was added, so a failed or cancelled request leaves
                // the previous choice for the next time the editor opens.
                _lastVoiceId = voice.Id;
                _lastModelId = model.Id;
            }
            // Fire and forget: the status is already shown, and RefreshCreditsAsync swallows its
            // own service errors.
            _ = RefreshCreditsAsync();
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled.";
        }
        catch (ElevenLabsException exception)
        {
            Status = "";
            Error = exception.Message;
            // A key the service now refuses drops the whole connection and removes the stored key,
            // returning the pane to the sign-in view.
            if (exception.IsBadKey) Disconnect();
        }
        catch (UnsupportedAudioException exception)
        {
            LoggingService.GetLogger()?.Error(exception, "ElevenLabs sent audio that couldn't be read");
            Status = "";
            Error = "ElevenLabs sent back audio that couldn't be read. Try again.";
        }
        finally
        {
            _generating?.Dispose();
            _generating = null;
            IsGenerating = false;
        }
    }

    public void Cancel() => _generating?.Cancel();

    private async Task DesignAsync()
    {
        var description = VoiceDescription.Trim();
        StopPreview();
        await RunAsync("Designing voices...", async cancel =>
        {
            var design = await _client!.DesignVoiceAsync(description, cancel: cancel);
            // Set only once the design succeeded, so UseTakeAsync saves takes under the
            // description that made them rather than whatever the box holds now.
            _designedDescription = description;
            // New takes replace the old ones; a take already saved from the old set remains in
            // Voices.
            Takes.Clear();
            for (int i = 0; i < design.Takes.Count; i++) Takes.Add(new VoiceTakeViewModel(design.Takes[i], i + 1));
            Status = $"{design.Takes.Count} voices to choose from. Play them, then use the one you like.";
            _ = RefreshCreditsAsync();
        });
    }

    /// <summary>Plays a take without keeping it. Using it saves it to the account first.</summary>
    public async Task PlayTakeAsync(VoiceTakeViewModel take)
    {
        // Read before StopPreview clears it, so pressing play on the take that's sounding acts as
        // a stop.
        var wasPlaying = take.IsPlaying;
        StopPreview();
        if (wasPlaying) return;

        // One player is made lazily and reused for every take; it is disposed only in Dispose.
        if (_preview == null)
        {
            _preview = new AudioPlaybackService(new AudioPlayer());
            _preview.TimeUpdated += (_, ms) =>
            {
                // Stops at the take's own length in milliseconds, for example 4.5 s stops at 4500
                // ms, rather than relying on the player to end by itself.
                if (_playing != null && ms >= _playing.Take.Seconds * 1000) StopPreview();
            };
        }
        // The project is stopped so the take and the project never play over each other.
        _editor.Stop();
        await _preview.Initialize(take.Take.Audio);
        await _preview.PlayAsync();
        _playing = take;
        take.IsPlaying = true;
    }

    private void StopPreview()
    {
        _preview?.Stop();
        if (_playing != null) _playing.IsPlaying = false;
        _playing = null;
    }

    public Task UseTakeAsync(VoiceTakeViewModel take)
    {
        // Returns without doing anything while another request is running, since both share the
        // single _generating source.
        if (_client == null || IsGenerating) return Task.CompletedTask;
        // Copied before the await so a new design finishing meanwhile can't change the description
        // a take is saved with.
        var description = _designedDescription;
        StopPreview();
        return RunAsync("Saving the voice...", async cancel =>
        {
            var voice = await KeepAsync(take, description, cancel);
            SelectedVoice = voice;
            SelectedTab = VoiceTab;
            Status = $"Saved \"{voice.Name}\" to your ElevenLabs voices. Type what they should say, then Generate.";
        });
    }

    private async Task<ElevenLabsVoice> KeepAsync(VoiceTakeViewModel take, string description, CancellationToken cancel)
    {
        // Using the same take twice returns the voice already saved instead of creating a second
        // copy on the account.
        if (take.SavedVoice != null) return take.SavedVoice;
        var voice = await _client!.SaveDesignedVoiceAsync(VoiceNameFrom(description), description, take.Take.GeneratedVoiceId, cancel);
        take.SavedVoice = voice;
        // Put at the top so the new voice is easy to find in the list.
        Voices.Insert(0, voice);
        return voice;
    }

    /// <summary>
    /// Shared by designing and saving takes: one cancellable request at a time, with IsGenerating
    /// disabling Generate until it ends. Other exceptions pass through to the caller.
    /// </summary>
    private async Task RunAsync(string busyText, Func<CancellationToken, Task> work)
    {
        _generating = new CancellationTokenSource();
        IsGenerating = true;
        Error = "";
        Status = busyText;
        try
        {
            await work(_generating.Token);
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled.";
        }
        catch (ElevenLabsException exception)
        {
            Status = "";
            Error = exception.Message;
            if (exception.IsBadKey) Disconnect();
        }
        catch (UnsupportedAudioException exception)
        {
            LoggingService.GetLogger()?.Error(exception, "ElevenLabs sent audio that couldn't be read");
            Status = "";
            Error = "ElevenLabs sent back audio that couldn't be read. Try again.";
        }
        finally
        {
            _generating?.Dispose();
            _generating = null;
            IsGenerating = false;
        }
    }

    private async Task RefreshCreditsAsync()
    {
        // A null balance means the key can't read the account, so asking again would only fail the
        // same way.
        if (_client == null || CreditsLeft == null) return;
        try
        {
            ShowAccount(await _client.GetAccountAsync());
        }
        catch (ElevenLabsException)
        {
            // The balance can wait for the next refresh.
        }
    }

    /// <summary>Taken from the description itself: its first phrase, cut near a word at 40 characters.</summary>
    internal static string VoiceNameFrom(string description)
    {
        // Splits on sentence and clause marks and keeps the first non-blank piece, falling back to
        // "NortaRio voice" when there is none. For example "Old sailor, gruff and slow." gives
        // "Old sailor".
        var first = description.Split(['.', ',', ';', '\n', '!', '?'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).FirstOrDefault(p => p.Length > 0) ?? "NortaRio voice";
        first = WithoutTags(first);
        if (first.Length <= 40) return first;
        // Over 40 characters, the cut goes back to the last space, unless that space is at index
        // 10 or earlier, where cutting would leave too short a name, so the hard 40-character cut
        // is kept.
        var cut = first[..40];
        var space = cut.LastIndexOf(' ');
        return (space > 10 ? cut[..space] : cut).Trim();
    }

    /// <summary>Drops bracketed tags; if nothing else is left, the text stays as it was.</summary>
    private static string WithoutTags(string text)
    {
        // Each tag becomes a space so words on either side stay apart; "[whispers]Hello" gives
        // "Hello".
        var stripped = System.Text.RegularExpressions.Regex.Replace(text, @"\[[^\]]*\]", " ").Trim();
        return stripped.Length > 0 ? stripped : text;
    }

    /// <summary>Lane labels are narrow, so a long prompt is cut rather than overlapping its neighbours.</summary>
    private static string Shorten(string text, int length)
    {
        // Collapses every run of whitespace, newlines included, into one space before measuring.
        text = string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // Keeps length - 1 characters and adds the ellipsis, so the result is at most length
        // characters; "length" must be at least 1.
        return text.Length <= length ? text : text[..(length - 1)].TrimEnd() + "…";
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SoundEditorViewModel.Playhead)) OnPropertyChanged(nameof(PlacementText));
    }

    /// <summary>
    /// Computed properties raise no change of their own, so each source property re-raises those
    /// that read it here. A new computed property needs its sources added, or the view shows stale
    /// values.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        switch (e.PropertyName)
        {
            case nameof(IsConnected):
                OnPropertyChanged(nameof(NotConnected));
                OnPropertyChanged(nameof(CanGenerate));
                OnPropertyChanged(nameof(ShowGenerateBar));
                break;
            case nameof(Companies):
                OnPropertyChanged(nameof(HasCompanies));
                break;
            case nameof(ApiKeyInput) or nameof(IsConnecting):
                OnPropertyChanged(nameof(CanConnect));
                break;
            case nameof(Error):
                OnPropertyChanged(nameof(HasError));
                break;
            case nameof(SpeechText) or nameof(SelectedModel):
                OnPropertyChanged(nameof(SpeechCostText));
                OnPropertyChanged(nameof(CostText));
                OnPropertyChanged(nameof(CanGenerate));
                break;
            case nameof(LengthSeconds):
                OnPropertyChanged(nameof(LengthText));
                OnPropertyChanged(nameof(SoundCostText));
                OnPropertyChanged(nameof(CostText));
                break;
            case nameof(ChooseLength):
                OnPropertyChanged(nameof(SoundCostText));
                OnPropertyChanged(nameof(CostText));
                break;
            case nameof(PromptInfluence):
                OnPropertyChanged(nameof(InfluenceText));
                break;
            case nameof(SelectedTab):
                OnPropertyChanged(nameof(GenerateText));
                OnPropertyChanged(nameof(CostText));
                OnPropertyChanged(nameof(CanGenerate));
                OnPropertyChanged(nameof(ShowGenerateBar));
                break;
            case nameof(VoiceDescription):
                OnPropertyChanged(nameof(DescriptionCountText));
                OnPropertyChanged(nameof(CanGenerate));
                break;
            case nameof(IsGenerating) or nameof(SelectedVoice) or nameof(SoundDescription):
                OnPropertyChanged(nameof(CanGenerate));
                break;
        }
    }

    /// <summary>
    /// Unhooks from the editor first, since the editor may outlive this pane and would otherwise
    /// keep it alive through the handler.
    /// </summary>
    public void Dispose()
    {
        _editor.PropertyChanged -= OnEditorChanged;
        Cancel();
        StopPreview();
        _preview?.Dispose();
        _preview = null;
        _client?.Dispose();
        _client = null;
    }
}
