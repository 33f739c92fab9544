using System;
using System.Threading.Tasks;

namespace App.Audio {
    /// <summary>
    /// Reads and sets the system's master volume. The mixer answers at once, so the tasks come
    /// back already completed. A mixer failure comes back as a state carrying its message; each
    /// result is logged.
    /// </summary>
    internal sealed class VolumeAdapter : IAsyncSource {
        public Task<VolumeState> Fetch() { return Task.FromResult(Exchange(null)); }
        public Task<VolumeState> Fetch(double value) { return Task.FromResult(Exchange(value)); }
        /// <summary>
        /// After a set, the level is read back, so the state holds what the mixer then reports.
        /// </summary>
        private static VolumeState Exchange(double? value) {
            VolumeState state;
            try {
                if (value != null) AudioEndpointVolume.SetMasterVolumeLevelScalar((float)value.Value);
                state = new VolumeState { Value = AudioEndpointVolume.GetMasterVolumeLevelScalar() };
            } catch (Exception e) {
                state = new VolumeState { ErrorMessage = e.Message };
            }
            DiagnosticLog.WriteStatus("volume", state);
            return state;
        }
    }
}
