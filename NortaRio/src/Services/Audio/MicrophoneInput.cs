using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using NortaRio.Logging;
using Silk.NET.OpenAL;

namespace NortaRio.Services.Audio;

/// <summary>
/// A microphone that can be recorded from, picked by which device it uses.
/// </summary>
/// <param name="Name">How to ask for this device when opening it</param>
/// <param name="DisplayName">How to tell devices apart when choosing</param>
public sealed record MicrophoneDevice(string Name, string DisplayName);

/// <summary>
/// An open microphone, capturing its audio through OpenAL.
/// </summary>
public sealed class MicrophoneInput : IDisposable
{
    /// <summary>
    /// Capture is always 44.1 kHz 16-bit mono.
    /// </summary>
    public const int SampleRate = 44100;
    /// <summary>
    /// With the sample rate this sizes the capture ring at 88200 frames; audio not read within that
    /// window is lost.
    /// </summary>
    private const int BufferSeconds = 2;
    
    /// <summary>
    /// Capture enums used directly, since the capture functions are loaded by hand.
    /// </summary>
    private const int ALC_CAPTURE_DEVICE_SPECIFIER = 0x0310;
    private const int ALC_CAPTURE_DEFAULT_DEVICE_SPECIFIER = 0x0311;
    private const int ALC_CAPTURE_SAMPLES = 0x0312;
    private const int ALC_CONNECTED = 0x313;
    /// <summary>
    /// Stripped from listed names only for display; the full name is still used to open the device.
    /// </summary>
    private const string OpenAlNamePrefix = "OpenAL Soft on ";

    /// <summary>
    /// Loading of the capture functions is shared by every instance and tried only once per
    /// process.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _triedToLoad = false;
    private static CaptureOpenDeviceFunction? _captureOpenDevice;
    private static CaptureCloseDeviceFunction? _captureCloseDevice;
    private static CaptureDeviceFunction? _captureStart;
    private static CaptureDeviceFunction? _captureStop;
    private static CaptureSamplesFunction? _captureSamples;
    private static GetStringFunction? _getString;
    private static GetIntegerFunction? _getInteger;
    
    /// <summary>
    /// The opened capture device.
    /// Is <see cref="IntPtr.Zero"/> once disposed.
    /// </summary>
    private IntPtr _device;
    private bool _started;

    /// <summary>
    /// How this device wants to be asked for when opening it.
    /// </summary>
    public string? DeviceName { get; }

    private MicrophoneInput(IntPtr device, string? deviceName)
    {
        _device = device;
        DeviceName = deviceName;
    }

    /// <summary>
    /// Gets a list of all currently available devices.
    /// </summary>
    public static IReadOnlyList<MicrophoneDevice> ListDevices()
    {
        var devices = new List<MicrophoneDevice>();
        if (!Load())
        {
            return devices;
        }

        var list = _getString!(IntPtr.Zero, ALC_CAPTURE_DEVICE_SPECIFIER);
        if (list == IntPtr.Zero)
        {
            return devices;
        }

        // The list is the device names laid end to end, each ending with a zero, ending with an extra.
        while (true)
        {
            var name = Marshal.PtrToStringUTF8(list);
            if (string.IsNullOrEmpty(name))
            {
                break;
            }

            var shown = name.StartsWith(OpenAlNamePrefix) ? name.Substring(OpenAlNamePrefix.Length) : name;
            devices.Add(new MicrophoneDevice(name, shown));
            // Advances past the name's UTF-8 bytes plus its terminating zero, so multi-byte names
            // step correctly.
            list += Encoding.UTF8.GetByteCount(name) + 1;
        }

        return devices;
    }
    
    /// <returns>Full name of the currently used default system device</returns>
    public static string? DefaultDeviceName()
    {
        if (!Load())
        {
            return null;
        }

        var name = _getString!(IntPtr.Zero, ALC_CAPTURE_DEFAULT_DEVICE_SPECIFIER);
        return name == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(name);
    }

    /// <param name="deviceName">Microphone to open, or <see langword="null"/> for the system default one</param>
    /// <returns>A microphone to record from, or <see langword="null"/> if no microphone could be opened</returns>
    public static MicrophoneInput? Open(string? deviceName)
    {
        if (!Load())
        {
            return null;
        }

        // The last argument is the capture buffer size in frames.
        var device = _captureOpenDevice!(deviceName, SampleRate, (int)BufferFormat.Mono16, SampleRate * BufferSeconds);
        if (device == IntPtr.Zero)
        {
            LoggingService.GetLogger().Warning("Couldn't open the microphone {Device}", deviceName ?? "(default)");
            return null;
        }

        return new MicrophoneInput(device, deviceName);
    }

    /// <summary>
    /// Starts gathering incoming audio, keeping at most <see cref="BufferSeconds"/> of it around.
    /// </summary>
    public void Start()
    {
        // Starting twice or after disposal does nothing.
        if (_device == IntPtr.Zero || _started)
        {
            return;
        }

        _captureStart!(_device);
        _started = true;
    }

    /// <summary>
    /// Stops gathering incoming audio.
    /// </summary>
    public void Stop()
    {
        if (_device == IntPtr.Zero || !_started)
        {
            return;
        }
        
        _captureStop!(_device);
        _started = false;
    }
    
    /// <returns>Whether the microphone is still connected</returns>
    public bool IsConnected
    {
        get
        {
            if (_device == IntPtr.Zero)
            {
                return false;
            }

            // Requests a single integer.
            _getInteger!(_device, ALC_CONNECTED, 1, out var connected);
            return connected != 0;
        }
    }

    /// <returns>Everything captured so far, which is empty if nothing has been captured since the last call</returns>
    public float[] Read()
    {
        if (_device == IntPtr.Zero || !_started)
        {
            return Array.Empty<float>();
        }

        // Reads exactly what is waiting, so each call drains the capture buffer.
        _getInteger!(_device, ALC_CAPTURE_SAMPLES, 1, out var available);
        if (available <= 0)
        {
            return Array.Empty<float>();
        }

        var raw = new short[available];
        _captureSamples!(_device, raw, available);

        var samples = new float[available];
        for (var i = 0; i < available; i++)
        {
            // Divides by 32768 so -32768 maps to exactly -1 and 32767 to just under 1.
            samples[i] = raw[i] / 32768f;
        }
        return samples;
    }
    
    public void Dispose()
    {
        if (_device == IntPtr.Zero)
        {
            return;
        }

        // Capture is stopped before the device is closed.
        Stop();
        _captureCloseDevice!(_device);
        _device = IntPtr.Zero;
    }

    private static bool Load()
    {
        lock (_lock)
        {
            if (!_triedToLoad)
            {
                // Set before trying, so a failed load is not retried and capture stays off for the
                // rest of the run.
                _triedToLoad = true;

                // Silk.NET's OpenAL doesn't have the functions behind capturing, so they are loaded separately.
                try
                {
                    var alc = ALContext.GetApi(true);
                    _captureOpenDevice = GetFunction<CaptureOpenDeviceFunction>(alc, "alcCaptureOpenDevice");
                    _captureCloseDevice = GetFunction<CaptureCloseDeviceFunction>(alc, "alcCaptureCloseDevice");
                    _captureStart = GetFunction<CaptureDeviceFunction>(alc, "alcCaptureStart");
                    _captureStop = GetFunction<CaptureDeviceFunction>(alc, "alcCaptureStop");
                    _captureSamples = GetFunction<CaptureSamplesFunction>(alc, "alcCaptureSamples");
                    _getString = GetFunction<GetStringFunction>(alc, "alcGetString");
                    _getInteger = GetFunction<GetIntegerFunction>(alc, "alcGetIntegerv");
                }
                catch (Exception e)
                {
                    LoggingService.GetLogger().Error(e, "Failed to load OpenAL's microphone capture");
                    // Only the open function is cleared, since it alone decides whether loading
                    // succeeded.
                    _captureOpenDevice = null;
                }
            }

            return _captureOpenDevice != null;
        }
    }
    
    /// <summary>
    /// Throws when the export is missing, which makes Load fail as a whole instead of leaving some
    /// functions null.
    /// </summary>
    private static unsafe T GetFunction<T>(ALContext alc, string name) where T : Delegate
    {
        var address = (nint)alc.GetProcAddress(null, name);
        if (address == IntPtr.Zero)
        {
            throw new EntryPointNotFoundException($"OpenAL has no {name}");
        }
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool CaptureCloseDeviceFunction(IntPtr device);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CaptureOpenDeviceFunction(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        uint frequency,
        int format,
        int bufferFrames);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CaptureDeviceFunction(IntPtr device);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CaptureSamplesFunction(IntPtr device, [Out] short[] buffer, int frames);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetStringFunction(IntPtr device, int param);
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetIntegerFunction(IntPtr device, int param, int size, out int value);
}
