namespace NortaRio.Contracts.Devices.Inputs
{
    /// <summary>
    /// Rendering will do its best to try to handle the input
    /// Only supports digital for time-being
    /// </summary>
    public enum InputType
    {
        //These are all possible outcomes of what the device can do with the input
        Ambient,
        Physical,
        Unknown,
    }

}
