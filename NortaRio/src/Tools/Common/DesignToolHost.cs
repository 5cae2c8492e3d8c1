/*
 * Stands in for the studio as an IToolHost that offers nothing: every property is null, empty or
 * zero, and every method and event does nothing. A tool given this host sees no program, no
 * playhead and no audio or DMX targets.
 */
using System;
using System.Collections.Generic;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using Avalonia.Controls;

namespace NortaRio.Tools.Common
{
    //A host that offers nothing: no owner, no program, no audio or DMX targets, and every request is ignored.
    public sealed class DesignToolHost : IToolHost
    {
        public Window Owner => null;
        public AbyssProgram Program => null;

        /// <summary>
        /// Returns an empty array, so code that loops over the targets runs zero times.
        /// </summary>
        public IReadOnlyList<AudioTarget> AudioTargets => Array.Empty<AudioTarget>();
        public AudioTarget CurrentAudioTarget => null;

        /// <summary>
        /// The empty add and remove accessors throw handlers away, so subscribing never leads to a
        /// call and unsubscribing never fails.
        /// </summary>
        public event Action<string> ProgramChanged { add { } remove { } }

        public double? CursorSeconds => null;
        public event Action<double> CursorMoved { add { } remove { } }
        public void MoveCursor(double seconds)
        {
        }

        public void StopPlayback()
        {
        }

        public void ApplyAudio(AudioTarget target, byte[] mp3, SoundProjectData soundProject = null)
        {
        }

        public IReadOnlyList<DmxTarget> DmxTargets => Array.Empty<DmxTarget>();
        public DmxTarget CurrentDmxTarget => null;

        public event Action<RecordingInfo> RecordingShown { add { } remove { } }
        public void ShowRecording(RecordingInfo recording)
        {
        }
        /// <summary>
        /// Returns 0 for every device and recording, including null ones.
        /// </summary>
        public int VariationShownFor(IDeviceProgram device, RecordingInfo recording) => 0;

        public void DmxChanged(DmxTarget target)
        {
        }

        /// <summary>
        /// Like the other methods here, it ignores the request without checking its arguments.
        /// </summary>
        public void SetRecordingLength(DmxTarget target, int finalFrame)
        {
        }
    }
}
