namespace NortaRio.Bridge.Protocol;

/// <summary>
/// Status of a bridge wrapper reply.
/// </summary>
public enum WrapperStatus : byte
{
    /// <summary>
    /// Ok is 0; every nonzero value reports a failure.
    /// </summary>
    Ok = 0,
    BadCrc = 1,
    BadLength = 2,
    UnknownType = 3,
    Failed = 4,
}
