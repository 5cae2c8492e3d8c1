/*
 * Lists the kinds of signal an output can carry: Digital, Analog or Unknown.
 */
namespace NortaRio.Contracts.Devices.Outputs
{
    public enum OutputType
    {
        Digital,
        Analog,
        Unknown
    }
}
