using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace App.Audio {
    /// <summary>
    /// Taps what the computer plays, the whole output or the player named by the source, on a
    /// capture thread that hands each block on mixed to mono. A failure ends the thread and is
    /// reported once through onError.
    /// </summary>
    internal sealed class AudioCapture : IDisposable {
        private readonly object sync = new object();
        private readonly Queue<float> peaks = new Queue<float>();
        private readonly Action<float[], int, int> onSamples;
        private readonly Action<string> onError;
        private readonly Action onRestart;
        private string source;
        private Thread thread;
        private CancellationTokenSource stop;
        public AudioCapture(Action<float[], int, int> onSamples, Action<string> onError, Action onRestart) {
            this.onSamples = onSamples;
            this.onError = onError;
            this.onRestart = onRestart;
        }
        public void Start() {
            stop = new CancellationTokenSource();
            var token = stop.Token;
            var target = source;
            thread = new Thread(() => Run(target, token)) { IsBackground = true };
            thread.Start();
        }
        /// <summary>
        /// Before Start this only picks the source. A change while started restarts the stream, and
        /// onRestart starts the window again.
        /// </summary>
        public void SetSource(string value) {
            if (string.Equals(source, value, StringComparison.OrdinalIgnoreCase)) return;
            source = value;
            if (thread == null) return;
            Stop();
            onRestart();
            Start();
        }
        public void Reset() {
            lock (sync) peaks.Clear();
        }
        public float[] GetPeaks() {
            lock (sync) return peaks.ToArray();
        }
        public void Dispose() {
            if (thread != null) Stop();
        }
        private void Stop() {
            stop.Cancel();
            thread.Join();
            stop.Dispose();
            thread = null;
        }
        private void Run(string target, CancellationToken token) {
            var mono = new float[0];
            try {
                LoopbackCapture.Run(FindProcessId(target), (samples, frames, channels, rate) => {
                    mono = MediaLoader.MixToMono(samples, frames, channels, mono);
                    var peak = 0f;
                    for (var frame = 0; frame < frames; frame++) peak = Math.Max(peak, Math.Abs(mono[frame]));
                    lock (sync) {
                        // About the last 5 s of the 10 ms blocks the capture delivers.
                        peaks.Enqueue(peak);
                        if (peaks.Count > 500) peaks.Dequeue();
                    }
                    onSamples(mono, frames, rate);
                }, token);
            } catch (Exception e) {
                // A stop ends the stream through the token and is no error.
                if (!token.IsCancellationRequested) onError(e.Message);
            }
        }
        /// <summary>
        /// The source names the player, e.g. "player.exe". A player that is not running gives 0, the
        /// whole output.
        /// </summary>
        private static int FindProcessId(string target) {
            if (string.IsNullOrEmpty(target)) return 0;
            var name = target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? target.Substring(0, target.Length - 4) : target;
            var processes = Process.GetProcessesByName(name);
            if (processes.Length == 0) return 0;
            DiagnosticLog.LogProcessChange(processes[0]);
            var id = processes[0].Id;
            foreach (var process in processes) process.Dispose();
            return id;
        }
    }
}
