using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Audio {
    /// <summary>
    /// A second estimate of the key, run off the UI thread one request at a time. Without an
    /// analysis of its own it uses TempoAnalyzer's quick analysis.
    /// </summary>
    internal sealed class Recognizer : IDisposable {
        private readonly Func<float[], int, ChordMatch> analyze;
        private Task<ChordRange> running;
        private bool disposed;
        private string lastResult = "none yet";
        public Recognizer(Func<float[], int, ChordMatch> analyze) { this.analyze = analyze ?? AnalyzeQuick; }
        public bool IsAvailable() { return !disposed && (running == null || running.IsCompleted); }
        /// <summary>
        /// StartChord is the root and EndChord the mode; the times span the samples. Null when no
        /// key is found.
        /// </summary>
        public Task<ChordRange> RecognizeAsync(float[] samples, int sampleRate, CancellationToken token) {
            running = Task.Run(() => {
                token.ThrowIfCancellationRequested();
                var match = analyze(samples, sampleRate);
                token.ThrowIfCancellationRequested();
                if (match == null || string.IsNullOrEmpty(match.Root)) {
                    lastResult = "no key";
                    return null;
                }
                lastResult = match.Root + " " + match.Quality;
                return new ChordRange { StartChord = match.Root, EndChord = match.Quality, StartTime = 0, EndTime = samples.Length / (double)sampleRate };
            }, token);
            return running;
        }
        public string Status() { return "recognizer " + (disposed ? "closed" : IsAvailable() ? "idle" : "running") + ", last: " + lastResult; }
        public void Dispose() { disposed = true; }
        private static ChordMatch AnalyzeQuick(float[] samples, int sampleRate) {
            var analyzer = new TempoAnalyzer(sampleRate);
            analyzer.Append(samples, samples.Length);
            return analyzer.AnalyzeQuick();
        }
    }
}
