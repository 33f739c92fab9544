/*
 * Analyzes an audio file by streaming its samples into eight-second segments, getting a chord
 * match and tempo for each, and storing the combined result in a track library. AnalyzeFile builds
 * an AnalysisState and passes its Initialize and ProcessSamples methods to the media loader as
 * callbacks. ProcessSamples calls FlushSegment through OnSegmentFull each time a segment fills.
 * FlushSegment adds time-weighted chord scores, tempos and merged cue points to the shared state,
 * which AnalyzeFile then reduces to the top-scoring chord and a median tempo. Separate helpers
 * check file extensions, shift note names by semitones and format a root and quality as a key
 * string.
 */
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
        // The extension is lower-cased first, so the comparison against the six accepted values
        // ignores case.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (!(extension == AppNames.Strings.ai()) && !(extension == AppNames.Strings.aJ()) && !(extension == AppNames.Strings.aj()) && !(extension == AppNames.Strings.aK()) && !(extension == AppNames.Strings.ak()))
        {
            return extension == AppNames.Strings.aL();
        }
        return true;
    }

    /// <summary>
    /// Returns the library's record unchanged when the file's size and write time match what was
    /// stored; otherwise it decodes the whole file and then adds or replaces the record in the
    /// library.
    /// </summary>
    public static TrackRecord AnalyzeFile(string path, TrackLibrary library, CancellationToken cancellationToken)
    {
        AnalysisState state = new AnalysisState();
        state.CancelToken = cancellationToken;

        FileInfo file = new FileInfo(path);
        TrackRecord cached = library.GetByPath(file.FullName);
        // Cache check: the stored firstSeenTicks must equal the file length and lastPlayedTicks
        // the last write time in ticks, which are the same values written back before the record
        // is saved.
        if (cached != null && cached.firstSeenTicks == file.Length && cached.lastPlayedTicks == file.LastWriteTimeUtc.Ticks)
        {
            return cached;
        }

        state.Result = TrackKeyResultFactory.Create(file.FullName);
        // On re-analysis, fields that decoding cannot produce, such as title, play count and
        // favorite flag, are carried over from the old record.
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
        state.Tempos = new List<double>();
        state.SampleBuffer = new float[8192];
        state.Analyzer = null;
        state.SampleRate = 0;
        state.SamplesInSegment = 0;
        state.TotalSamples = 0L;
        state.LastSamples = 0L;
        state.TotalWeight = 0.0;
        // FlushSegment is reached through this delegate both from ProcessSamples and for the final
        // flush below.
        state.OnSegmentFull = state.FlushSegment;

        // ProcessSamples needs Initialize to have run first, because Initialize sets the sample
        // rate and creates the analyzer that receives the samples.
        MediaLoader.Load(path, state.Initialize, state.ProcessSamples, state.CancelToken);
        // A cancelled load stops here, so no partial result reaches the library.
        state.CancelToken.ThrowIfCancellationRequested();
        // Flushes the final partial segment, which never reached the full eight seconds.
        state.OnSegmentFull();

        // Length in seconds; for example 441000 samples at 44100 Hz give 10.
        state.Result.tempoScore = state.SampleRate > 0 ? state.TotalSamples / (double)state.SampleRate : 0.0;
        if (state.ChordScores.Count > 0)
        {
            // The chord with the highest accumulated score wins; ties go to whichever entry the
            // ordering puts first.
            string key = state.ChordScores.OrderByDescending(entry => entry.Value).First().Key;
            state.Result.album = state.ChordMatches[key].Root;
            state.Result.comment = state.ChordMatches[key].Quality;
            // Share of analyzed time won by the winning chord, capped at 1; for example a score of
            // 6 over a total weight of 16 gives 0.375.
            state.Result.beatOffset = Math.Min(1.0, state.ChordScores[key] / Math.Max(state.TotalWeight, 0.001));
        }

        if (state.Tempos.Count != 0)
        {
            state.Tempos.Sort();
            // Upper median; for four tempos the third smallest is taken.
            state.Result.beatInterval = state.Tempos[state.Tempos.Count / 2];
        }
        // Stored after analysis so the next call's cache check can match this file version.
        state.Result.firstSeenTicks = file.Length;
        state.Result.lastPlayedTicks = file.LastWriteTimeUtc.Ticks;

        library.AddOrUpdate(state.Result);
        return state.Result;
    }

    /// <summary>
    /// Returns null for null, blank or unrecognized input; otherwise the name lying the given
    /// number of semitones away, taken from a twelve-entry table.
    /// </summary>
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
        // Rewrites two substrings into the spelling the parse below expects.
        note = note.Replace(AppNames.Strings.k(), AppNames.Strings.K()).Replace(AppNames.Strings.l(), AppNames.Strings.L());
        // The first letter's position in the note-letter string gives the base index, and a
        // following '#' or 'b' raises or lowers it by one.
        int index = AppNames.Strings.al().IndexOf(char.ToUpperInvariant(note[0]));
        if (index < 0)
        {
            return null;
        }

        if (note.Length > 1 && note[1] == '#')
        {
            index++;
        }

        if (note.Length > 1 && note[1] == 'b')
        {
            index--;
        }
        // Adding 12 to the remainder keeps the index non-negative for any shift; for example 0
        // with -1 gives 11.
        int shifted = ((index + semitones) % 12 + 12) % 12;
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
        // For example index 11 shifted by 3 gives 14 % 12 = 2, the third table entry.
        return noteNames[shifted];
    }

    /// <summary>
    /// Turns a root and quality into a key string. The root's spellings are rewritten in the
    /// opposite direction to TransposeNote, then one of three suffixes is appended, chosen by
    /// matching the quality against two constants. An empty root gives a fixed fallback string.
    /// </summary>
    public static string ConvertKeyNotation(string root, string quality)
    {
        if (string.IsNullOrEmpty(root))
        {
            return AppNames.Strings.b();
        }

        return root.Replace(AppNames.Strings.K(), AppNames.Strings.k()).Replace(AppNames.Strings.L(), AppNames.Strings.l()) + (quality == AppNames.Strings.M() ? AppNames.Strings.aT() : quality == AppNames.Strings.m() ? AppNames.Strings.@as() : AppNames.Strings.aS());
    }

    /// <summary>
    /// Mutable state shared by the loader callbacks for one AnalyzeFile call. LastSamples marks
    /// where the current segment began and TotalSamples where it ends.
    /// </summary>
    private sealed class AnalysisState
    {
        public TrackRecord Result;

        public Dictionary<string, double> ChordScores;

        public Dictionary<string, ChordMatch> ChordMatches;

        public List<double> Tempos;

        public float[] SampleBuffer;

        public TempoAnalyzer Analyzer;

        public int SampleRate;

        public int SamplesInSegment;

        public long TotalSamples;

        public long LastSamples;

        public double TotalWeight;

        public Action OnSegmentFull;

        public CancellationToken CancelToken;

        public AnalysisState()
        {
        }

        public void FlushSegment()
        {
            CancelToken.ThrowIfCancellationRequested();
            // An empty segment or a missing sample rate produces no cue, so the final flush after
            // an exact boundary does nothing.
            if (SamplesInSegment == 0 || SampleRate <= 0)
            {
                return;
            }

            double start = LastSamples / (double)SampleRate;
            double end = TotalSamples / (double)SampleRate;
            ChordMatch match = Analyzer.AnalyzeQuick();
            CuePoint cue = new CuePoint { beginTime = start, endTime = end };
            // A segment with no root still adds a cue, leaving its name, note and weight at their
            // defaults.
            if (match != null)
            {
                if (match.Tempo > 0.0)
                {
                    Tempos.Add(match.Tempo);
                }

                if (!string.IsNullOrEmpty(match.Root))
                {
                    cue.name = match.Root;
                    cue.note = match.Quality;
                    cue.weight = match.Confidence;
                    string key = match.Root + AppNames.Strings.bI() + match.Quality;
                    ChordScores.TryGetValue(key, out double score);
                    // Time-weighted score; low-confidence matches still count at least 0.05 per
                    // second of duration.
                    ChordScores[key] = score + ((end - start) * Math.Max(0.05, match.Confidence));
                    ChordMatches[key] = match;
                    // TotalWeight counts only time that produced a root, so it is the denominator
                    // for the winner's share.
                    TotalWeight += end - start;
                }
            }

            CuePoint lastCue = Result.cuePoints.Count == 0 ? null : Result.cuePoints[Result.cuePoints.Count - 1];
            // Consecutive cues with the same name and note are merged, so a chord held across
            // segments becomes one cue.
            if (lastCue != null && lastCue.name == cue.name && lastCue.note == cue.note)
            {
                double lastDur = lastCue.endTime - lastCue.beginTime;
                double nextDur = cue.endTime - cue.beginTime;
                // Duration-weighted mean: for example 8 s at 0.6 merged with 4 s at 0.9 gives (4.8
                // + 3.6) / 12 = 0.7.
                lastCue.weight = ((lastDur * lastCue.weight) + (nextDur * cue.weight)) / (lastDur + nextDur);
                lastCue.endTime = cue.endTime;
            }
            else
            {
                Result.cuePoints.Add(cue);
            }
            // The analyzer and counters are reset so the next segment starts empty at the current
            // sample position.
            Analyzer.Reset();
            SamplesInSegment = 0;
            LastSamples = TotalSamples;
        }

        public void Initialize(int sampleRate)
        {
            SampleRate = sampleRate;
            Analyzer = new TempoAnalyzer(sampleRate);
        }

        public void ProcessSamples(float[] samples, int count)
        {
            for (int i = 0; i < count;)
            {
                // A segment is eight seconds; chunks never cross that boundary or exceed the
                // 8192-sample buffer.
                int room = SampleRate * 8 - SamplesInSegment;
                // At 44100 Hz a segment holds 352800 samples, so a large block is fed in
                // 8192-sample chunks until the boundary.
                int chunk = Math.Min(Math.Min(count - i, room), SampleBuffer.Length);
                Array.Copy(samples, i, SampleBuffer, 0, chunk);
                Analyzer.Append(SampleBuffer, chunk);
                i += chunk;
                TotalSamples += chunk;
                SamplesInSegment += chunk;
                // Flush fires exactly at the boundary, resetting SamplesInSegment before the next
                // chunk.
                if (SamplesInSegment == SampleRate * 8)
                {
                    OnSegmentFull();
                }
            }
        }
    }
}
