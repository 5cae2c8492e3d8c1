using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Audio;

namespace NortaRio.Tools
{
    /// <summary>
    /// Identifies one audio variation of a recording on a device.
    /// </summary>
    public sealed record AudioTarget(IDeviceProgram Device, RecordingInfo Recording, int Variation = 0)
    {
        /// <summary>
        /// Variation 0 is the base recording and has no suffix; others use their label or a
        /// zero-padded number such as "007".
        /// </summary>
        public string DisplayName => Variation == 0
            ? $"{Device.FriendlyName} - {Recording.Name}"
            : $"{Device.FriendlyName} - {Recording.Name} - {Data?.VariationLabel ?? Variation.ToString("000")}";

        /// <summary>
        /// Looked up by id on every access, so it follows changes to the device's recordings; null
        /// if the recording is gone.
        /// </summary>
        public Recording Data => Device.Recordings.Find(r => r.KnownRecordingId == Recording.KnownRecordingId)?.GetVariation(Variation);

        public bool HasAudio => Data?.AudioData is { Length: > 0 };

        /// <summary>
        /// Sound authoring for this variation, when it was made for exactly this data.
        /// </summary>
        public SoundProjectData SoundProject => Data is { SoundProject: { } project } recording && project.Describes(recording.AudioData) ? project : null;

        public double ProgramSeconds
        {
            get
            {
                Recording recording = Data;
                // Zero when the recording is missing or the FPS is not positive, avoiding a divide
                // by zero.
                if (recording != null && Device.Hardware.FPS > 0)
                {
                    return (double)recording.FinalFrame / Device.Hardware.FPS;
                }
                return 0;
            }
        }

        public override string ToString() => DisplayName;
    }
}
