// Stand-in for the OS audio loopback capture (on Windows WASAPI loopback capture of the output
// device, or process loopback capture of one process). What the computer plays here is the audio
// file named by the environment variable STUB_AUDIO_IN, decoded through MediaLoader and looped,
// handed on in 10 ms blocks as fast as it plays; silence at 48000 Hz stereo when it is unset. Every
// process plays that same output here, so a tap on one process hears it too. A file that cannot be
// read throws.
using System;
using System.Diagnostics;
using System.Threading;

namespace App.Audio {
    internal static class LoopbackCapture {
        /// <summary>
        /// Taps the process processId (0: the whole output) until the token is cancelled, which
        /// throws OperationCanceledException: onBlock(interleaved samples, frames, channels, rate).
        /// </summary>
        public static void Run(int processId, Action<float[], int, int, int> onBlock, CancellationToken token) {
            var clock = Stopwatch.StartNew();
            var played = 0.0;
            void Deliver(float[] samples, int frames, int channels, int rate) {
                // A block is handed on once it has played.
                played += (double)frames / rate;
                var wait = played - clock.Elapsed.TotalSeconds;
                if (wait > 0) token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
                token.ThrowIfCancellationRequested();
                onBlock(samples, frames, channels, rate);
            }
            var path = Environment.GetEnvironmentVariable("STUB_AUDIO_IN");
            if (string.IsNullOrEmpty(path)) {
                var silence = new float[480 * 2];
                while (true) Deliver(silence, 480, 2, 48000);
            }
            int sampleRate = 0, channelCount = 0;
            var block = new float[0];
            while (true) {
                MediaLoader.Load(path, (rate, channels) => {
                    sampleRate = rate;
                    channelCount = channels;
                    block = new float[rate / 100 * channels];
                }, (samples, frames) => {
                    for (var offset = 0; offset < frames; offset += sampleRate / 100) {
                        var count = Math.Min(sampleRate / 100, frames - offset);
                        Array.Copy(samples, offset * channelCount, block, 0, count * channelCount);
                        Deliver(block, count, channelCount, sampleRate);
                    }
                }, token);
            }
        }
    }
}
