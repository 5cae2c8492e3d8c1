using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// Talks to ElevenLabs. Three things are on offer: reading a line aloud in a voice that already
/// exists on the account, making a new sound effect from a description, and designing a new voice.
///
/// Speech and sound effects take text and hand back MP3 bytes. Writing the file somewhere
/// is somebody else's job.
/// </summary>
public sealed class ElevenLabsClient : IDisposable
{
    /// <summary>Where an API key is made.</summary>
    public const string CreateKeyUrl = "https://elevenlabs.io/app/settings/api-keys";

    public static readonly IReadOnlyList<ElevenLabsModel> Models =
    [
        new("eleven_v3", "Eleven v3", "The most expressive. Understands tags like [whispers], [laughs] and [screams].", 1.0, 5000),
        new("eleven_multilingual_v2", "Multilingual v2", "Steady and natural, in many languages.", 1.0, 10000),
        new("eleven_flash_v2_5", "Flash v2.5", "Fastest, at half the credits. Good for trying lines out.", 0.5, 40000),
    ];

    /// <summary>Shortest a made sound can be, in seconds.</summary>
    public const double MinSoundSeconds = 0.5;

    /// <summary>Longest a made sound can be, in seconds.</summary>
    public const double MaxSoundSeconds = 30.0;

    /// <summary>Credits a second of made sound costs.</summary>
    public const int SoundCreditsPerSecond = 40;

    /// <summary>Shortest a voice design description can be, in characters.</summary>
    public const int DesignMinDescription = 20;

    /// <summary>
    /// Longest a voice design description can be, in characters. More than that is cut off.
    /// </summary>
    public const int DesignMaxDescription = 1000;

    /// <summary>Shortest a line to speak can be, in characters.</summary>
    public const int DesignMinText = 100;

    /// <summary>
    /// Longest a line to speak can be, in characters.
    /// </summary>
    public const int DesignMaxText = 1000;

    /// <summary>
    /// The model that designs a voice.
    /// </summary>
    private const string DesignModel = "eleven_ttv_v3";

    /// <summary>
    /// MP3 at CD quality.
    /// </summary>
    private const string OutputFormat = "mp3_44100_128";

    /// <summary>
    /// The snake_case policy maps property names such as ModelId to model_id for both requests and
    /// responses. Null properties are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    public ElevenLabsClient(string apiKey, HttpMessageHandler? handler = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("An API key is needed", nameof(apiKey));
        }

        // When a handler is passed in, disposeHandler is false, so Dispose releases the HttpClient
        // but leaves the handler to whoever supplied it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        // NORTARIO_ELEVENLABS_URL points the client at another server, such as the local stand-in
        // in stubs/ElevenLabsStandIn; unset, it talks to ElevenLabs itself.
        _http.BaseAddress = new Uri(Environment.GetEnvironmentVariable("NORTARIO_ELEVENLABS_URL") ?? "https://api.elevenlabs.io/");
        _http.Timeout = TimeSpan.FromMinutes(2);
        // The key is trimmed so whitespace pasted around it is not sent in the header. It is set
        // once as a default header and goes out on every request.
        _http.DefaultRequestHeaders.Add("xi-api-key", apiKey.Trim());
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NortaRio", "1.0"));
    }

    // ---------------------------------------------------------------- account

    /// <summary>
    /// What the account is left with this month. This call also checks the key: a bad key fails
    /// here rather than partway through saying something.
    /// </summary>
    public async Task<ElevenLabsAccount> GetAccountAsync(CancellationToken cancel = default)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "v1/user/subscription"), cancel);
        var dto = await response.Content.ReadFromJsonAsync<SubscriptionDto>(Json, cancel)
                  ?? throw new ElevenLabsException("ElevenLabs sent back an empty answer.", null, null, null);
        // A missing reset time, or one of zero or less, gives null rather than the Unix epoch.
        var resets = dto.NextCharacterCountResetUnix is { } unix and > 0
                         ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(unix)
                         : null;
        return new ElevenLabsAccount(dto.Tier ?? "unknown", dto.CharacterCount, dto.CharacterLimit, resets);
    }

    /// <summary>
    /// Every voice the account can use, pre-made ones first.
    ///
    /// The list is asked for a page at a time and carries on until the account says there are
    /// no more.
    /// </summary>
    public async Task<IReadOnlyList<ElevenLabsVoice>> GetVoicesAsync(CancellationToken cancel = default)
    {
        var voices = new List<ElevenLabsVoice>();
        string? token = null;

        // Cannot reasonably be reached — 100 per page is already more voices than would fit in
        // the panel — but an endpoint that kept pointing at itself would otherwise spin here
        // for ever, so there is a stop.
        for (var page = 0; page < 10; page++)
        {
            // The token comes from the service and is escaped because it is placed in the query
            // string.
            var path = "v2/voices?page_size=100" + (token is null ? "" : "&next_page_token=" + Uri.EscapeDataString(token));
            using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, path), cancel);
            var dto = await response.Content.ReadFromJsonAsync<VoicesDto>(Json, cancel);
            if (dto?.Voices is null)
            {
                break;
            }

            // Voices without an id are skipped. Missing names, categories, descriptions and labels
            // get defaults so that no field is null.
            voices.AddRange(dto.Voices
                               .Where(v => !string.IsNullOrWhiteSpace(v.VoiceId))
                               .Select(v => new ElevenLabsVoice(v.VoiceId!, v.Name ?? "Unnamed voice",
                                                                v.Category ?? "", v.Description ?? "",
                                                                v.Labels ?? [])));

            // Paging goes on only if has_more is explicitly true and a non-empty token came back.
            if (dto.HasMore != true || string.IsNullOrEmpty(dto.NextPageToken))
            {
                break;
            }

            token = dto.NextPageToken;
        }

        // Voices of your own come first; the pre-made ones ElevenLabs gives every account follow.
        return voices.OrderBy(v => v.Category == "premade" ? 1 : 0)
                     .ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                     .ToList();
    }

    // ---------------------------------------------------------- speak a line

    /// <summary>
    /// Says <paramref name="text"/> in the given voice. Tags such as <c>[whispers]</c> and
    /// <c>[laughs]</c> are honoured by the v3 model.
    /// </summary>
    public Task<byte[]> SpeakAsync(string voiceId, string text, ElevenLabsModel model,
                                   CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("There's nothing to say", nameof(text));
        }

        // The voice id is escaped because it becomes part of the path.
        var request = new HttpRequestMessage(HttpMethod.Post, $"v1/text-to-speech/{Uri.EscapeDataString(voiceId)}?output_format={OutputFormat}")
        {
            Content = JsonContent.Create(new SpeechDto(text.Trim(), model.Id), options: Json),
        };
        return AudioAsync(request, cancel);
    }

    // --------------------------------------------------------------- new sound

    /// <summary>
    /// Makes a sound from a description — "old wooden door creaking" rather than a recording of one.
    ///
    /// <paramref name="seconds"/> of null lets the model pick a length to suit the wording; a value
    /// is clamped to what the service accepts. <paramref name="influence"/> is how literally
    /// it follows the description (0–1).
    /// </summary>
    public Task<byte[]> SoundEffectAsync(string description, double? seconds = null, double influence = 0.3,
                                         bool loop = false, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("There's nothing to describe", nameof(description));
        }

        var text = description.Trim();
        // The length is clamped first and then rounded to one decimal: 0.2 gives 0.5, 12.34 gives
        // 12.3 and 45 gives 30. Null stays null, and because nulls are not written,
        // duration_seconds is left out of the body.
        var length = seconds is { } s ? Math.Round(Math.Clamp(s, MinSoundSeconds, MaxSoundSeconds), 1) : (double?)null;
        // The influence is clamped to 0..1 and then rounded to two decimals, so 0.456 gives 0.46
        // and 1.7 gives 1.
        var clamped = Math.Round(Math.Clamp(influence, 0, 1), 2);

        var request = new HttpRequestMessage(HttpMethod.Post, $"v1/sound-generation?output_format={OutputFormat}")
        {
            Content = JsonContent.Create(new SoundDto(text, length, clamped, loop), options: Json),
        };
        return AudioAsync(request, cancel);
    }

    // ------------------------------------------------------------ new voices

    /// <summary>
    /// Designs a new voice from a written description — "deep gravelly voice with a slight accent",
    /// "young woman, calm and a bit bored".
    ///
    /// The voice doesn't exist until <see cref="SaveDesignedVoiceAsync"/> keeps one of the takes, and
    /// then it counts against the account's voice slots.
    ///
    /// <paramref name="text"/> is the line each take says; left null, ElevenLabs writes one.
    /// </summary>
    public async Task<VoiceDesign> DesignVoiceAsync(string description, string? text = null,
                                                    CancellationToken cancel = default)
    {
        description = (description ?? "").Trim();
        if (description.Length < DesignMinDescription)
        {
            throw new ArgumentException($"Describe the voice in at least {DesignMinDescription} characters", nameof(description));
        }

        text = text?.Trim();
        // A line is only sent when its trimmed length is between 100 and 1000. Anything else, such
        // as a 50-character line or a 1200-character one, is dropped and not cut, and
        // auto_generate_text is set to true instead.
        var sayLine = text is { Length: >= DesignMinText and <= DesignMaxText };

        var body = new DesignDto(
            VoiceDescription: description.Length > DesignMaxDescription ? description[..DesignMaxDescription] : description,
            Text: sayLine ? text : null,
            AutoGenerateText: !sayLine,
            ModelId: DesignModel);

        var request = new HttpRequestMessage(HttpMethod.Post, $"v1/text-to-voice/design?output_format={OutputFormat}")
        {
            Content = JsonContent.Create(body, options: Json),
        };

        using var response = await SendAsync(request, cancel);
        var dto = await response.Content.ReadFromJsonAsync<DesignResultDto>(Json, cancel);

        var takes = dto?.Previews?
                        .Where(p => !string.IsNullOrEmpty(p.GeneratedVoiceId) && !string.IsNullOrEmpty(p.AudioBase64))
                        .Select(p => new VoiceTake(p.GeneratedVoiceId!, Convert.FromBase64String(p.AudioBase64!), p.DurationSecs))
                        .ToList()
                    ?? [];

        // An empty preview list, a missing one and an all-unusable one all end up here with the
        // same message.
        if (takes.Count == 0)
        {
            throw new ElevenLabsException("ElevenLabs didn't come up with any voices for that. Try describing it differently.", null, null, null);
        }

        // The text returned is the service's line if it sent one, then the trimmed caller text
        // even if it was not sent, then "". sayLine records whether the caller's line was actually
        // used.
        return new VoiceDesign(takes, dto?.Text ?? text ?? "", sayLine);
    }

    /// <summary>
    /// Keeps one of the takes, making it a voice on the account that will still be there next day.
    /// This uses one of the account's voice slots.
    /// </summary>
    public async Task<ElevenLabsVoice> SaveDesignedVoiceAsync(string name, string description,
                                                              string generatedVoiceId,
                                                              CancellationToken cancel = default)
    {
        var body = new SaveVoiceDto(
            VoiceName: string.IsNullOrWhiteSpace(name) ? "NortaRio voice" : name.Trim(),
            VoiceDescription: description.Length > DesignMaxDescription ? description[..DesignMaxDescription] : description,
            GeneratedVoiceId: generatedVoiceId);

        var request = new HttpRequestMessage(HttpMethod.Post, "v1/text-to-voice") { Content = JsonContent.Create(body, options: Json) };
        using var response = await SendAsync(request, cancel);
        var dto = await response.Content.ReadFromJsonAsync<VoiceDto>(Json, cancel);
        if (string.IsNullOrEmpty(dto?.VoiceId))
        {
            throw new ElevenLabsException("ElevenLabs didn't save the voice. Try again.", null, null, null);
        }

        // Fields the service leaves out fall back to what was sent, with the category taken as
        // "generated".
        return new ElevenLabsVoice(dto.VoiceId, dto.Name ?? body.VoiceName, dto.Category ?? "generated",
                                   dto.Description ?? description, dto.Labels ?? []);
    }

    // ----------------------------------------------------------------- costs

    /// <summary>How much a line of this length costs on a given model, in credits.</summary>
    public static long EstimateSpeechCredits(string text, ElevenLabsModel model) =>
        (long)Math.Ceiling((text ?? "").Trim().Length * model.CreditsPerCharacter);

    /// <summary>How much a sound of this length costs, in credits.</summary>
    public static long EstimateSoundCredits(double seconds) =>
        (long)Math.Ceiling(Math.Clamp(seconds, MinSoundSeconds, MaxSoundSeconds) * SoundCreditsPerSecond);

    // ------------------------------------------------------------- internals

    private async Task<byte[]> AudioAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        using var response = await SendAsync(request, cancel);
        var audio = await response.Content.ReadAsByteArrayAsync(cancel);
        // A successful status with an empty body is still treated as a failure, so callers never
        // get zero bytes.
        if (audio.Length == 0)
        {
            throw new ElevenLabsException("ElevenLabs didn't send any audio back. Try again.", null, null, null);
        }

        return audio;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException ex)
        {
            throw new ElevenLabsException("ElevenLabs took too long to answer. Try again in a moment.", null, null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ElevenLabsException("Couldn't reach ElevenLabs. Check your internet connection.", null, null, ex);
        }
        finally
        {
            // The request is disposed whether or not the send worked, so every HttpRequestMessage
            // passed in is used once and belongs to this method from then on.
            request.Dispose();
        }

        if (response.IsSuccessStatusCode)
        {
            // On success the response goes back undisposed and the caller owns it. Every caller
            // here wraps it in a using and reads the content before leaving that scope.
            return response;
        }

        // On failure the response is disposed here, after its body has been read for the error
        // message.
        using (response)
        {
            var (reason, detail) = await ReadErrorAsync(response, cancel);
            throw new ElevenLabsException(Explain(response.StatusCode, reason, detail), response.StatusCode, reason, null);
        }
    }

    /// <summary>
    /// ElevenLabs reports a failure in a few different shapes depending on which endpoint was
    /// called. This takes the machine-readable reason (<c>missing_permissions</c>,
    /// <c>quota_exceeded</c>, ...) and the human message, whichever the body had.
    /// </summary>
    private static async Task<(string? Reason, string? Detail)> ReadErrorAsync(HttpResponseMessage response,
                                                                               CancellationToken cancel)
    {
        // An empty or non-JSON body makes the parse below throw JsonException, which is caught, so
        // no error details are returned.
        var body = await response.Content.ReadAsStringAsync(cancel);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Without a "detail" property the status code alone decides the message.
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
            {
                return (null, null);
            }

            if (detail.ValueKind == JsonValueKind.Object)
            {
                var reason = detail.TryGetProperty("status", out var s) ? s.GetString() : null;
                var message = detail.TryGetProperty("message", out var m) ? m.GetString() : null;
                return (reason, message);
            }

            // When detail is an array, only the first entry's msg is used.
            if (detail.ValueKind == JsonValueKind.Array && detail.GetArrayLength() > 0 &&
                detail[0].TryGetProperty("msg", out var msg))
            {
                return (null, msg.GetString());
            }

            if (detail.ValueKind == JsonValueKind.String)
            {
                return (null, detail.GetString());
            }
        }
        catch (JsonException)
        {
            // not JSON at all — a proxy page, or an empty body. Fall through to the status code.
        }

        return (null, null);
    }

    /// <summary>
    /// A reason from the body takes precedence over the status code. A 401 with no recognised
    /// reason still gets the API key message, and any status of 500 or above gets the
    /// service-trouble message.
    /// </summary>
    private static string Explain(HttpStatusCode code, string? reason, string? detail) => reason switch
    {
        "invalid_api_key" => "ElevenLabs didn't accept that API key. Check it was copied in full, or make a new one.",
        "missing_permissions" => ("The API key is missing a permission this needs. " + detail).Trim(),
        "quota_exceeded" => "There aren't enough ElevenLabs credits left for that. Credits reset each month, or more can be added on elevenlabs.io.",
        "voice_not_found" => "That voice isn't on the account any more. Pick another one.",
        "voice_limit_reached" => "Your ElevenLabs voice slots are full. Delete a voice you don't need on elevenlabs.io, or give the line at least 100 characters so a take can be used without saving the voice.",
        _ when code is HttpStatusCode.Unauthorized => "ElevenLabs didn't accept that API key. Check it was copied in full, or make a new one.",
        _ when code is HttpStatusCode.TooManyRequests => "ElevenLabs is busy, or too many sounds are being made at once. Try again in a moment.",
        _ when code >= HttpStatusCode.InternalServerError => "ElevenLabs is having trouble right now. Try again in a moment.",
        _ => string.IsNullOrWhiteSpace(detail) ? $"ElevenLabs turned the request down ({(int)code})." : detail,
    };

    private sealed record SpeechDto(string Text, string ModelId);

    private sealed record SoundDto(string Text, double? DurationSeconds, double PromptInfluence, bool Loop)
    {
        /// <summary>
        /// This is an init property, not a positional one, so it still serializes as model_id and
        /// every sound request carries it.
        /// </summary>
        public string ModelId { get; init; } = "eleven_text_to_sound_v3";
    }

    private sealed record DesignDto(string VoiceDescription, string? Text, bool AutoGenerateText, string ModelId);

    private sealed record SaveVoiceDto(string VoiceName, string VoiceDescription, string GeneratedVoiceId);

    private sealed class DesignResultDto
    {
        public List<PreviewDto>? Previews { get; set; }
        public string? Text { get; set; }
    }

    private sealed class PreviewDto
    {
        /// <summary>
        /// This name is spelled out because the naming policy would produce audio_base64 and not
        /// audio_base_64.
        /// </summary>
        [JsonPropertyName("audio_base_64")]
        public string? AudioBase64 { get; set; }

        public string? GeneratedVoiceId { get; set; }
        public double DurationSecs { get; set; }
    }

    private sealed class SubscriptionDto
    {
        public string? Tier { get; set; }
        public long CharacterCount { get; set; }
        public long CharacterLimit { get; set; }
        public long? NextCharacterCountResetUnix { get; set; }
    }

    private sealed class VoicesDto
    {
        public List<VoiceDto>? Voices { get; set; }
        public bool? HasMore { get; set; }
        public string? NextPageToken { get; set; }
    }

    private sealed class VoiceDto
    {
        public string? VoiceId { get; set; }
        public string? Name { get; set; }
        public string? Category { get; set; }
        public string? Description { get; set; }
        public Dictionary<string, string>? Labels { get; set; }
    }

    public void Dispose() => _http.Dispose();
}
