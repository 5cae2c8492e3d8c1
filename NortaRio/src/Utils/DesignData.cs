/*
 * Builds one in-memory sample program with two outputs and one recording for previewing views at
 * design time; the other static members expose parts of it.
 */
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Devices;
using NortaRio.Devices.Hardware;
using NortaRio.Models;

namespace NortaRio.Utils;

public static class DesignData
{
    /// <summary>
    /// These index into the sample built below and rely on it having at least one recording and one
    /// output, which BuildProgram provides.
    /// </summary>
    public static Recording Recording => Program.Recordings[0];
    public static OutputInfo Output => Program.OutputInfo[0];
    public static List<int> OutputFrames => Recording.Frames[0];

    private const int Frames = 600;

    private static IDeviceProgram BuildProgram()
    {
        var program = new DeviceProgram(new PC800())
        {
            FriendlyName = "Octo 1"
        };

        program.OutputInfo.Add(new OutputInfo(OutputType.Analog, "Eyes", 0, null, "#FF6000"));
        program.OutputInfo.Add(new OutputInfo(OutputType.Digital, "Air Cylinder", 1, null, "#FF6000"));

        var recording = new Recording
        {
            FinalFrame = Frames,
            KnownRecordingId = 0
        };

        foreach (var output in program.OutputInfo)
        {
            // One zero-filled list of 600 frame values per output, in the same order as
            // OutputInfo.
            recording.Frames.Add(Enumerable.Repeat(0, Frames).ToList());
        }

        for (var i = 0; i < Frames; i++)
        {
            // A linear ramp on the first output: frame 300 gives 300*255/600 = 127 after integer
            // division, and the last frame reaches 254.
            recording.Frames[0][i] = i * 255 / Frames;
        }

        for (var i = 150; i < 300; i++)
        {
            // The second output is fully on for frames 150 to 299 and off everywhere else.
            recording.Frames[1][i] = 255;
        }

        recording.DynamicOutputInfo.Add(DmxOutput);
        recording.DynamicFrames.Add(Enumerable.Repeat(0, Frames).ToList());

        program.Recordings.Add(recording);
        return program;
    }

    public static IDeviceProgram Program { get; } = BuildProgram();

    public static DMXInfo DmxOutput { get; } = new DMXInfo(
        "Fog Machine",
        slot: 12,
        color: "#FF6000"
    );

    public static TimelineState Timeline { get; } = new TimelineState
    {
        FinalFrame = Frames
    };
}
