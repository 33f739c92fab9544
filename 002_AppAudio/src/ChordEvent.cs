/*
 * Plain result record for one chord decision: chord, display text, status flags and a strength.
 */
namespace App.Audio {
    internal sealed class ChordEvent {
        public string Root;
        public string Mode;
        public string Title;
        public string Detail;
        public bool IsProvisional;
        public bool IsAlternative;
        public bool IsEmpty;
        public double Strength;
    }
}
