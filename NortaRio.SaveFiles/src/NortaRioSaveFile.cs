/*
 * Header fields every save file shares: schema version, NortaRio version string, creation time and
 * save time.
 */
using System;

namespace NortaRio.SaveFiles
{
    public class NortaRioSaveFile
    {
        /// <summary>
        /// Each new instance takes the static CURRENT_SCHEMA_VERSION; a value read from a file
        /// replaces it.
        /// </summary>
        public int SchemaVersion { get; set; } = CURRENT_SCHEMA_VERSION;
        public string? NortaRioVersion { get; set; } = null;
        public DateTime CreationTime { get; set; }
        public DateTime SaveDate { get; set; }

        public static int CURRENT_SCHEMA_VERSION = 1;
    }
}
