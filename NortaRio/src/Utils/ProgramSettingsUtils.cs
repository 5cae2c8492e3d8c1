/*
 * Keeps the process-wide ProgramSettings in a static property and stores it as JSON in
 * settings.json, under a per-user local application data folder named from the white-label company
 * and product. LoadSettings must run before SaveSettings, because LoadSettings sets the file path.
 * The first load creates the folder, and if no file exists it writes default settings and returns.
 */
using NortaRio.Contracts.ProgramSettings;
using NortaRio.Logging;
using Newtonsoft.Json;
using System;
using System.IO;

namespace NortaRio.Utils
{
    public static class ProgramSettingsUtils
    {
        private static string SettingsFile { get; set; }

        public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NortaRio.Resources.WhiteLabel.Company, NortaRio.Resources.WhiteLabel.ProductName);

        public static string TempFolder
        {
            get
            {
                string temp = Path.Combine(SettingsFolder, "temp");
                // CreateDirectory does nothing when the folder already exists, so every access
                // still returns a folder that exists.
                Directory.CreateDirectory(temp);
                return temp;
            }
        }

        public static ProgramSettings Settings { get; set; }

        public static void LoadSettings()
        {
            // The path is worked out only once; later calls re-read the same file.
            if (string.IsNullOrWhiteSpace(SettingsFile))
            {
                SettingsFile = SettingsFolder;
                if (!Directory.Exists(SettingsFile))
                {
                    Directory.CreateDirectory(SettingsFile);
                }
                SettingsFile = Path.Combine(SettingsFile, "settings.json");
                if (!File.Exists(SettingsFile))
                {
                    Settings = new ProgramSettings();
                    SaveSettings();
                    return;
                }
            }
            // FileShare.ReadWrite lets the read go ahead while another handle has the file open
            // for writing.
            try
            {
                using FileStream fs = new(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader sr = new(fs);
                string file = sr.ReadToEnd();

                Settings = JsonConvert.DeserializeObject<ProgramSettings>(file);
            }
            catch (Exception e)
            {
                // Any read or parse failure is logged, and defaults are used so that Settings is
                // not left at its old value.
                LoggingService.GetLogger().Error(e, "Failed to load and parse program settings file");
                Settings = new ProgramSettings();
            }
        }


        public static void SaveSettings()
        {
            // The old file is deleted first, so the new write replaces the whole file.
            if (File.Exists(SettingsFile))
                File.Delete(SettingsFile);
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(Settings));
        }
    }
}
