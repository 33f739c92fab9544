// Stands in for the OS volume mixer: the master volume of the default render endpoint, read and set
// as IAudioEndpointVolume's scalar level (0 to 1). Held in memory, starting at 1. A level outside
// 0 to 1 is refused as the real call refuses it (E_INVALIDARG, an ArgumentException in .NET).
using System;

namespace App.Audio {
    internal static class AudioEndpointVolume {
        private static float level = 1f;

        internal static float GetMasterVolumeLevelScalar() {
            return level;
        }

        internal static void SetMasterVolumeLevelScalar(float value) {
            if (value < 0f || value > 1f) throw new ArgumentException();
            level = value;
        }
    }
}
