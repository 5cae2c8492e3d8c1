using System.Collections.Generic;

namespace NortaRio.Contracts.Audio
{
    /// <summary>
    /// Waveform summary used for display, separate from the raw bytes in Recording.AudioData.
    /// </summary>
    public class AudioData
    {
        public List<AudioPoint>? leftChannel { get; set; }
        public List<AudioPoint>? rightChannel { get; set; }
        public int sampleRate { get; set; }
        public double duration { get; set; }
        /// <summary>
        /// rightChannel is expected only when channels is 2.
        /// </summary>
        public int channels { get; set; } // 1 = Mono, 2 = Stereo
    }

    // This is what each individual "pixel" in the waveform contains
    public class AudioPoint
    {
        public double Peak { get; set; } // Maximum height
        public double Min { get; set; }  // Minimum height (for the bottom half)
        public double RMS { get; set; }  // Average "power" for a thicker core look
        public float Time { get; set; }  // For tracking playhead alignment
    }
}
