/*
 * Plain record of a span from a start chord to an end chord, with times.
 */
namespace App.Audio {
    internal sealed class ChordRange {
        public string StartChord;
        public string EndChord;
        public double StartTime;
        public double EndTime;
    }
}
