using System;
using System.Threading.Tasks;

namespace Automation {
    /// <summary>
    /// Reads the current media session. LastStatus says why the last lookup found none: null when
    /// there was simply no session, the error's message when the lookup failed.
    /// </summary>
    internal static class StationLookup {
        private static string lastStatus;
        public static async Task<StationInfo> FetchCurrent() {
            try {
                var session = await MediaSession.GetCurrentAsync();
                lastStatus = null;
                return session == null ? null : new StationInfo { Name = session.Artist, Track = session.Title, Source = session.SourceAppUserModelId, IsPlaying = session.IsPlaying };
            } catch (Exception e) {
                lastStatus = e.Message;
                return null;
            }
        }
        public static string LastStatus() { return lastStatus; }
    }
}
