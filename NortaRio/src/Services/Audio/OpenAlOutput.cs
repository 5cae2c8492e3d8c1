using System;
using System.Runtime.InteropServices;
using NortaRio.Logging;
using Silk.NET.OpenAL;

namespace NortaRio.Services.Audio;

/// <summary>
/// The app's own shared OpenAL output, set up the same way however it gets used.
/// </summary>
public static class OpenAlOutput
{
    /// <summary>
    /// Opening is tried at most once; after a failure GetAl keeps returning null.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _triedToOpen = false;
    private static AL? _al;
    private static GetSourceDoublesFunction? _getSourceDoubles;

    /// <returns>The OpenAL api, or <see langword="null"/> if none could be opened</returns>
    public static AL? GetAl()
    {
        lock (_lock)
        {
            if (!_triedToOpen)
            {
                _triedToOpen = true;
                Open();
            }

            return _al;
        }
    }

    /// <returns>How far into its source the source is being heard, not just how far has been read, or <see langword="null"/> if it can't be known</returns>
    public static double? GetHeardSeconds(uint source)
    {
        // Null when the latency extension was unavailable, so callers fall back to the plain
        // offset.
        if (_getSourceDoubles == null)
        {
            return null;
        }

        // Offset, and how long until the audio at that offset is heard.
        var seconds = new double[2];
        _getSourceDoubles(source, AL_SEC_OFFSET_LATENCY_SOFT, seconds);
        // For example an offset of 3.0 s with 0.05 s latency gives 2.95 s actually heard.
        return seconds[0] - seconds[1];
    }

    private const int AL_SEC_OFFSET_LATENCY_SOFT = 0x1201;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetSourceDoublesFunction(uint source, int param, [Out] double[] values);

    /// <summary>
    /// Opens the default sound device and loads the OpenAL api.
    /// </summary>
    private static void Open()
    {
        try
        {
            // Playback needs a current context, so the api is only handed out once one exists.
            if (!OpenDefaultDevice())
            {
                LoggingService.GetLogger().Error("OpenAL couldn't open the default sound device");
                return;
            }

            var al = AL.GetApi(true);

            // Playback position that accounts for output latency. Does not work everywhere.
            if (al.IsExtensionPresent("AL_SOFT_source_latency"))
            {
                var procAddress = GetProcAddress(al, "alGetSourcedvSOFT");
                if (procAddress != IntPtr.Zero)
                {
                    _getSourceDoubles = Marshal.GetDelegateForFunctionPointer<GetSourceDoublesFunction>(procAddress);
                }
            }

            // Assigned last so a failure part way leaves no api published.
            _al = al;
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Error(e, "Failed to initialize OpenAL");
            _al = null;
        }
    }

    /// <returns>Whether 
    /// the default device could be opened
    /// </returns>
    private static unsafe bool OpenDefaultDevice()
    {
        var alc = ALContext.GetApi(true);

        var device = alc.OpenDevice((string?)null);
        if (device == null)
        {
            return false;
        }

        var context = alc.CreateContext(device, null);
        if (context == null)
        {
            return false;
        }

        return alc.MakeContextCurrent(context);
    }
    
    private static IntPtr GetProcAddress(AL al, string name)
    {
        return al.GetProcAddress(name);
    }
}
