/*
 * Converts PC410 recordings to and from flash images of one byte per frame, with channels 0 to 3
 * in the first four Bits slots. Any nonzero level is stored as on and reads back as 255.
 */
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Utils;

namespace NortaRio.Devices.Hardware.Quadro._410;

public static class PC_410_Flash_Extensions
{
    public static Stream GetStreamForRecording(this PC410 controller, Recording recording)
    {
        var ms = new MemoryStream();

        // Pre-sizes a zero-filled image while Position stays 0, so frames overwrite its start and
        // unused space stays 0. More frames than this would extend the stream.
        ms.SetLength(1310719);

        for (var i = 0; i < recording.FinalFrame; i++)
        {
            var value = Bits.Assemble(
                recording.Frames[0][i] > 0,
                recording.Frames[1][i] > 0,
                recording.Frames[2][i] > 0,
                recording.Frames[3][i] > 0,
                false, false, false, false);
            ms.WriteByte(value);
        }

        return ms;
    }

    public static void ReadRecordingFile(this PC410 controller, Recording recording, string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
    
        // FinalFrame is not changed here and must already be set, as ReadEEPROMFile does. The loop
        // stops at whichever is shorter, FinalFrame or the file.
        for (var i = 0; i < recording.FinalFrame; i++)
        {
            if (i >= bytes.Length) break;

            var frameBits = Bits.Dissassemble(bytes[i]);
            recording.Frames[0][i] = (byte)(frameBits[0]? 255: 0);
            recording.Frames[1][i] = (byte)(frameBits[1]? 255: 0);
            recording.Frames[2][i] = (byte)(frameBits[2]? 255: 0);
            recording.Frames[3][i] = (byte)(frameBits[3]? 255: 0);
        }
    }
}
