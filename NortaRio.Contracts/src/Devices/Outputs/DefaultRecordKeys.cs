namespace NortaRio.Contracts.Devices.Outputs;

/// <summary>
/// The starting keys for outputs assigned in playback order: the digit row, then the top letter row.
/// </summary>
public static class DefaultRecordKeys
{
    /// <summary>
    /// The keys in the order outputs are assigned: D1 to D0 down the digit row, then the top row letters.
    /// </summary>
    public static readonly string[] InOrder = ["D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8", "D9", "D0",
        "Q", "W", "E", "T", "Y", "U", "I", "O", "P"];

    /// <summary>
    /// Gives each of an export's outputs its starting key in playback order, as far as there are keys.
    /// </summary>
    public static void AssignTo(List<OutputInfo> outputs)
    {
        // Outputs beyond the nineteen keys keep whatever key they already had, and fewer outputs
        // simply leave later keys unused.
        for (var i = 0; i < outputs.Count && i < InOrder.Length; i++)
            outputs[i].RecordKey = InOrder[i];
    }
}
