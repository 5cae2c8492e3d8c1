using System;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Tools
{
    /// <summary>
    /// The program's DMX channel track to open in the DMX Creator, optionally at a specific variation.
    /// </summary>
    /// <param name="Device">The owning device.</param>
    /// <param name="Recording">The shown recording.</param>
    /// <param name="Variation">Which variation of the recording the DMX tape is for.</param>
    public sealed record DmxTarget(IDeviceProgram Device, RecordingInfo Recording, int Variation = 0)
    {
        /// <summary>
        /// Display name shown if multiple targets exist, e.g. "Audica:PS4 - Sample Song".
        /// </summary>
        public string DisplayName => Variation == 0
            ? $"{Device.FriendlyName} - {Recording.Name}"
            : $"{Device.FriendlyName} - {Recording.Name} - {Data?.VariationLabel ?? Variation.ToString("000")}";

        /// <summary>
        /// The recording and device actual data behind the target, per-variation — the selected tape.
        /// </summary>
        public Recording Data => Device.Recordings.Find(r => r.KnownRecordingId == Recording.KnownRecordingId)?.GetVariation(Variation);

        /// <summary>
        /// Frame rate of this shown device family (used to convert between milliseconds and frames).
        /// </summary>
        public int Fps => Math.Max(1, Device.Hardware.FPS);

        /// <summary>
        /// Allows the record to be listed directly in selection controls, which show the ToString
        /// value.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
