using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace App.Audio;

internal static class AudioKeyAnalyzer
{
    /// <summary>Whether the file extension is a supported audio format.</summary>
    public static bool IsSupportedAudioFile(string path)
    {
        // Comparison is on the lower-cased extension, so case in file names does not matter.
        string text = Path.GetExtension(path).ToLowerInvariant();
        if (!(text == AppNames.Strings.ai()) && !(text == AppNames.Strings.aJ()) && !(text == AppNames.Strings.aj()) && !(text == AppNames.Strings.aK()) && !(text == AppNames.Strings.ak()))
        {
            return text == AppNames.Strings.aL();
        }
        return true;
    }

    public static TrackRecord AnalyzeFile(string path, TrackLibrary library, CancellationToken cancellationToken)
    {
        AnalysisState state = new AnalysisState();
        state.CancelToken = cancellationToken;

        FileInfo fo = new FileInfo(path);
        TrackRecord cached = library.GetByPath(fo.FullName);
        // Cache hit needs both the file length and last write time to match, stored in the
        // firstSeenTicks and lastPlayedTicks fields.
        if (cached != null && cached.firstSeenTicks == fo.Length && cached.lastPlayedTicks == fo.LastWriteTimeUtc.Ticks)
        {
            return cached;
        }

        state.Result = TrackKeyResultFactory.A(fo.FullName);
        // User-edited fields survive a re-analysis of a changed file.
        if (cached != null)
        {
            state.Result.title = cached.title;
            state.Result.artist = cached.artist;
            state.Result.playCount = cached.playCount;
            state.Result.tempoScale = cached.tempoScale;
            state.Result.isFavorite = cached.isFavorite;
        }

        state.ChordScores = new Dictionary<string, double>();
        state.ChordMatches = new Dictionary<string, ChordMatch>();
        state.Strengths = new List<double>();
        state.SampleBuffer = new float[8192];
        state.Detector = null;
        state.FrameSize = 0;
        state.SamplesInFrame = 0;
        state.TotalSamples = 0L;
        state.LastSamples = 0L;
        state.TotalWeight = 0.0;
        state.OnFrameFull = state.FlushSegment;

        MediaLoader.Load(path, new Action<int>(state.Initialize), new Action<float[], int>(state.ProcessSamples), state.CancelToken);
        state.CancelToken.ThrowIfCancellationRequested();
        // Flushes the final partial segment, which never reached a full eight-frame block.
        state.OnFrameFull();

        // Length in frames; for example 441000 samples with frame size 1024 gives about 430.7.
        state.Result.tempoScore = state.FrameSize > 0 ? state.TotalSamples / (double)state.FrameSize : 0.0;
        if (state.ChordScores.Count > 0)
        {
            string key = state.ChordScores.OrderByDescending(entry => entry.Value).First().Key;
            state.Result.album = state.ChordMatches[key].Root;
            state.Result.comment = state.ChordMatches[key].Quality;
            // Winning chord's share of total weighted time, capped at 1 because confidence is
            // floored at 0.05 rather than 1.
            state.Result.beatOffset = Math.Min(1.0, state.ChordScores[key] / Math.Max(state.TotalWeight, 0.001));
        }

        if (state.Strengths.Count != 0)
        {
            state.Strengths.Sort();
            // Upper median; for four strengths the third smallest is taken.
            state.Result.beatInterval = state.Strengths[state.Strengths.Count / 2];
        }
        state.Result.firstSeenTicks = fo.Length;
        state.Result.lastPlayedTicks = fo.LastWriteTimeUtc.Ticks;

        library.AddOrUpdate(state.Result);
        return state.Result;
    }

    public static string TransposeNote(string note, int semitones)
    {
        if (string.IsNullOrEmpty(note))
        {
            return null;
        }

        note = note.Trim();
        if (note.Length == 0)
        {
            return null;
        }
        note = note.Replace(AppNames.Strings.k(), AppNames.Strings.K()).Replace(AppNames.Strings.l(), AppNames.Strings.L());
        int num = AppNames.Strings.al().IndexOf(char.ToUpperInvariant(note[0]));
        if (num < 0)
        {
            return null;
        }

        if (note.Length > 1 && note[1] == '#')
        {
            num++;
        }

        if (note.Length > 1 && note[1] == 'b')
        {
            num--;
        }
        // Adding 12 to the remainder keeps the index non-negative for any shift; for example 0
        // with -1 gives 11.
        int num2 = ((num + semitones) % 12 + 12) % 12;
        string[] noteNames = new string[]
        {
            AppNames.Strings.aM(),
            AppNames.Strings.am(),
            AppNames.Strings.aN(),
            AppNames.Strings.an(),
            AppNames.Strings.aO(),
            AppNames.Strings.ao(),
            AppNames.Strings.aP(),
            AppNames.Strings.ap(),
            AppNames.Strings.aQ(),
            AppNames.Strings.aq(),
            AppNames.Strings.aR(),
            AppNames.Strings.ar()
        };
        return noteNames[num2];
    }

    public static string ConvertKeyNotation(string root, string quality)
    {
        if (string.IsNullOrEmpty(root))
        {
            return AppNames.Strings.b();
        }

        // Reverses the replacement done in TransposeNote before appending the quality suffix.
        return root.Replace(AppNames.Strings.K(), AppNames.Strings.k()).Replace(AppNames.Strings.L(), AppNames.Strings.l()) + (quality == AppNames.Strings.M() ? AppNames.Strings.aT() : quality == AppNames.Strings.m() ? AppNames.Strings.@as() : AppNames.Strings.aS());
    }

    private sealed class AnalysisState
    {
        public TrackRecord Result;

        public Dictionary<string, double> ChordScores;

        public Dictionary<string, ChordMatch> ChordMatches;

        public List<double> Strengths;

        public float[] SampleBuffer;

        public TempoAnalyzer Detector;

        public int FrameSize;

        public int SamplesInFrame;

        public long TotalSamples;

        public long LastSamples;

        public double TotalWeight;

        public Action OnFrameFull;

        public CancellationToken CancelToken;

        public AnalysisState()
        {
        }

        public void FlushSegment()
        {
            CancelToken.ThrowIfCancellationRequested();
            // Nothing to score before Initialize or after an exact-boundary flush.
            if (SamplesInFrame == 0 || FrameSize <= 0)
            {
                return;
            }

            double num = LastSamples / (double)FrameSize;
            double num2 = TotalSamples / (double)FrameSize;
            ChordMatch match = Detector.AnalyzeQuick();
            CuePoint obj = new CuePoint { beginTime = num, endTime = num2 };
            if (match != null)
            {
                if (match.Strength > 0.0)
                {
                    Strengths.Add(match.Strength);
                }

                if (!string.IsNullOrEmpty(match.Root))
                {
                    obj.name = match.Root;
                    obj.note = match.Quality;
                    obj.weight = match.Confidence;
                    string key = match.Root + AppNames.Strings.bI() + match.Quality;
                    ChordScores.TryGetValue(key, out double val);
                    // Time-weighted score; low-confidence matches still count at least 0.05 per
                    // frame of duration.
                    ChordScores[key] = val + ((num2 - num) * Math.Max(0.05, match.Confidence));
                    ChordMatches[key] = match;
                    TotalWeight += num2 - num;
                }
            }

            CuePoint lastObj = Result.cuePoints.Count == 0 ? null : Result.cuePoints[Result.cuePoints.Count - 1];
            // Adjacent segments with the same chord are merged, weight becoming the
            // duration-weighted mean.
            if (lastObj != null && lastObj.name == obj.name && lastObj.note == obj.note)
            {
                double lastDur = lastObj.endTime - lastObj.beginTime;
                double nextDur = obj.endTime - obj.beginTime;
                lastObj.weight = ((lastDur * lastObj.weight) + (nextDur * obj.weight)) / (lastDur + nextDur);
                lastObj.endTime = obj.endTime;
            }
            else
            {
                Result.cuePoints.Add(obj);
            }
            Detector.Reset();
            SamplesInFrame = 0;
            LastSamples = TotalSamples;
        }

        public void Initialize(int frameSize)
        {
            FrameSize = frameSize;
            Detector = new TempoAnalyzer(frameSize);
        }

        public void ProcessSamples(float[] samples, int count)
        {
            for (int i = 0; i < count;)
            {
                // A segment is eight frames; chunks never cross that boundary or exceed the
                // 8192-sample buffer.
                int num = FrameSize * 8 - SamplesInFrame;
                int num2 = Math.Min(Math.Min(count - i, num), SampleBuffer.Length);
                Array.Copy(samples, i, SampleBuffer, 0, num2);
                Detector.Append(SampleBuffer, num2);
                i += num2;
                TotalSamples += num2;
                SamplesInFrame += num2;
                // Flush fires exactly at the boundary, resetting SamplesInFrame before the next
                // chunk.
                if (SamplesInFrame == FrameSize * 8)
                {
                    OnFrameFull();
                }
            }
        }
    }
}
