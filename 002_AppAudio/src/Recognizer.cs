using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Audio {
    internal sealed class Recognizer : IDisposable {
        public Recognizer(Func<float[], int, ChordMatch> analyze) { }
        public bool IsAvailable() { throw new NotImplementedException(); }
        public Task<ChordRange> RecognizeAsync(float[] samples, int sampleRate, CancellationToken token) { throw new NotImplementedException(); }
        public string Status() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
