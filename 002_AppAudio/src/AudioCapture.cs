using System;

namespace App.Audio {
    internal sealed class AudioCapture : IDisposable {
        public AudioCapture(Action<float[], int, int> onSamples, Action<string> onError, Action onRestart) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void SetSource(string source) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public float[] GetPeaks() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
