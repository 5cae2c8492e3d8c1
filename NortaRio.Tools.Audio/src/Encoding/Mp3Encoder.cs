/*
 * Encodes PCM audio to MP3 through the native LAME library and reports whether that library can be
 * loaded. LameNative declares the native calls and, from its static constructor, installs a
 * resolver that tries bundled and system library paths in order. Encode resamples and remixes the
 * input to the requested rate and channel count, configures a LAME handle for a constant bitrate
 * and hands it to Run, closing the handle whatever happens. Availability is probed once, lazily,
 * and Encode refuses to run when the probe failed. DecodedLeadSeconds measures, and caches per
 * setting, the silence an encode-then-decode round trip adds at the start.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Audio.Processing;

namespace NortaRio.Tools.Audio.Encoding;

/// <summary>LAME via P/Invoke.</summary>
internal static class LameNative
{
    /// <summary>
    /// Logical name every DllImport here uses; Resolve only answers for this name.
    /// </summary>
    private const string Library = "mp3lame";

    public const int ModeStereo = 0;
    public const int ModeJointStereo = 1;
    public const int ModeMono = 3;

    public const int VbrOff = 0;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr lame_init();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_close(IntPtr flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_num_channels(IntPtr flags, int channels);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_in_samplerate(IntPtr flags, int rate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_out_samplerate(IntPtr flags, int rate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_brate(IntPtr flags, int kbps);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_mode(IntPtr flags, int mode);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_quality(IntPtr flags, int quality);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_VBR(IntPtr flags, int mode);

    /// <summary>Off, or the decoded files get a silent first frame.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_set_bWriteVbrTag(IntPtr flags, int write);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lame_init_params(IntPtr flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int lame_encode_buffer_ieee_float(IntPtr flags, float* left, float* right,
        int frames, byte* mp3, int mp3Size);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int lame_encode_buffer_interleaved_ieee_float(IntPtr flags, float* pcm, int frames, byte* mp3, int mp3Size);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int lame_encode_flush(IntPtr flags, byte* mp3, int mp3Size);

    static LameNative()
    {
        // An explicit static constructor runs before any member of this class is first used, so
        // the resolver is in place before the first native call is bound; it covers every
        // DllImport in the assembly.
        NativeLibrary.SetDllImportResolver(typeof(LameNative).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero hands the lookup back to the runtime's default probing, both for other
        // libraries and when no candidate loads.
        if (name != Library)
            return IntPtr.Zero;

        // The first candidate that loads wins, so the order of Candidates is the priority.
        foreach (var candidate in Candidates())
        {
            if (NativeLibrary.TryLoad(candidate, out var handle))
                return handle;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Bundled copies under native/lame next to the app come first, chosen by OS and process
    /// architecture; bare file names after them rely on the system loader's search. Linux, and
    /// architectures without a bundled copy, try only system paths.
    /// </summary>
    internal static IEnumerable<string> Candidates()
    {
        var native = Path.Combine(AppContext.BaseDirectory, "native", "lame");
        var arch = RuntimeInformation.ProcessArchitecture;

        if (OperatingSystem.IsWindows())
        {
            if (arch == Architecture.X86) yield return Path.Combine(native, "win-x86", "libmp3lame.dll");
            else if (arch == Architecture.X64) yield return Path.Combine(native, "win-x64", "libmp3lame.dll");

            yield return "libmp3lame.dll";
            yield return "mp3lame.dll";
        }
        else if (OperatingSystem.IsMacOS())
        {
            if (arch == Architecture.X64)
                yield return Path.Combine(native, "osx-x64", "libmp3lame.dylib");

            // Homebrew paths, since no arm64 build.
            yield return "/opt/homebrew/lib/libmp3lame.dylib";
            yield return "/usr/local/lib/libmp3lame.dylib";
            yield return "libmp3lame.dylib";
        }
        else
        {
            yield return "libmp3lame.so.0";
            yield return "libmp3lame.so";
        }
    }
}

public sealed record Mp3EncoderOptions
{
    /// <summary>Applies to the whole file, not per frame.</summary>
    public int BitrateKbps { get; init; } = 128;

    public bool Mono { get; init; }

    /// <summary>
    /// Target rate Encode resamples to; the same value becomes LAME's input and output rate.
    /// </summary>
    public int SampleRate { get; init; } = 44_100;

    /// <summary>
    /// The fixed list of bitrates offered; Encode doesn't check against it, and lame_init_params
    /// decides what it accepts.
    /// </summary>
    public static readonly int[] Bitrates = [64, 96, 128, 160, 192, 256, 320];
}

public static partial class Mp3Encoder
{
    /// <summary>
    /// Lazy runs the probe on first access only; later calls reuse its message, or null on success.
    /// </summary>
    private static readonly Lazy<string?> _unavailableReason = new(CheckAvailability);

    /// <summary>
    /// Leading silence found in the encoder's output once decoded, per bitrate,
    /// channel mode and <see cref="Mp3EncoderOptions.SampleRate"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<(int bitrate, bool mono, int rate), double> _leads = new();

    public static bool IsAvailable => _unavailableReason.Value is null;

    public static string? UnavailableReason => _unavailableReason.Value;

    public static byte[] Encode(PcmBuffer pcm, Mp3EncoderOptions? options = null)
    {
        options ??= new Mp3EncoderOptions();

        if (!IsAvailable)
            throw new InvalidOperationException(UnavailableReason);

        // Converting before configuring LAME means the handle is set from the buffer's real rate
        // and channel count.
        var input = Resampler.Resample(pcm, options.SampleRate);
        input = options.Mono ? input.ToMono() : input.ToStereo();

        var flags = LameNative.lame_init();
        if (flags == IntPtr.Zero)
            throw new InvalidOperationException("The MP3 encoder couldn't be started");

        try
        {
            LameNative.lame_set_num_channels(flags, input.Channels);
            LameNative.lame_set_in_samplerate(flags, input.SampleRate);
            LameNative.lame_set_out_samplerate(flags, input.SampleRate);
            // Constant bitrate: VBR off, then the fixed rate; joint stereo for two channels, mono
            // for one.
            LameNative.lame_set_VBR(flags, LameNative.VbrOff);
            LameNative.lame_set_brate(flags, options.BitrateKbps);
            LameNative.lame_set_mode(flags, input.Channels == 1 ? LameNative.ModeMono : LameNative.ModeJointStereo);
            LameNative.lame_set_quality(flags, 2);
            LameNative.lame_set_bWriteVbrTag(flags, 0);

            // Settings are only validated here; a negative result means LAME rejected the
            // combination, and the message names the bitrate and rate tried.
            if (LameNative.lame_init_params(flags) < 0)
                throw new InvalidOperationException(
                    $"The MP3 encoder doesn't support {options.BitrateKbps}kbps at {input.SampleRate}Hz");

            return Run(flags, input);
        }
        finally
        {
            // The handle is released even when validation or encoding throws.
            LameNative.lame_close(flags);
        }
    }

    public static double DecodedLeadSeconds(Mp3EncoderOptions options)
    {
        // Keyed on exactly the options that shape the encoded file's timing; the first call per
        // key pays for a full encode and decode.
        return _leads.GetOrAdd((options.BitrateKbps, options.Mono, options.SampleRate),
            _ => MeasureLead(options));
    }

    // A click a quarter of the way in, at the requested rate, so the lead
    // matches the file that's actually written. Measuring at another rate
    // would be off by the rate ratio on MP3's 1152-sample frames.
    private static double MeasureLead(Mp3EncoderOptions options)
    {
        var rate = options.SampleRate;
        var clickFrame = rate / 4;
        // Two seconds of stereo silence: at 44,100 Hz that's 88,200 frames and 176,400 floats,
        // with the click at frame 11,025 on both channels.
        var samples = new float[rate * 2];

        samples[clickFrame * 2] = 0.9f;
        samples[clickFrame * 2 + 1] = 0.9f;

        // Goes through Encode with the same options and then decodes, so the result includes both
        // encoder and decoder delay.
        var pcm = AudioImporter.Load(Encode(new PcmBuffer(samples, rate, 2), options));

        var peak = 0;
        // Finds the loudest frame on the first channel only; ties keep the earlier frame.
        for (var i = 1; i < pcm.Frames; i++)
        {
            if (Math.Abs(pcm.Samples[i * pcm.Channels]) > Math.Abs(pcm.Samples[peak * pcm.Channels]))
                peak = i;
        }

        // The lead is how far the click moved, in seconds at the decoded rate, never negative: a
        // peak at frame 12,130 with the click at 11,025 gives 1,105 / 44,100 ≈ 0.025 s.
        return Math.Max(0, peak - clickFrame) / (double)pcm.SampleRate;
    }

    private static string? CheckAvailability()
    {
        try
        {
            // A bare init and close makes the runtime load the library and bind both entry points,
            // which is what raises the exceptions caught below.
            var flags = LameNative.lame_init();
            if (flags == IntPtr.Zero)
                return "The MP3 encoder (LAME) failed to start.";

            LameNative.lame_close(flags);
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only load and binding failures become a message, worded per OS; any other exception
            // escapes the probe.
            return OperatingSystem.IsLinux()
                ? "MP3 export needs the LAME library. Install it with your package manager (for example: sudo apt install libmp3lame0) and restart NortaRio."
                : OperatingSystem.IsMacOS()
                    ? "MP3 export needs the LAME library, which couldn't be loaded. Reinstall NortaRio, or install it with Homebrew (brew install lame)."
                    : "MP3 export needs the LAME library (libmp3lame.dll), which couldn't be loaded. Reinstalling NortaRio should fix this.";
        }
    }
}
