/*
 * Builds and parses the PC210 configuration image. GetEEPROMFile packs selected IDeviceProgram
 * settings into a zero-filled 1024-byte stream named CONFIG.PC2. ReadEEPROMFile copies the same
 * values back from a file on disk into the program. Each flag sits at a fixed offset and Bits
 * slot, and the reader takes it from the matching Dissassemble slot, so the two methods must
 * change together. Only offsets 0, 1, 2, 3, 5 and 6 are written, while the reader also takes a
 * frame count from offsets 20 to 23.
 */
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Save;
using NortaRio.Contracts.Utils;

namespace NortaRio.Devices.Hardware.Duo._210;

public static class PC_210_EEPROM_Extensions
{
    public static FileToSave GetEEPROMFile(this PC210 controller, IDeviceProgram program)
    {
        var file = new FileToSave()
        {
            Name = "CONFIG.PC2",
            Path = "",
            Contents = new MemoryStream()
        };

        // SetLength zero-fills the stream and leaves Position at 0. The fixed byte therefore lands
        // at offset 0, and every offset not written below stays 0.
        file.Contents.SetLength(1024);
        file.Contents.WriteByte(0x2A); // Fixed Byte 0

        // byte 2 -- 0 is write protect
        file.Contents.Position = 1;
        var lastByte = Bits.Assemble(
            program.GetBoolConfig(PC210.CFG_WRITE_PROTECTED, false),
            false,
            false,
            false,
            false,
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 3
        file.Contents.Position = 2;
        file.Contents.WriteByte(0); // no GPIO
        
        // byte 4 -- invert and no repeat
        file.Contents.Position = 3;
        lastByte = Bits.Assemble(
            program.GetBoolConfig(PC210.CFG_IN1_INVERT, false), 
            program.GetBoolConfig(PC210.CFG_NO_LOOP, false), 
            false,
            false,
            false,
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 6 -- Output 0 setting
        file.Contents.Position = 5;
        // The drop-down value is cast straight to a byte, so option values must fit in 0 to 255.
        file.Contents.WriteByte((byte)program.GetDropDownConfig(PC210.CFG_EO_MODE, 0));
        
        // byte 7 -- Invert and Last action
        file.Contents.Position = 6;
        lastByte = Bits.Assemble(
            program.GetBoolConfig(PC210.CFG_EO_INVERT, false), 
            program.GetBoolConfig(PC210.CFG_EO_LASTACTION, false),
            false,
            false,
            false,
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        return file;
    }

    public static void ReadEEPROMFile(this PC210 controller, IDeviceProgram program, string cfgFilePath)
    {
        var bytes = File.ReadAllBytes(cfgFilePath);
        var byte2 = Bits.Dissassemble(bytes[1]);
        program.SetBoolConfig(PC210.CFG_WRITE_PROTECTED, byte2[0]);

        var byte3 = Bits.Dissassemble(bytes[3]);
        program.SetBoolConfig(PC210.CFG_IN1_INVERT, byte3[0]);
        program.SetBoolConfig(PC210.CFG_NO_LOOP, byte3[1]);

        program.SetDropDownConfig(PC210.CFG_EO_MODE, bytes[5]);

        var byte6 = Bits.Dissassemble(bytes[6]);
        program.SetBoolConfig(PC210.CFG_EO_INVERT, byte6[0]);
        program.SetBoolConfig(PC210.CFG_EO_LASTACTION, byte6[1]);

        // Reads offsets 20 to 23 as an unsigned count in the platform's byte order and stores it
        // as the Input1 recording's FinalFrame. A file shorter than 24 bytes throws, and so does a
        // program with no Input1 recording, through the null-forgiving access.
        var value1 = BitConverter.ToUInt32(bytes, 20);
        program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id)!.FinalFrame = (int)value1;
    }
}
