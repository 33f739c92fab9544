namespace Automation {
    /// <summary>
    /// The current media session: who plays (Name), what (Track), the player that plays it
    /// (Source) and whether it plays or is paused.
    /// </summary>
    internal sealed class StationInfo {
        public string Name { get; set; }
        public string Track { get; set; }
        public string Source { get; set; }
        public bool IsPlaying { get; set; }
    }
}
