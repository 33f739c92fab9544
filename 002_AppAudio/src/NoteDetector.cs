using System;

namespace App.Audio {
    internal sealed class NoteDetector {
        public void Reset(ChordEvent shown, double seconds) { throw new NotImplementedException(); }
        public ChordEvent Refine(ChordMatch shortMatch, ChordMatch longMatch, ChordRange recognized, bool useRecognizer, double seconds, float[] peaks) { throw new NotImplementedException(); }
    }
}
