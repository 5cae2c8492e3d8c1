using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Utils
{
    public static class OutputUtils
    {
        /// <summary>
        /// Ensure that even the smallest non-zero value is considered ON to make it appear in timeline.
        /// </summary>
        /// <param name="recording"></param>
        /// <param name="outputIndex"></param>
        public static void ConvertOutputsToDigital(Recording recording, int outputIndex)
        {
            List<int> outputFrames = recording.Frames[outputIndex];
            for (int j = 0; j < outputFrames.Count; j++)
            {
                // Any positive value becomes 0xff; zero and negative values are left unchanged,
                // and the list is edited in place.
                if (outputFrames[j] > 0)
                {
                    outputFrames[j] = 0xff;
                }
            }
        }
    }
}
