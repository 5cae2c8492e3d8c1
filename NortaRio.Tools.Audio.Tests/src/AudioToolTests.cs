using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Audio.Encoding;
using NortaRio.Tools.Audio.Generation;
using NortaRio.Tools.Audio.Processing;
using Xunit;

namespace NortaRio.Tools.Audio.Tests;

public class CodecTests
{
    /// <summary>A tone survives being written out and read back.</summary>
    [Fact]
    public void WavSurvivesARoundTrip()
    {
        PcmBuffer tone = TestSignals.Sine(440, 0.5, 48000, channels: 1);

        PcmBuffer back = AudioImporter.Load(WavWriter.ToBytes(tone));

        Assert.Equal(48000, back.SampleRate);
        Assert.Equal(1, back.Channels);
        // The frame count must match exactly, so writing and reading add no padding. The sample is
        // compared to three decimal places, which allows for quantisation.
        Assert.Equal(tone.Frames, back.Frames);
        Assert.Equal(tone.Samples[100], back.Samples[100], 3);
    }

    /// <summary>
    /// Editing always happens at one rate, so every file is brought to it.
    ///
    /// A mono file is widened to stereo on the way in.
    /// </summary>
    [Fact]
    public void EditingFormatIsStereoAtTheProjectRate()
    {
        PcmBuffer tone = TestSignals.Sine(440, 1, 48000);

        PcmBuffer at48k = AudioImporter.LoadForEditing(WavWriter.ToBytes(tone));
        // The tone is made at 48 kHz but must come back at 44.1 kHz, because loading for editing
        // converts every file to the project rate.
        Assert.Equal(44100, at48k.SampleRate);
        Assert.Equal(2, at48k.Channels);
        // One second of audio must stay one second after both the rate change and the channel
        // widening.
        Assert.Equal(1, at48k.DurationSeconds, 3);
    }

    /// <summary>Changing the rate does not move the pitch.</summary>
    [Fact]
    public void ResamplingKeepsThePitch()
    {
        PcmBuffer tone = TestSignals.Sine(1000, 1, 22050);

        PcmBuffer up = Resampler.Resample(tone, 44100);

        // Doubling 22,050 Hz to 44,100 Hz turns one second into exactly 44,100 frames.
        Assert.Equal(44100, up.Frames);
        // The frequency is measured on the converted buffer. A rate change that did not rescale
        // time would show up here as a shifted tone.
        Assert.InRange(TestSignals.Frequency(up, 0.1), 995, 1005);

        // The level must stay within 0.05 of 0.5, so resampling neither gains nor loses loudness.
        Assert.InRange(up.Peak(), 0.45f, 0.55f);
    }

    /// <summary>
    /// What the new rate cannot hold is filtered out rather than folded back
    /// as an audible tone.
    /// </summary>
    [Fact]
    public void DownsamplingRemovesWhatTheNewRateCannotHold()
    {
        // 20 kHz is above the 11.025 kHz a 22.05 kHz file can carry, so the
        // converted file has to contain none of it.
        PcmBuffer tone = TestSignals.Sine(20000, 0.5, 44100);

        PcmBuffer down = Resampler.Resample(tone, 22050);

        // 500 frames are left off each end, so only the middle of the 11,025 frames is measured.
        // Any remaining peak above 0.05 would be the folded-back tone.
        Assert.True(down.Slice(500, down.Frames - 1000).Peak() < 0.05f);
    }

    /// <summary>Something that is not audio is refused, not half-read.</summary>
    [Fact]
    public void GarbageIsRejectedClearly()
    {
        Assert.Throws<UnsupportedAudioException>(
                () => AudioImporter.Load(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));

        // An empty input must raise the same exception as bytes that are not audio, not an index
        // or parse error.
        Assert.Throws<UnsupportedAudioException>(
                () => AudioImporter.Load(System.Array.Empty<byte>()));
    }

    // ------------------------------------------------------------ MP3

    /// <summary>The encoder is native and ships for the platforms that have a build.</summary>
    [Fact]
    public void Mp3EncoderShipsWhereItShould()
    {
        // The MP3 encoder is expected only on Windows x86 or x64 and on macOS x64. On any other
        // platform, this test only checks that an unavailable encoder gives a reason.
        bool shouldShip = OperatingSystem.IsWindows()
                        && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                                is System.Runtime.InteropServices.Architecture.X86
                                or System.Runtime.InteropServices.Architecture.X64
                || OperatingSystem.IsMacOS()
                        && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                        == System.Runtime.InteropServices.Architecture.X64;

        if (shouldShip)
        {
            // The reason becomes the failure message, so a broken native load explains itself in
            // the test output.
            Assert.True(Mp3Encoder.IsAvailable, Mp3Encoder.UnavailableReason);
            return;
        }

        // Elsewhere it says so instead of failing inside the native library.
        if (!Mp3Encoder.IsAvailable)
            Assert.NotNull(Mp3Encoder.UnavailableReason);
    }

    /// <summary>An MP3 comes back as the same tone.</summary>
    [Fact]
    public void Mp3EncodesAndDecodesBack()
    {
        // Returning early passes silently, so on platforms without the encoder the MP3 behaviour
        // goes unchecked.
        if (!Mp3Encoder.IsAvailable)
            return;   // Covered on the platforms that ship it.

        PcmBuffer tone = TestSignals.Sine(440, 2, 44100, 2, 0.5f);

        byte[] mp3 = Mp3Encoder.Encode(tone, new Mp3EncoderOptions
                                             {
                                                     BitrateKbps = 128
                                             });

        PcmBuffer back = AudioImporter.Load(mp3);

        Assert.Equal(44100, back.SampleRate);
        Assert.Equal(2, back.Channels);
        // The upper bound allows for the encoder's padding at the start and end of the stream.
        Assert.InRange(back.DurationSeconds, 2.0, 2.2);
        Assert.InRange(TestSignals.Frequency(back, 0.1), 435, 445);

        // Roughly 128 kbps of two seconds.
        Assert.InRange(mp3.Length, 30000, 38000);
    }

    /// <summary>Mono is written once rather than as two identical channels.</summary>
    [Fact]
    public void Mp3CanBeMono()
    {
        if (!Mp3Encoder.IsAvailable)
            return;

        // The input is stereo, so a single channel coming back proves that the Mono option
        // downmixed it.
        PcmBuffer tone = TestSignals.Sine(440, 1, 44100, 2);

        byte[] mp3 = Mp3Encoder.Encode(tone, new Mp3EncoderOptions
                                             {
                                                     BitrateKbps = 64,
                                                     Mono        = true
                                             });

        Assert.Equal(1, AudioImporter.Load(mp3).Channels);
    }

    /// <summary>A 22.05 kHz MP3 (MPEG-2 Layer III, as speech often is) decodes to its whole length.</summary>
    [Fact]
    public void Mp3At22050HzKeepsItsLength()
    {
        if (!Mp3Encoder.IsAvailable)
            return;

        byte[] mp3 = Mp3Encoder.Encode(TestSignals.Sine(440, 2, 22050, 1), new Mp3EncoderOptions
                                             {
                                                     BitrateKbps = 64,
                                                     Mono        = true,
                                                     SampleRate  = 22050
                                             });

        PcmBuffer back = AudioImporter.Load(mp3);

        Assert.Equal(22050, back.SampleRate);
        Assert.InRange(back.DurationSeconds, 2.0, 2.2);
    }

    /// <summary>A frame sync at the start, on whatever machine ran this.</summary>
    [Fact]
    public void Mp3EncodingStartsWithAFrameSync()
    {
        if (!Mp3Encoder.IsAvailable)
            return;

        byte[] mp3 = Mp3Encoder.Encode(TestSignals.Sine(440, 0.5, 44100, 2));

        Assert.Equal(0xFF, mp3[0]);
        // The mask drops the lowest bit, which is the protection flag, so the check passes with or
        // without a CRC. The remaining bits are the rest of the sync plus MPEG-1 Layer III, as the
        // MP3 frame header lays them out.
        Assert.Equal(0xFA, mp3[1] & 0xFE);
    }

}

/// <summary>
/// The account, the voices and the failures.
///
/// Answered from canned bodies rather than spoken to: calling the API to
/// observe our own code would test nothing but network conditions.
/// </summary>
public class ElevenLabsClientTests
{
    /// <summary>Records every request with its body and answers from a queue.</summary>
    private sealed class FakeElevenLabs : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        private readonly Queue<HttpResponseMessage> _responses = new();

        public FakeElevenLabs Answer(System.Net.HttpStatusCode code, string json)
        {
            // Answers are handed out in the order they were queued. A test's queue therefore
            // spells out the exact sequence of calls it expects.
            _responses.Enqueue(new HttpResponseMessage(code)
                               {
                                       Content = new StringContent(json, System.Text.Encoding.UTF8,
                                               "application/json")
                               });
            return this;
        }

        public FakeElevenLabs Audio(params byte[] bytes)
        {
            _responses.Enqueue(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                               {
                                       Content = new ByteArrayContent(bytes)
                               });
            return this;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            // The body is read here, while the request is still alive, so that tests can inspect
            // it after the call returns.
            string? body = request.Content is null
                                   ? null
                                   : await request.Content.ReadAsStringAsync(cancellationToken);

            // Requests without content are recorded with a null body. Only tests that send a body
            // parse it.
            Requests.Add((request, body!));
            return _responses.Dequeue();
        }
    }

    /// <summary>The key travels as the header ElevenLabs reads it from.</summary>
    [Fact]
    public async Task SpeechSendsTheKeyVoiceModelAndFormat()
    {
        FakeElevenLabs fake = new FakeElevenLabs()
                .Audio(new byte[] { 0xFF, 0xFB, 1, 2 });

        using ElevenLabsClient client = new("  sk_test  ", fake);

        // The spaces around the text check that it is trimmed before it goes into the JSON body.
        byte[] audio = await client.SpeakAsync("voice123", " Get out of my house! ",
                ElevenLabsClient.Models[0]);

        // Audio bytes must be returned exactly as received, with no decoding.
        Assert.Equal(new byte[] { 0xFF, 0xFB, 1, 2 }, audio);

        (HttpRequestMessage request, string body) = Assert.Single(fake.Requests);

        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/v1/text-to-speech/voice123", request.RequestUri!.AbsolutePath);

        // "mp3_44100" generates at 44.1 kHz.
        Assert.Contains("output_format=mp3_44100_128", request.RequestUri.Query);

        // The key is trimmed before it is sent.
        Assert.Equal("sk_test", request.Headers.GetValues("xi-api-key").Single());

        using System.Text.Json.JsonDocument parsed = System.Text.Json.JsonDocument.Parse(body);

        Assert.Equal("Get out of my house!", parsed.RootElement.GetProperty("text").GetString());
        // Models[0] must map to eleven_v3. The credit estimate below uses the same index.
        Assert.Equal("eleven_v3", parsed.RootElement.GetProperty("model_id").GetString());
    }

    /// <summary>
    /// Only the effect's own settings travel.
    ///
    /// Sending no length at all must leave the model to guess its own, so the
    /// property has to be absent rather than null: a null is a value, and the
    /// API would be answered with one.
    /// </summary>
    [Fact]
    public async Task SoundEffectsSendTheirSettings()
    {
        FakeElevenLabs fake = new FakeElevenLabs()
                .Audio(new byte[] { 1 })
                .Audio(new byte[] { 1 });

        using ElevenLabsClient client = new("sk_test", fake);

        // Asking for 45 seconds checks the clamp: the request must carry 30.
        await client.SoundEffectAsync("rusty chains dragging", seconds: 45, influence: 0.75, loop: true);
        // A null length is what must leave the duration_seconds property out of the JSON entirely.
        await client.SoundEffectAsync("thunder", seconds: null, influence: 0.3, loop: false);

        Assert.Equal("/v1/sound-generation", fake.Requests[0].Request.RequestUri!.AbsolutePath);

        using (System.Text.Json.JsonDocument withLength = System.Text.Json.JsonDocument.Parse(fake.Requests[0].Body))
        {
            Assert.Equal("rusty chains dragging", withLength.RootElement.GetProperty("text").GetString());
            // 45 seconds was asked for, and the request must carry only the cap.
            Assert.Equal(30, withLength.RootElement.GetProperty("duration_seconds").GetDouble());   // Its own cap.
            Assert.Equal(0.75, withLength.RootElement.GetProperty("prompt_influence").GetDouble());
            Assert.True(withLength.RootElement.GetProperty("loop").GetBoolean());
            Assert.Equal("eleven_text_to_sound_v3", withLength.RootElement.GetProperty("model_id").GetString());
        }

        using (System.Text.Json.JsonDocument unlimited = System.Text.Json.JsonDocument.Parse(fake.Requests[1].Body))
            Assert.False(unlimited.RootElement.TryGetProperty("duration_seconds", out _));
    }

    /// <summary>The number the whole screen is about.</summary>
    [Fact]
    public async Task TheAccountShowsCreditsLeft()
    {
        FakeElevenLabs fake = new FakeElevenLabs()
                .Answer(System.Net.HttpStatusCode.OK,
                        "{\"tier\":\"starter\",\"character_count\":12000,"
                        + "\"character_limit\":60000,\"next_character_count_reset_unix\":1790000000}");

        using ElevenLabsClient client = new("sk_test", fake);

        ElevenLabsAccount account = await client.GetAccountAsync();

        Assert.Equal("starter", account.Tier);
        // Credits left are the limit minus the count used: 60,000 − 12,000 = 48,000.
        Assert.Equal(48000, account.CreditsLeft);
        Assert.False(account.IsFree);
        // The reset time is given in Unix seconds and must convert to the same instant.
        Assert.Equal(System.DateTimeOffset.FromUnixTimeSeconds(1790000000),
                account.ResetsAt);
    }

    /// <summary>A library arrives in pages, and the user's own voices with it.</summary>
    [Fact]
    public async Task VoicesArePagedAndTheUsersOwnComeFirst()
    {
        // The first page says has_more with a token, and the second says no more. A third request
        // would find the queue empty and throw.
        FakeElevenLabs fake = new FakeElevenLabs()
                .Answer(System.Net.HttpStatusCode.OK,
                        "{\"voices\":[{\"voice_id\":\"a\",\"name\":\"Zombie\",\"category\":\"premade\","
                        + "\"labels\":{\"accent\":\"american\",\"age\":\"old\"}}],"
                        + "\"has_more\":true,\"next_page_token\":\"page2\"}")
                .Answer(System.Net.HttpStatusCode.OK,
                        "{\"voices\":[{\"voice_id\":\"b\",\"name\":\"My Witch\",\"category\":\"generated\"}],"
                        + "\"has_more\":false}");

        using ElevenLabsClient client = new("sk_test", fake);

        IReadOnlyList<ElevenLabsVoice> voices = await client.GetVoicesAsync();

        // The made voice sorts above the library, everything else by name.
        Assert.Equal(["My Witch", "Zombie"], voices.Select(v => v.Name));
        // The label values are joined with a comma and a space, in the order the labels arrive.
        Assert.Equal("american, old", voices[1].Details);

        // The page token is carried into the next request, or the library is
        // read twice.
        Assert.Contains("next_page_token=page2", fake.Requests[1].Request.RequestUri!.Query);
    }

    /// <summary>Failures say what went wrong instead of throwing up the response.</summary>
    [Theory]
    [InlineData(System.Net.HttpStatusCode.Unauthorized,
            "{\"detail\":{\"status\":\"invalid_api_key\",\"message\":\"Invalid API key\"}}",
            "didn't accept that API key", true)]
    [InlineData(System.Net.HttpStatusCode.Unauthorized,
            "{\"detail\":{\"status\":\"quota_exceeded\",\"message\":\"You have 10 credits remaining\"}}",
            "aren't enough ElevenLabs credits", false)]
    [InlineData(System.Net.HttpStatusCode.Unauthorized,
            "{\"detail\":{\"status\":\"missing_permissions\",\"message\":\"The API key you used is missing "
            + "the permission sound_generation\"}}",
            "missing the permission sound_generation", false)]
    [InlineData(System.Net.HttpStatusCode.TooManyRequests,
            "{\"detail\":{\"status\":\"too_many_concurrent_requests\",\"message\":\"x\"}}",
            "busy", false)]
    [InlineData(System.Net.HttpStatusCode.UnprocessableEntity,
            "{\"detail\":[{\"loc\":[\"body\",\"text\"],\"msg\":\"Text is too long\",\"type\":\"value_error\"}]}",
            "Text is too long", false)]
    public async Task FailuresSayWhatWentWrong(System.Net.HttpStatusCode code, string json,
                                               string expected, bool badKey)
    {
        using ElevenLabsClient client = new("sk_test", new FakeElevenLabs().Answer(code, json));

        // Every case here answers with 401, 429 or 422. The message must come from the body's
        // detail, not from the status code.
        ElevenLabsException error = await Assert.ThrowsAsync<ElevenLabsException>(
                () => client.SoundEffectAsync("scream", 2));

        Assert.Contains(expected, error.Message);
        // Only the invalid_api_key status counts as a bad key, even though quota_exceeded and
        // missing_permissions also arrive as 401.
        Assert.Equal(badKey, error.IsBadKey);
    }

    /// <summary>
    /// Braces are doubled because this is an interpolated string. The two takes carry different
    /// audio, ids and lengths so that a test can tell them apart by index.
    /// </summary>
    private static string DesignAnswer(string text) =>
            $"{{\"previews\":[{{\"audio_base_64\":\"{System.Convert.ToBase64String([1, 2, 3])}\","
            + $"\"generated_voice_id\":\"g1\",\"duration_secs\":4.5}},"
            + $"{{\"audio_base_64\":\"{System.Convert.ToBase64String([4, 5])}\","
            + $"\"generated_voice_id\":\"g2\",\"duration_secs\":3.9}}],\"text\":\"{text}\"}}";

    /// <summary>A line that is long enough is sent for the designed voice to say.</summary>
    [Fact]
    public async Task DesignedVoicesSayALongEnoughLine()
    {
        // A line of 120 characters is long enough to be sent as the text to say.
        string line = new('a', 120);

        FakeElevenLabs fake = new FakeElevenLabs().Answer(System.Net.HttpStatusCode.OK,
                DesignAnswer(line));

        using ElevenLabsClient client = new("sk_test", fake);

        VoiceDesign made = await client.DesignVoiceAsync(
                "An ancient witch, raspy and cackling, speaking slowly", line);

        // The designed voice said the requested line, so SaidTheLine is set.
        Assert.True(made.SaidTheLine);
        Assert.Equal(2, made.Takes.Count);
        Assert.Equal(new byte[] { 1, 2, 3 }, made.Takes[0].Audio);
        Assert.Equal("g2", made.Takes[1].GeneratedVoiceId);
        Assert.Equal(4.5, made.Takes[0].Seconds);

        (HttpRequestMessage request, string body) = Assert.Single(fake.Requests);

        Assert.Equal("/v1/text-to-voice/design", request.RequestUri!.AbsolutePath);

        using System.Text.Json.JsonDocument sent = System.Text.Json.JsonDocument.Parse(body);

        Assert.Equal(line, sent.RootElement.GetProperty("text").GetString());
        // Because a line was given, automatic text is turned off.
        Assert.False(sent.RootElement.GetProperty("auto_generate_text").GetBoolean());
        Assert.Equal("eleven_ttv_v3", sent.RootElement.GetProperty("model_id").GetString());
    }

    /// <summary>
    /// A short line is not sent.
    ///
    /// The API would refuse it, and what it generated instead is still
    /// worth hearing, so the voice is not thrown away for it.
    /// </summary>
    [Fact]
    public async Task ShortLinesGetASampleInstead()
    {
        FakeElevenLabs fake = new FakeElevenLabs().Answer(System.Net.HttpStatusCode.OK,
                DesignAnswer("A sample ElevenLabs wrote to suit the voice."));

        using ElevenLabsClient client = new("sk_test", fake);

        // "Get out!" is 8 characters. That is short enough that it is left out and a sample is
        // generated instead.
        VoiceDesign made = await client.DesignVoiceAsync(
                "An ancient witch, raspy and cackling", "Get out!");

        Assert.False(made.SaidTheLine);

        using System.Text.Json.JsonDocument sent = System.Text.Json.JsonDocument.Parse(fake.Requests[0].Body);

        // The text property is absent, not empty, so the API writes its own sample.
        Assert.False(sent.RootElement.TryGetProperty("text", out _));
        Assert.True(sent.RootElement.GetProperty("auto_generate_text").GetBoolean());
    }

    /// <summary>A description of one word says nothing, so it is not sent.</summary>
    [Fact]
    public async Task TooShortADescriptionIsntSent()
    {
        using ElevenLabsClient client = new("sk_test", new FakeElevenLabs());

        // Nothing is queued, so anything that did reach the network would
        // fail for the wrong reason.
        await Assert.ThrowsAsync<ArgumentException>(
                () => client.DesignVoiceAsync("witch", "Get out!"));
    }

    /// <summary>Keeping a voice is a second request.</summary>
    [Fact]
    public async Task DesignedVoicesCanBeKept()
    {
        FakeElevenLabs fake = new FakeElevenLabs().Answer(System.Net.HttpStatusCode.OK,
                "{\"voice_id\":\"new1\",\"name\":\"Old Witch\",\"category\":\"generated\"}");

        using ElevenLabsClient client = new("sk_test", fake);

        // The id returned by the design step must be sent back as generated_voice_id for the voice
        // to be saved.
        ElevenLabsVoice saved = await client.SaveDesignedVoiceAsync(
                "Old Witch", "An ancient witch, raspy and cackling", "g1");

        Assert.Equal("new1", saved.Id);
        Assert.Equal("Old Witch", saved.Name);

        (HttpRequestMessage request, string body) = Assert.Single(fake.Requests);

        Assert.Equal("/v1/text-to-voice", request.RequestUri!.AbsolutePath);

        using System.Text.Json.JsonDocument sent = System.Text.Json.JsonDocument.Parse(body);

        Assert.Equal("g1", sent.RootElement.GetProperty("generated_voice_id").GetString());
        Assert.Equal("Old Witch", sent.RootElement.GetProperty("voice_name").GetString());
    }

    /// <summary>Costs are estimated before anything is sent.</summary>
    [Fact]
    public void CostsAreEstimatedBeforeSending()
    {
        // Surrounding spaces are not charged: nineteen characters.
        Assert.Equal(19, ElevenLabsClient.EstimateSpeechCredits(
                " Get out of my house ", ElevenLabsClient.Models[0]));

        // Models[2] charges half a credit per character: 20 characters cost 10 credits.
        Assert.Equal(10, ElevenLabsClient.EstimateSpeechCredits(
                "Get out of my house!", ElevenLabsClient.Models[2]));

        // Sound effects are a flat 40 credits a second.
        Assert.Equal(200, ElevenLabsClient.EstimateSoundCredits(5));
    }

}
