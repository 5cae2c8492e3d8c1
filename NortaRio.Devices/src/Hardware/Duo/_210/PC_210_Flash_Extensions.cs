/*
 * Converts a PC210 recording to and from its flash form, one byte per frame, with channel 0 in the
 * first Bits slot and channel 1 in the second. Any nonzero level is stored as on and reads back as
 * 255.
 */
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Utils;

namespace NortaRio.Devices.Hardware.Duo._210;

public static class PC_210_Flash_Extensions
{
    public static Stream GetStreamForRecording(this PC210 controller, Recording recording)
    {
        var ms = new MemoryStream();

        for (var i = 0; i < recording.FinalFrame; i++)
        {
            var value = Bits.Assemble(
                recording.Frames[0][i] > 0,
                recording.Frames[1][i] > 0,
                false, false, false, false, false, false);
            ms.WriteByte(value);
        }

        // The stream is returned with Position equal to FinalFrame, just past the last frame.
        return ms;
    }

    public static void ReadRecordingFile(this PC210 controller, Recording recording, string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        // FinalFrame is reset, then counts every byte, so a 300-byte file yields 300 frames. Both
        // channel arrays must hold at least that many entries.
        recording.FinalFrame = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            var frameBits = Bits.Dissassemble(bytes[i]);
            recording.Frames[0][i] = (byte)(frameBits[0]? 255: 0);
            recording.Frames[1][i] = (byte)(frameBits[1]? 255: 0);
            recording.FinalFrame++;
        }
    }
}
