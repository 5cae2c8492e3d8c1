namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// Outcome of checking a run of packets.
/// </summary>
internal enum RunCheck
{
    /// <summary>
    /// Good means the run checked out; Incomplete and Wrong are the two failure outcomes.
    /// </summary>
    Good,
    Incomplete,
    Wrong,
}
