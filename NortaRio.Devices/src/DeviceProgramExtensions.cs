/*
 * Typed get and set access to a device program's DeviceConfig list by key. Each getter narrows the
 * list to one config type, takes the first entry with a matching key and returns its value, or the
 * caller's default when there is none. Each setter changes that same first match and does nothing
 * otherwise, so a setter never adds an entry. A key held by an entry of another config type is
 * invisible to the wrong accessor.
 */
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using System.Linq;

namespace NortaRio.Devices
{
    public static class DeviceProgramExtensions
    {
        #region Fetch Config

        public static bool GetBoolConfig(this IDeviceProgram program, string key, bool defaultValue = false)
        {
            // Filtering by type first means a BoolConfig and a SliderConfig may share a key
            // without clashing; with duplicate keys of one type, only the first is ever read.
            var setting = program.DeviceConfig.OfType<BoolConfig>().FirstOrDefault(x => x.Key == key);
            if (setting == null)
                return defaultValue;

            return setting.Value;
        }
        /// <summary>
        /// An unknown key is ignored silently, so the entry must already exist, for example one
        /// cloned from the hardware's AvailableDeviceConfig in CreateNewProgram.
        /// </summary>
        public static void SetBoolConfig(this IDeviceProgram program, string key, bool value)
        {
            var setting = program.DeviceConfig.OfType<BoolConfig>().FirstOrDefault(x => x.Key == key);
            if (setting != null)
                setting.Value = value;
        }

        public static int GetSliderConfig(this IDeviceProgram program, string key, int defaultValue = 0)
        {
            var setting = program.DeviceConfig.OfType<SliderConfig>().FirstOrDefault(x => x.Key == key);
            if (setting == null)
                return defaultValue;

            return setting.Value;
        }
        public static void SetSliderConfig(this IDeviceProgram program, string key, int value)
        {
            var setting = program.DeviceConfig.OfType<SliderConfig>().FirstOrDefault(x => x.Key == key);
            if (setting != null)
                setting.Value = value;
        }

        /// <summary>
        /// Returns the stored int value of the drop-down entry.
        /// </summary>
        public static int GetDropDownConfig(this IDeviceProgram program, string key, int defaultValue = 0)
        {
            var setting = program.DeviceConfig.OfType<DropDownConfig>().FirstOrDefault(x => x.Key == key);
            if (setting == null)
                return defaultValue;

            return setting.Value;
        }
        public static void SetDropDownConfig(this IDeviceProgram program, string key, int value)
        {
            var setting = program.DeviceConfig.OfType<DropDownConfig>().FirstOrDefault(x => x.Key == key);
            if (setting != null)
                setting.Value = value;
        }
        #endregion
    }
}
