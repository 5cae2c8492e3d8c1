using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using Avalonia.Controls;
using System;
using System.Collections.Generic;

//Lets tools inside the Devices Studio window ask for things from the open device.
namespace NortaRio.Tools.Common
{
    public interface IToolHost
    {
        Window Owner { get; }
        //The open device and its file name + snapshot of the archive, or null when nothing is loaded
        AbyssProgram Program { get; }
        event Action<string> ProgramChanged;
        IReadOnlyList<AudioTarget> AudioTargets { get; }
        AudioTarget CurrentAudioTarget { get; }
        //The playhead in seconds in the audio/DMX timeline, or null when that timeline is private to the tool
        double? CursorSeconds { get; }
        event Action<double> CursorMoved;
        void MoveCursor(double seconds);
        //Stops the shared timeline and rewinds it to 0, on device switch
        void StopPlayback();
        void ApplyAudio(AudioTarget target, byte[] mp3, SoundProjectData soundProject = null);
        IReadOnlyList<DmxTarget> DmxTargets { get; }
        DmxTarget CurrentDmxTarget { get; }
        event Action<RecordingInfo> RecordingShown;
        void ShowRecording(RecordingInfo recording);
        /// <summary>
        /// A variation index for the given recording on the given device.
        /// </summary>
        int VariationShownFor(IDeviceProgram device, RecordingInfo recording);

        //tell the studio a preview edit happened,
        //so it can refresh on demand. No-op when no studio owns the show.
        void DmxChanged(DmxTarget target);

        //length in frames for one slot; only used when a variation begins a take
        void SetRecordingLength(DmxTarget target, int finalFrame);
    }
}
