// Stand-in for the OS media sessions (on Windows the system media transport controls session
// manager). The current session is read, at each request, from the text file named by the
// environment variable STUB_NOW_PLAYING: line 1 the artist, line 2 the title, line 3 the id of the
// app that plays, line 4 "playing" or "paused". No file (or the variable unset): no session.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Automation {
    internal sealed class MediaSession {
        public string Artist;
        public string Title;
        public string SourceAppUserModelId;
        public bool IsPlaying;

        /// <summary>
        /// The current session, or null when there is none.
        /// </summary>
        public static Task<MediaSession> GetCurrentAsync() {
            var path = Environment.GetEnvironmentVariable("STUB_NOW_PLAYING");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Task.FromResult<MediaSession>(null);
            var lines = File.ReadAllLines(path);
            return Task.FromResult(new MediaSession { Artist = lines[0], Title = lines[1], SourceAppUserModelId = lines[2], IsPlaying = lines[3].Trim() == "playing" });
        }
    }
}
