using System;
using System.Linq;

namespace App.Audio {
    /// <summary>
    /// Decides from the 8 s and 16 s analyses, the recognizer and the recent peak levels whether
    /// the shown key should change. A new key must be agreed on by all the evidence on two refines
    /// in a row.
    /// </summary>
    internal sealed class NoteDetector {
        private ChordEvent shown;
        private string candidateRoot;
        private string candidateMode;
        public void Reset(ChordEvent shown, double seconds) {
            this.shown = shown;
            candidateRoot = candidateMode = null;
        }
        public ChordEvent Refine(ChordMatch shortMatch, ChordMatch longMatch, ChordRange recognized, bool useRecognizer, double seconds, float[] peaks) {
            // The same silence level as the capture's signal check.
            var hasSound = peaks != null && peaks.Any(peak => Math.Abs(peak) > .002f);
            var root = shortMatch?.Root;
            var mode = shortMatch?.Quality;
            var agreed = hasSound && !string.IsNullOrEmpty(root) && longMatch != null && longMatch.Root == root && longMatch.Quality == mode
                && (!useRecognizer || recognized != null && recognized.StartChord == root && recognized.EndChord == mode)
                && (shown == null || shown.Root != root || shown.Mode != mode);
            if (!agreed) {
                candidateRoot = candidateMode = null;
                return null;
            }
            // The first agreement is only remembered; the key changes when the next refine agrees
            // on it too.
            if (candidateRoot != root || candidateMode != mode) {
                candidateRoot = root;
                candidateMode = mode;
                return null;
            }
            candidateRoot = candidateMode = null;
            shown = new ChordEvent {
                Root = root,
                Mode = mode,
                Title = "Refined key",
                Detail = useRecognizer ? "8 s, 16 s and recognizer agree" : "8 s and 16 s agree",
                Strength = Math.Min(shortMatch.Confidence, longMatch.Confidence)
            };
            return shown;
        }
    }
}
