/*
 * Holds what is recorded about a crash: the time, the opened program path, the exception text and
 * machine details.
 */
using System;

namespace NortaRio.Contracts.Logging
{
    public class CrashReport
    {
        /// <summary>
        /// The initializer runs for both constructors, so Time is the local time at which the
        /// report object was built.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public string? OpenedProgram { get; set; }
        public string? Exception { get; set; }
        public string? MachineData { get; set; }

        public CrashReport() { }

        public CrashReport(string programPath, Exception e, string machineData) {
            OpenedProgram = programPath;
            Exception = e.ToString();
            MachineData = machineData;
        }
    }
}
