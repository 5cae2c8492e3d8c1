namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// Packet type identifiers used on the AbyssBus.
/// </summary>
public enum AbyssPacketType : ushort
{
    /// <summary>Acknowledgement packet.</summary>
    Ack = 0x0001,

    /// <summary>Boot packet.</summary>
    Boot = 0x0002,

    /// <summary>Poll packet.</summary>
    Poll = 0x0003,

    /// <summary>Poll response packet.</summary>
    PollResponse = 0x0004,

    /// <summary>Negative acknowledgement packet.</summary>
    BadAck = 0x0005,

    /// <summary>Identify packet.</summary>
    Identify = 0x0006,

    /// <summary>Starts creating a file.</summary>
    FileCreateStart = 0x0050,

    /// <summary>Bytes of a file being created.</summary>
    FileCreateBytes = 0x0051,

    /// <summary>Ends creating a file.</summary>
    FileCreateEnd = 0x0052,

    /// <summary>Begins staging a file.</summary>
    FileStageBegin = 0x0053,

    /// <summary>Verifies a staged file.</summary>
    FileVerify = 0x0054,

    /// <summary>Unstages a staged file.</summary>
    FileUnstage = 0x0055,

    /// <summary>Streams file bytes.</summary>
    FileStreamBytes = 0x0056,

    /// <summary>File stream position packet.</summary>
    FileStreamWhere = 0x0057,

    /// <summary>Streams file bytes at an offset.</summary>
    FileStreamAt = 0x0058,

    /// <summary>Streams run-length encoded file bytes.</summary>
    FileStreamRle = 0x0059,

    /// <summary>Prunes variations of a file.</summary>
    FilePruneVariations = 0x005A,

    /// <summary>Begins pulling files from a device, answered with <see cref="PullReady" />.</summary>
    PullBegin = 0x0060,

    /// <summary>Reply to <see cref="PullBegin" />.</summary>
    PullReady = 0x0061,

    /// <summary>Opens a file of a pull.</summary>
    PullFile = 0x0062,

    /// <summary>Bytes of a pulled file.</summary>
    PullData = 0x0063,

    /// <summary>Ends a pulled file.</summary>
    PullFileEnd = 0x0064,

    /// <summary>Confirms a completed pull.</summary>
    PullDone = 0x0065,

    /// <summary>Requests a single file to be pulled.</summary>
    PullReadFile = 0x0066,

    /// <summary>Ends a pull started with <see cref="PullBegin" />.</summary>
    PullEnd = 0x0067,

    /// <summary>Enters remote full-control mode.</summary>
    EnterRemoteFullControl = 0x00FE,

    /// <summary>Enters remote programmer mode.</summary>
    EnterRemoteProgrammer = 0x00FF,

    /// <summary>Control tick packet.</summary>
    CtrlTick = 0x0100,

    /// <summary>Live frame packet.</summary>
    LiveFrame = 0x0111,

    /// <summary>Exits live mode.</summary>
    LiveExit = 0x0113,

    /// <summary>Control trigger packet.</summary>
    CtrlTrigger = 0x0101,

    /// <summary>Control record packet.</summary>
    CtrlRecord = 0x0102,

    /// <summary>Control stop packet.</summary>
    CtrlStop = 0x0103,

    /// <summary>Reboots the device.</summary>
    Reboot = 0xFFF0,
}
