/*
 * Plays one decoded audio clip through the shared OpenAL output and can start it at a given
 * millisecond. Initialize decodes the bytes on a worker thread into 16-bit samples and uploads
 * them to a buffer attached to a single reused source. Play, Stop, Pause, CurrentTime and
 * HasFinished then act on that source. Every handle and flag is read and written under _lock
 * because loading runs off the UI thread. When OpenAL is unavailable, each method returns early
 * and the player stays silent.
 */
using System;
using System.Threading.Tasks;
using NortaRio.Logging;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Decoding;
using static NortaRio.Utils.WindowUtils;
using Avalonia.Threading;
using Silk.NET.OpenAL;

namespace NortaRio.Services.Audio;

public class AudioPlayer
{
    private readonly object _lock = new();
    /// <summary>
    /// A value of 0 means no source has been generated yet.
    /// </summary>
    private uint _source;
    private uint _buffer;
    private bool _hasAudio;
    private double _durationSeconds;
    /// <summary>
    /// Separates "never started" from "played and stopped", so HasFinished doesn't report true
    /// before the first Play.
    /// </summary>
    private bool _playRequested;

    public async Task Initialize(byte[] audioBytes)
    {
        try
        {
            // Decoding runs off the calling thread, and any exception from Load reappears at this
            // await and is caught below.
            await Task.Run(() => Load(audioBytes));
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Error(e, "Failed to load audio for playback");
            await Dispatcher.UIThread.InvokeAsync(() => Snackbar.Show("Audio might not play, please try again. If problem persists contact support", TimeSpan.FromSeconds(10)));
        }
    }

    private void Load(byte[] audioBytes)
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            // Load runs on a worker thread, so the message is posted to the UI thread rather than
            // shown directly.
            Dispatcher.UIThread.Post(() => Snackbar.Show("Audio will not play, consider contacting support", TimeSpan.FromSeconds(15)));
            return;
        }

        var pcm = AudioImporter.Load(audioBytes);
        BufferFormat format;
        if (pcm.Channels == 1)
        {
            format = BufferFormat.Mono16;
        }
        else
        {
            // Any layout other than mono is converted to stereo, for example six channels become
            // two.
            pcm = pcm.ToStereo();
            format = BufferFormat.Stereo16;
        }
        var samples = ToSixteenBit(pcm.Samples);
        
        lock (_lock)
        {
            if (_source == 0)
            {
                _source = al.GenSource();
            }

            al.SourceStop(_source);
            // The buffer is detached before the old one is deleted, because OpenAL refuses to
            // delete a buffer a source still uses.
            al.SetSourceProperty(_source, SourceInteger.Buffer, 0);

            if (_buffer != 0)
            {
                al.DeleteBuffer(_buffer);
            }

            _buffer = al.GenBuffer();
            al.BufferData(_buffer, format, samples, pcm.SampleRate);
            al.SetSourceProperty(_source, SourceInteger.Buffer, _buffer);

            _durationSeconds = pcm.DurationSeconds;
            _hasAudio = true;
            // A freshly loaded clip counts as not yet started.
            _playRequested = false;
        }
    }
    
    private static short[] ToSixteenBit(float[] samples)
    {
        var sixteenBit = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            var clamped = Math.Clamp(samples[i], -1f, 1f);
            // For example 1.5 clamps to 1 and becomes 32767, and -1 becomes -32767, so -32768 is
            // never produced.
            sixteenBit[i] = (short)Math.Round(clamped * 32767f);
        }

        return sixteenBit;
    }

    public void Play(long ms)
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            return;
        }

        lock (_lock)
        {
            if (!_hasAudio)
            {
                return;
            }

            al.SourceStop(_source);
            // This is set even when the start time is out of range, so the stopped source then
            // reads as finished. For example, Play(5000) on a 3 s clip plays nothing and
            // HasFinished becomes true.
            _playRequested = true;

            var seconds = ms / 1000.0;
            if (seconds < 0 || seconds >= _durationSeconds)
            {
                return;
            }

            // The offset must be set before starting, so playback begins at the requested point.
            al.SetSourceProperty(_source, SourceFloat.SecOffset, (float)seconds);
            al.SourcePlay(_source);
        }
    }

    public void Stop()
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            return;
        }

        lock (_lock)
        {
            if (_source != 0)
            {
                al.SourceStop(_source);
            }

            // After a manual stop, HasFinished reports false rather than true.
            _playRequested = false;
        }
    }

    public void Unload()
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            return;
        }

        lock (_lock)
        {
            if (_source != 0)
            {
                al.SourceStop(_source);
                al.SetSourceProperty(_source, SourceInteger.Buffer, 0);
            }

            if (_buffer != 0)
            {
                al.DeleteBuffer(_buffer);
                _buffer = 0;
            }

            _hasAudio = false;
            _durationSeconds = 0;
            _playRequested = false;
        }
    }

    /// <summary>
    /// _playRequested is left as it is, and a paused source isn't Stopped, so HasFinished stays
    /// false while paused.
    /// </summary>
    public void Pause()
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            return;
        }

        lock (_lock)
        {
            if (_source != 0)
            {
                al.SourcePause(_source);
            }
        }
    }

    /// <summary>
    /// Returns -1 whenever the source isn't actively playing, which includes while it is paused.
    /// </summary>
    public long CurrentTime
    {
        get
        {
            var al = OpenAlOutput.GetAl();
            if (al == null)
            {
                return -1;
            }

            lock (_lock)
            {
                if (_source == 0)
                {
                    return -1;
                }

                al.GetSourceProperty(_source, GetSourceInteger.SourceState, out var state);
                if ((SourceState)state != SourceState.Playing)
                {
                    return -1;
                }

                // A position corrected for output latency is preferred, and the raw read offset is
                // the fallback.
                var heardSeconds = OpenAlOutput.GetHeardSeconds(_source);
                if (heardSeconds == null)
                {
                    al.GetSourceProperty(_source, SourceFloat.SecOffset, out var offset);
                    heardSeconds = offset;
                }

                // Subtracting latency can go negative right after starting, for example 0.01 −
                // 0.03 = −0.02, which gives -1.
                if (heardSeconds.Value < 0)
                {
                    return -1;
                }

                // For example 2.5 s becomes 2500 ms.
                return (long)Math.Round(heardSeconds.Value * 1000.0);
            }
        }
    }

    /// <summary>
    /// Reports true when there is no OpenAL or no loaded audio, false before Play or after Stop,
    /// and otherwise whether the source has stopped.
    /// </summary>
    public bool HasFinished
    {
        get
        {
            var al = OpenAlOutput.GetAl();
            if (al == null)
            {
                return true;
            }

            lock (_lock)
            {
                if (!_hasAudio)
                {
                    return true;
                }

                if (!_playRequested)
                {
                    return false;
                }

                al.GetSourceProperty(_source, GetSourceInteger.SourceState, out var state);
                return (SourceState)state == SourceState.Stopped;
            }
        }
    }

    public void Dispose()
    {
        var al = OpenAlOutput.GetAl();
        if (al == null)
        {
            return;
        }

        lock (_lock)
        {
            if (_source != 0)
            {
                al.SourceStop(_source);
                al.DeleteSource(_source);
                // Resetting the handle to 0 makes a later Load generate a new source.
                _source = 0;
            }

            if (_buffer != 0)
            {
                al.DeleteBuffer(_buffer);
                _buffer = 0;
            }

            _hasAudio = false;
        }
    }
}
