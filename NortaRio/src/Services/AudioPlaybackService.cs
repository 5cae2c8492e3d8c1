using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NortaRio.Services.Audio;
using static System.Diagnostics.Stopwatch;

namespace NortaRio.Services;

public partial class AudioPlaybackService : ObservableObject, IDisposable
{
    private readonly AudioPlayer _audioPlayer;
    private readonly DispatcherTimer _ticker;
    /// <summary>
    /// Media time at the anchor. FollowAudio nudges it, so the clock bends toward the audio without
    /// restarting.
    /// </summary>
    private long _anchorMediaMs;
    private long _anchorTimestamp;

    private const double TICK_INTERVAL_MS = 8;

    // Not all the of the drift between what the audio claims and what the clock has said since the last anchor fixed at once,
    // so that a callback that happens to be ahead or behind can't be seen as a jump
    private const double CORRECTION_SHARE = 0.25;
    private const long MAX_CORRECTION_MS = 8;

    // Drift larger than this is ignored rather than corrected
    private const long IGNORE_GAP_OVER_MS = 1000;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private long _currentTimeMs;

    public event EventHandler<long>? TimeUpdated;
    public event Action? PlaybackEnded;

    private long _lastAudioMs = -1;

    public AudioPlaybackService(AudioPlayer player)
    {
        _audioPlayer = player;
        // An 8 ms tick gives roughly 125 clock updates a second, far finer than the audio player
        // reports.
        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TICK_INTERVAL_MS) };
        _ticker.Tick += OnTick;
    }

    public async Task Initialize(byte[] audioData)
    {
        await _audioPlayer.Initialize(audioData);
    }

    public void Unload()
    {
        _audioPlayer.Unload();
    }

    public Task PlayAsync(long startTimeMs = 0)
    {
        _audioPlayer.Play(startTimeMs);
        // The anchor is set right after Play, so the stopwatch counts from the moment audio
        // starts.
        Anchor(startTimeMs);
        // Cleared so the first reading in this run is never mistaken for a repeat.
        _lastAudioMs = -1;
        CurrentTimeMs = startTimeMs;
        IsPlaying = true;

        _ticker.Start();
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _ticker.Stop();
        _audioPlayer.Stop();
        IsPlaying = false;
    }

    public void Pause()
    {
        _ticker.Stop();
        _audioPlayer.Pause();
        IsPlaying = false;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Once the audio has finished, the clock runs on by itself
        if (!_audioPlayer.HasFinished)
        {
            FollowAudio();
        }

        var estimate = _anchorMediaMs + StopwatchElapsedMs();

        // The clock only ever moves forward. This prevents a late correction
        // from ever rewinding readings that have already been taken
        if (estimate < CurrentTimeMs) estimate = CurrentTimeMs;

        CurrentTimeMs = estimate;
        TimeUpdated?.Invoke(this, CurrentTimeMs);
    }

    private void FollowAudio()
    {
        var audioMs = _audioPlayer.CurrentTime;
        // Zero means no position yet. A repeated value is a report already used, and correcting on
        // it again would count the same drift twice.
        if (audioMs <= 0 || audioMs == _lastAudioMs) return;

        _lastAudioMs = audioMs;

        // What the clock has said between the last anchor and now
        var expected = _anchorMediaMs + StopwatchElapsedMs();
        var drift = audioMs - expected;

        // Past a second, the reading is taken as something other than drift, such as a seek, and
        // the clock keeps its own course.
        if (Math.Abs(drift) > IGNORE_GAP_OVER_MS) return;

        var correction = (long)Math.Round(drift * CORRECTION_SHARE);
        correction = Math.Clamp(correction, -MAX_CORRECTION_MS, MAX_CORRECTION_MS);
        _anchorMediaMs += correction;
    }

    private void Anchor(long mediaMs)
    {
        _anchorMediaMs = mediaMs;
        _anchorTimestamp = GetTimestamp();
    }

    private long StopwatchElapsedMs()
    {
        var elapsed = GetTimestamp() - _anchorTimestamp;
        // Frequency is stopwatch ticks per second, so this converts ticks to milliseconds.
        return (long)(elapsed * 1000.0 / Frequency);
    }

    public void Dispose()
    {
        _ticker.Stop();
        _audioPlayer.Dispose();
    }
}
