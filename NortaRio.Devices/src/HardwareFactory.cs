/*
 * Maps a known hardware id, or a model number a device reports, to a new device object with its
 * DeviceId set. GetHardware switches on three fixed ids. GetHardwareByModelNumber instead creates
 * each type in AvailableHardware in list order and returns the first whose ModelNumber matches, so
 * every probe builds a fresh object. Both return null when nothing matches.
 */
using NortaRio.Contracts.Devices;
using NortaRio.Devices.Hardware;
using System;
using System.Collections.Generic;

namespace NortaRio.Devices
{
    public static class HardwareFactory
    {
        public static IAbyssDevice? GetHardware(int knownHardwareId, string deviceId)
        {
            switch (knownHardwareId)
            {
                case 410:
                    return new PC410() { DeviceId = deviceId };

                case 210:
                    return new PC210() { DeviceId = deviceId };

                case 800:
                    return new PC800() { DeviceId = deviceId };
            }

            // ParseProgram treats this null as an unknown device, skips it and adds a warning.
            return null;
        }

        /// <summary>
        /// The hardware whose ModelNumber a device reports over the bus, or null when none matches.
        /// </summary>
        public static IAbyssDevice? GetHardwareByModelNumber(int modelNumber, string deviceId)
        {
            foreach (var (_, type) in AvailableHardware)
            {
                // Activator needs a public parameterless constructor on every listed type, or it
                // throws.
                var hardware = (IAbyssDevice)Activator.CreateInstance(type)!;
                if (hardware.ModelNumber == modelNumber)
                {
                    hardware.DeviceId = deviceId;
                    return hardware;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the Type of each pair is read by GetHardwareByModelNumber. The list order decides
        /// which type wins if two report the same model number.
        /// </summary>
        public static List<ValueTuple<int, Type>> AvailableHardware = new List<ValueTuple<int, Type>>()
        {
            new ValueTuple<int, Type>(800, typeof(PC800)),
            new ValueTuple<int, Type>(410, typeof(PC410)),
            new ValueTuple<int, Type>(210, typeof(PC210))
        };
    }
}
