/*
 * Holds fixed integer identifiers for three hardware models as compile-time constants.
 */
namespace NortaRio.Contracts
{
    public static class KnownHardwareIDs
    {
        public const int AamonQuadro = 410;
        public const int AamonDuo = 210;
        public const int AamonOcto = 800;
    }
}
