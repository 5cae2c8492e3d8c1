// Stand-in for the ElevenLabs HTTP API, which can't be reached from here. A local HTTP server with
// the endpoints and shapes NortaRio's ElevenLabsClient calls: subscription (credits), voices,
// text-to-speech, sound generation, voice design and saving a designed voice. Only the keys it was
// started with are accepted, and every generation takes credits off the one account it keeps.

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using NortaRio.Tools.Audio;

namespace ElevenLabsStandIn;

public sealed class StandInServer : IDisposable
{
    private const int VoiceSlots = 10;

    private static readonly Dictionary<string, double> CreditsPerCharacter = new()
    {
        ["eleven_v3"] = 1.0, ["eleven_multilingual_v2"] = 1.0, ["eleven_flash_v2_5"] = 0.5,
    };

    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _keys;
    private readonly string _tier;
    private readonly long _limit;
    private long _used;
    private readonly object _lock = new();
    private readonly List<Voice> _voices =
    [
        new("sv_ada", "Ada", "premade", "Bright and friendly.", Labels("american", "female", "young"), "en-us+f3", 60, 165),
        new("sv_boris", "Boris", "premade", "Deep and calm.", Labels("british", "male", "middle aged"), "en+m3", 35, 150),
        new("sv_cora", "Cora", "premade", "Clear, a touch formal.", Labels("british", "female", "middle aged"), "en-gb-x-rp+f2", 55, 170),
        new("sv_dell", "Dell", "premade", "A quick narrator.", Labels("american", "male", "young"), "en-us+m7", 45, 185),
    ];
    private readonly Dictionary<string, Voice> _takes = new();

    /// <summary>Where the server listens, ending in a slash, e.g. http://127.0.0.1:5123/.</summary>
    public Uri Address { get; }

    /// <summary>How long each generation takes before it answers, as over a slow line; long enough to press Cancel.</summary>
    public TimeSpan Delay { get; set; }

    private StandInServer(IEnumerable<string> keys, int port, long credits, string tier)
    {
        _keys = keys.ToHashSet();
        _limit = credits;
        _tier = tier;
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts serving on the port, or on a free loopback port when it is 0.</summary>
    public static StandInServer Start(IEnumerable<string> keys, int port = 0, long credits = 10_000, string tier = "starter")
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new StandInServer(keys, port, credits, tier);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath.Trim('/');
            var body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) as JsonObject : null;
            Reply reply;
            if (request.Headers["xi-api-key"] is not { } key || !_keys.Contains(key))
                reply = Fail(401, "invalid_api_key", "Invalid API key");
            else if (request.HttpMethod == "GET" && path == "v1/user/subscription")
                reply = Subscription();
            else if (request.HttpMethod == "GET" && path == "v2/voices")
                reply = Voices(int.TryParse(request.QueryString["page_size"], out var size) ? size : 10,
                               int.TryParse(request.QueryString["next_page_token"], out var from) ? from : 0);
            else if (request.HttpMethod == "POST" && path.StartsWith("v1/text-to-speech/"))
                reply = Speech(Uri.UnescapeDataString(path["v1/text-to-speech/".Length..]), body);
            else if (request.HttpMethod == "POST" && path == "v1/sound-generation")
                reply = Sound(body);
            else if (request.HttpMethod == "POST" && path == "v1/text-to-voice/design")
                reply = Design(body);
            else if (request.HttpMethod == "POST" && path == "v1/text-to-voice")
                reply = Save(body);
            else
                reply = Fail(404, "not_found", "No such endpoint: " + request.HttpMethod + " " + path);
            await SendAsync(response, reply);
        }
        catch (Exception e)
        {
            await SendAsync(response, e is JsonException ? Invalid("The body isn't JSON.") : Fail(500, "internal_error", e.Message));
        }
    }

    // ------------------------------------------------------------- endpoints

    private Reply Subscription()
    {
        var now = DateTimeOffset.UtcNow;
        var reset = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
        lock (_lock)
            return Json(new { tier = _tier, character_count = _used, character_limit = _limit, next_character_count_reset_unix = reset.ToUnixTimeSeconds() });
    }

    private Reply Voices(int pageSize, int from)
    {
        lock (_lock)
        {
            var page = _voices.Skip(from).Take(Math.Clamp(pageSize, 1, 100)).Select(VoiceJson).ToList();
            bool more = from + page.Count < _voices.Count;
            return Json(new { voices = page, has_more = more, next_page_token = more ? (from + page.Count).ToString() : null });
        }
    }

    private Reply Speech(string voiceId, JsonObject? body)
    {
        var text = (string?)body?["text"] ?? "";
        var model = (string?)body?["model_id"] ?? "eleven_multilingual_v2";
        Voice? voice;
        lock (_lock) voice = _voices.FirstOrDefault(v => v.Id == voiceId);
        if (voice is null) return Fail(404, "voice_not_found", $"A voice with id {voiceId} was not found.");
        if (string.IsNullOrWhiteSpace(text)) return Invalid("text must not be empty");
        if (!CreditsPerCharacter.TryGetValue(model, out var rate)) return Fail(400, "model_not_found", $"The model {model} doesn't exist.");
        return Charged((long)Math.Ceiling(text.Length * rate), () => Audio(Synth.Speak(text, voice.Espeak, voice.Pitch, voice.Speed)));
    }

    private Reply Sound(JsonObject? body)
    {
        var text = (string?)body?["text"] ?? "";
        var seconds = (double?)body?["duration_seconds"];
        var influence = (double?)body?["prompt_influence"] ?? 0.3;
        var loop = (bool?)body?["loop"] ?? false;
        if (string.IsNullOrWhiteSpace(text)) return Invalid("text must not be empty");
        if (seconds is < 0.5 or > 30) return Invalid("duration_seconds must be between 0.5 and 30");
        if (influence is < 0 or > 1) return Invalid("prompt_influence must be between 0 and 1");
        // Left to the model, the length follows the wording: a word is half a second, 1-8 s in all.
        var length = seconds ?? Math.Clamp(0.5 * text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, 1, 8);
        return Charged((long)Math.Ceiling(length * 40), () => Audio(Synth.Sound(text, length, influence, loop)));
    }

    private Reply Design(JsonObject? body)
    {
        var description = (string?)body?["voice_description"] ?? "";
        var text = (string?)body?["text"];
        var auto = (bool?)body?["auto_generate_text"] ?? false;
        if (description.Length is < 20 or > 1000) return Invalid("voice_description must be 20 to 1000 characters");
        if (text is not null && text.Length is < 100 or > 1000) return Invalid("text must be 100 to 1000 characters");
        if (text is null && !auto) return Invalid("text is needed unless auto_generate_text is true");
        var line = text ?? $"Hello there. This is the voice you asked for, {description.TrimEnd('.')}. How does it sound to you?";

        var lower = " " + description.ToLowerInvariant() + " ";
        bool female = new[] { "woman", "female", "girl", "lady", " she ", " her " }.Any(lower.Contains);
        bool male = !female && new[] { " man", "male", " boy", " guy", " he ", " his " }.Any(lower.Contains);
        string[] variants = female ? ["f1", "f2", "f4"] : male ? ["m1", "m3", "m6"] : ["m2", "f3", "m5"];
        var (pitch, speed, age) = lower.Contains("old") || lower.Contains("elderly") ? (30, 140, "old")
                                : lower.Contains("young") || lower.Contains("child") ? (70, 175, "young")
                                : (50, 160, "middle aged");
        var (language, accent) = lower.Contains("scottish") ? ("en-gb-scotland", "scottish")
                               : lower.Contains("british") || lower.Contains("english") ? ("en-gb", "british")
                               : ("en-us", "american");

        return Charged(line.Length, () =>
        {
            var previews = new List<object>();
            for (int i = 0; i < 3; i++)
            {
                var take = new Voice("gv_" + Guid.NewGuid().ToString("N")[..12], "", "generated", description,
                                     Labels(accent, variants[i][0] == 'f' ? "female" : "male", age),
                                     language + "+" + variants[i], pitch + (i - 1) * 12, speed + (i - 1) * 10);
                var pcm = Synth.Speak(line, take.Espeak, take.Pitch, take.Speed);
                lock (_lock) _takes[take.Id] = take;
                previews.Add(new { audio_base_64 = Convert.ToBase64String(Synth.Mp3(pcm)), generated_voice_id = take.Id, duration_secs = Math.Round(pcm.DurationSeconds, 2) });
            }
            return Json(new { previews, text = line });
        });
    }

    private Reply Save(JsonObject? body)
    {
        var name = (string?)body?["voice_name"] ?? "";
        var description = (string?)body?["voice_description"] ?? "";
        var generated = (string?)body?["generated_voice_id"] ?? "";
        if (string.IsNullOrWhiteSpace(name)) return Invalid("voice_name must not be empty");
        lock (_lock)
        {
            if (!_takes.TryGetValue(generated, out var take))
                return Fail(400, "invalid_generated_voice_id", "That take isn't known any more. Design the voice again.");
            if (_voices.Count(v => v.Category != "premade") >= VoiceSlots)
                return Fail(400, "voice_limit_reached", "All voice slots are in use.");
            var voice = take with { Id = "sv_" + Guid.NewGuid().ToString("N")[..12], Name = name, Description = description };
            _voices.Add(voice);
            return Json(VoiceJson(voice));
        }
    }

    // ------------------------------------------------------------- internals

    private sealed record Voice(string Id, string Name, string Category, string Description,
                                Dictionary<string, string> Labels, string Espeak, int Pitch, int Speed);

    private sealed record Reply(int Status, string Type, byte[] Body);

    private static Dictionary<string, string> Labels(string accent, string gender, string age) =>
        new() { ["accent"] = accent, ["gender"] = gender, ["age"] = age };

    private static object VoiceJson(Voice v) =>
        new { voice_id = v.Id, name = v.Name, category = v.Category, description = v.Description, labels = v.Labels };

    /// <summary>Takes the credits if the account has them, then does the work; nothing is taken when the work fails.</summary>
    private Reply Charged(long cost, Func<Reply> work)
    {
        lock (_lock)
            if (_used + cost > _limit)
                return Fail(401, "quota_exceeded", $"This request needs {cost} credits; {_limit - _used} are left.");
        Thread.Sleep(Delay);
        var reply = work();
        lock (_lock) _used = Math.Min(_limit, _used + cost);
        return reply;
    }

    private static Reply Audio(PcmBuffer pcm) => new(200, "audio/mpeg", Synth.Mp3(pcm));

    private static Reply Json(object value) => new(200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

    private static Reply Fail(int status, string reason, string message) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { detail = new { status = reason, message } }));

    /// <summary>A request that doesn't fit, in the list shape validation errors come in.</summary>
    private static Reply Invalid(string message) =>
        new(422, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { detail = new[] { new { msg = message } } }));

    private static async Task SendAsync(HttpListenerResponse response, Reply reply)
    {
        try
        {
            response.StatusCode = reply.Status;
            response.ContentType = reply.Type;
            response.ContentLength64 = reply.Body.Length;
            await response.OutputStream.WriteAsync(reply.Body);
            response.Close();
        }
        catch (Exception)
        {
            // The client went away (a cancelled request); nothing to tell it.
        }
    }
}
