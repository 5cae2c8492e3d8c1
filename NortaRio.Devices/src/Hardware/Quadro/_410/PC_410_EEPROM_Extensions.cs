/*
 * Packs PC410 settings and recording lengths into the 1024-byte eeprom.PC4 image and reads them
 * back. GetEEPROMFile zero-fills the stream, then moves Position to each fixed offset before
 * writing a flag byte, a raw value or a 4-byte count, so the writes need not follow offset order.
 * ReadEEPROMFile uses the same offsets and Bits slots. It also restores both recordings'
 * FinalFrame values, which the flash reader depends on.
 */
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Save;
using NortaRio.Contracts.Utils;

namespace NortaRio.Devices.Hardware.Quadro._410;

public static class PC_410_EEPROM_Extensions
{
    public static FileToSave GetEEPROMFile(this PC410 controller, IDeviceProgram program)
    {
        var file = new FileToSave()
        {
            Name = "eeprom.PC4",
            Path = "",
            Contents = new MemoryStream()
        };

        file.Contents.SetLength(1024);
        file.Contents.WriteByte(0x2A); // Fixed Byte 0

        // byte 2
        file.Contents.Position = 1;
        // Slots 1 and 4 stay false in the written image, and the reader takes only slots 0, 2 and
        // 3.
        var lastByte = Bits.Assemble(
            program.GetBoolConfig(PC410.CFG_WRITE_PROTECTED, false),
            false, // Input 2 idle low
            program.GetBoolConfig(PC410.CFG_MP3_MIX_MODE, false),
            program.GetBoolConfig(PC410.CFG_TRIG_AFTER_AMB, false),
            false, // Input 3 idle low
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 3
        file.Contents.Position = 2;
        file.Contents.WriteByte(0); // no GPIO
        
        // byte 4
        file.Contents.Position = 3;
        lastByte = Bits.Assemble(
            program.GetBoolConfig(PC410.CFG_IN1_INVERT, false), 
            program.GetBoolConfig(PC410.CFG_NO_LOOP, false), 
            false, // stop on new
            false,
            false,
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 6
        file.Contents.Position = 5;
        file.Contents.WriteByte((byte)program.GetDropDownConfig(PC410.CFG_EO_MODE, 0));
        
        // byte 7
        file.Contents.Position = 6;
        lastByte = Bits.Assemble(
            program.GetBoolConfig(PC410.CFG_EO_INVERT, false), 
            program.GetBoolConfig(PC410.CFG_EO_LASTACTION, false),
            false,
            false,
            false,
            false,
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 10
        file.Contents.Position = 9;
        // Volume is stored inverted: a slider at 80 is written as 20, and 100 as 0.
        file.Contents.WriteByte((byte)(100 - program.GetSliderConfig(PC410.CFG_VOLUME, 0)));

        // byte 41
        file.Contents.Position = 40;
        // Written at offset 40; only the first slot carries a setting, ambient resume.
        lastByte = Bits.Assemble(
            program.GetBoolConfig(PC410.CFG_AMB_RESUME, false),
            false, // GPIO SDA
            false, // GPIO SCL
            false,
            false,
            false, // Input 1 idle low
            false,
            false
        );
        file.Contents.WriteByte(lastByte);

        // byte 21
        file.Contents.Position = 20;
        // Writes Input1's FinalFrame as 4 bytes, in the platform's byte order, at offsets 20 to
        // 23. If no Input1 recording exists, the nullable cast throws InvalidOperationException.
        uint final = (uint)program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id)?.FinalFrame!;
        file.Contents.Write(BitConverter.GetBytes(final), 0, 4);

        // byte 31
        file.Contents.Position = 30;
        // The ambient count is stored with 1310720 added, and ReadEEPROMFile subtracts it again: a
        // FinalFrame of 600 is written as 1311320. A missing ambient recording leaves null, and
        // .Value throws.
        int? endFinal = program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id)?.FinalFrame + 1310720;
        file.Contents.Write(BitConverter.GetBytes((uint)endFinal!.Value), 0, 4);

        file.Contents.Position = 202;
        // Sets offset 202 to 1; ReadEEPROMFile does not read this byte back.
        file.Contents.WriteByte(1);
        return file;
    }

    /// <summary>
    /// Bit positions must match GetEEPROMFile. Bytes written at Positions 1, 3, 5, 6, 9 and 40 are
    /// read back here. A file shorter than 44 bytes throws.
    /// </summary>
    public static void ReadEEPROMFile(this PC410 controller, IDeviceProgram program, string cfgFilePath)
    {
        var bytes = File.ReadAllBytes(cfgFilePath);
        var byte2 = Bits.Dissassemble(bytes[1]);
        program.SetBoolConfig(PC410.CFG_WRITE_PROTECTED, byte2[0]);
        program.SetBoolConfig(PC410.CFG_MP3_MIX_MODE, byte2[2]);
        program.SetBoolConfig(PC410.CFG_TRIG_AFTER_AMB, byte2[3]);

        var byte3 = Bits.Dissassemble(bytes[3]);
        program.SetBoolConfig(PC410.CFG_IN1_INVERT, byte3[0]);
        program.SetBoolConfig(PC410.CFG_NO_LOOP, byte3[1]);

        program.SetDropDownConfig(PC410.CFG_EO_MODE, bytes[5]);

        var byte6 = Bits.Dissassemble(bytes[6]);
        program.SetBoolConfig(PC410.CFG_EO_INVERT, byte6[0]);
        program.SetBoolConfig(PC410.CFG_EO_LASTACTION, byte6[1]);

        var byte9 = Bits.Dissassemble(bytes[9]);
        // Undoes the inversion: a stored 20 becomes a volume of 80.
        program.SetSliderConfig(PC410.CFG_VOLUME, 100 - bytes[9]);

        var byte40 = Bits.Dissassemble(bytes[40]);
        program.SetBoolConfig(PC410.CFG_AMB_RESUME, byte40[0]);

        var value1 = BitConverter.ToUInt32(bytes, 20);
        // Subtracts the same offset added when writing, so a stored 1311320 gives 600.
        var value2 = BitConverter.ToUInt32(bytes, 30) - 1310720;
        // The program must contain both an Input1 and an Ambient recording, or these
        // null-forgiving accesses throw.
        program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id)!.FinalFrame = (int)value1;
        program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id)!.FinalFrame = (int)value2;
    }
}
