/*
 * Builds WAV fixtures from summed sines and runs AudioKeyAnalyzer, TrackLibrary and MediaLoader
 * over them. The tests check the found cues and length, the stored record and how it survives a
 * re-analysis, both MediaLoader layouts, and the rejection of files that are not audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Audio;
using Xunit;

public class TrackLibraryTests
{
    private static readonly double[] CMajor = { 130.81, 261.63, 329.63, 392.00 };
    private static readonly double[] FMajor = { 174.61, 220.00, 261.63, 349.23 };
    private static readonly double[] GMajor = { 98.00, 196.00, 246.94, 293.66 };

    /// <summary>Mono samples of the chords, each a sum of sines held for the given seconds.</summary>
    internal static float[] Chords(int rate, double seconds, params double[][] chords)
    {
        var length = (int)(rate * seconds);
        var samples = new float[length * chords.Length];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (float)chords[i / length].Sum(f => 0.2 * Math.Sin(2 * Math.PI * f * i / rate));
        return samples;
    }

    /// <summary>Writes interleaved samples as a 16-bit PCM or 32-bit float WAV.</summary>
    internal static void WriteWav(string path, int rate, int channels, float[] samples, bool asFloat = false)
    {
        var bytesPerSample = asFloat ? 4 : 2;
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write("RIFF".ToCharArray());
            // RIFF size is 36 header bytes after the size field plus the data bytes.
            writer.Write(36 + samples.Length * bytesPerSample);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)(asFloat ? 3 : 1));
            writer.Write((short)channels);
            writer.Write(rate);
            // Byte rate is rate × channels × bytes per sample, for example 48000 × 2 × 2 = 192000
            // for 16-bit stereo.
            writer.Write(rate * channels * bytesPerSample);
            writer.Write((short)(channels * bytesPerSample));
            writer.Write((short)(bytesPerSample * 8));
            writer.Write("data".ToCharArray());
            writer.Write(samples.Length * bytesPerSample);
            foreach (var sample in samples)
            {
                if (asFloat) writer.Write(sample);
                else writer.Write((short)(sample * 32767));
            }
        }
    }

    private static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void AnalyzeFileFindsKeyChordsAndLengthAndKeepsTheRecord()
    {
        var folder = TempFolder();
        var file = Path.Combine(folder, "song.wav");
        // The settings folder does not exist yet, and a new library instance must still read the
        // record back.
        var libraryPath = Path.Combine(folder, "settings", "tracks.xml");
        // Three 8-second chords give 24 seconds, with cue ends expected at 8, 16 and 24.
        WriteWav(file, 44100, 1, Chords(44100, 8, CMajor, FMajor, GMajor));

        var record = AudioKeyAnalyzer.AnalyzeFile(file, new TrackLibrary(libraryPath), CancellationToken.None);

        Assert.False(string.IsNullOrEmpty(record.album));
        Assert.False(string.IsNullOrEmpty(record.comment));
        Assert.Equal(24, record.tempoScore, 3);
        Assert.Equal(new[] { 8.0, 16.0, 24.0 }, record.cuePoints.Select(cue => Math.Round(cue.endTime, 3)));
        Assert.Equal(3, record.cuePoints.Select(cue => cue.name).Where(name => !string.IsNullOrEmpty(name)).Distinct().Count());
        Assert.Contains(record.album, record.cuePoints.Select(cue => cue.name));
        var stored = new TrackLibrary(libraryPath).GetByPath(Path.GetFullPath(file));
        Assert.Equal(record.album, stored.album);
        Assert.Equal(record.comment, stored.comment);
        Assert.Equal(record.cuePoints.Select(cue => cue.name + cue.note + cue.endTime), stored.cuePoints.Select(cue => cue.name + cue.note + cue.endTime));
    }

    [Fact]
    public void AnalyzeFileKeepsTheRecordOfAnUnchangedFileAndTheUserFieldsOfAChangedOne()
    {
        var folder = TempFolder();
        var file = Path.Combine(folder, "song.wav");
        var libraryPath = Path.Combine(folder, "tracks.xml");
        // A library file with content that is not a library must still load.
        File.WriteAllText(libraryPath, "not a library");
        var library = new TrackLibrary(libraryPath);
        WriteWav(file, 44100, 1, Chords(44100, 4, CMajor));
        var first = AudioKeyAnalyzer.AnalyzeFile(file, library, CancellationToken.None);
        first.title = "Title";
        first.artist = "Artist";
        first.playCount = 3;
        first.tempoScale = 1.5;
        first.isFavorite = true;
        library.AddOrUpdate(first);
        // Analyzing an unchanged file again returns the very same record.
        Assert.Same(first, AudioKeyAnalyzer.AnalyzeFile(file, library, CancellationToken.None));
        // FindTrack matches after trimming and ignoring case.
        Assert.Equal(3, new TrackLibrary(libraryPath).FindTrack(" artist ", "TITLE ").playCount);

        // Changing the file's content makes the analyzer build a new record that still carries the
        // user's fields.
        WriteWav(file, 44100, 1, Chords(44100, 3, GMajor));
        var second = AudioKeyAnalyzer.AnalyzeFile(file, library, CancellationToken.None);

        Assert.NotSame(first, second);
        Assert.Equal(3, second.tempoScore, 3);
        Assert.Equal(new object[] { "Title", "Artist", 3, 1.5, true }, new object[] { second.title, second.artist, second.playCount, second.tempoScale, second.isFavorite });
        Assert.Same(second, library.GetByPath(Path.GetFullPath(file)));
        Assert.Null(library.FindTrack("Artist", "Other"));
    }

    [Fact]
    public void MediaLoaderMixesStereoToMonoOrKeepsItInterleaved()
    {
        var file = Path.Combine(TempFolder(), "stereo.wav");
        var frames = 10000;
        // Left is 0.5 and right 0.1 as 32-bit float, so each mono sample is expected to be 0.3.
        WriteWav(file, 48000, 2, Enumerable.Range(0, frames * 2).Select(i => i % 2 == 0 ? 0.5f : 0.1f).ToArray(), asFloat: true);
        var mono = new List<float>();
        var interleaved = new List<float>();
        int monoRate = 0, rate = 0, channels = 0;

        MediaLoader.Load(file, r => monoRate = r, (samples, count) => mono.AddRange(samples.Take(count)), CancellationToken.None);
        // count is frames, so count × channels floats are taken; channels is set in onFormat
        // before any block arrives.
        MediaLoader.Load(file, (r, c) => { rate = r; channels = c; }, (samples, count) => interleaved.AddRange(samples.Take(count * channels)), CancellationToken.None);

        Assert.Equal(new[] { 48000, 48000, 2 }, new[] { monoRate, rate, channels });
        Assert.Equal(frames, mono.Count);
        Assert.All(mono, sample => Assert.Equal(0.3f, sample, 5));
        Assert.Equal(frames * 2, interleaved.Count);
        Assert.Equal(new[] { 0.5f, 0.1f }, interleaved.Take(2));
    }

    [Fact]
    public void AnalyzeFileDecodesAnMp3()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "tests", "data"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        var file = Path.Combine(folder, "tests", "data", "chord.mp3");

        var record = AudioKeyAnalyzer.AnalyzeFile(file, new TrackLibrary(Path.Combine(TempFolder(), "tracks.xml")), CancellationToken.None);

        Assert.False(string.IsNullOrEmpty(record.album));
        Assert.InRange(record.tempoScore, 1.9, 2.3);
    }

    [Fact]
    public void AnalyzeFileThrowsForAFileThatIsNotAudio()
    {
        var folder = TempFolder();
        var library = new TrackLibrary(Path.Combine(folder, "tracks.xml"));
        var text = Path.Combine(folder, "notes.mp3");
        File.WriteAllText(text, "This is not audio.");
        var adpcm = Path.Combine(folder, "adpcm.wav");
        WriteWav(adpcm, 8000, 1, new float[100]);
        var bytes = File.ReadAllBytes(adpcm);
        // Byte 20 is the low byte of the format field (12 RIFF bytes plus 8 chunk header bytes),
        // and 2 is not an accepted format.
        bytes[20] = 2;
        File.WriteAllBytes(adpcm, bytes);

        Assert.Throws<InvalidDataException>(() => AudioKeyAnalyzer.AnalyzeFile(text, library, CancellationToken.None));
        Assert.Throws<InvalidDataException>(() => AudioKeyAnalyzer.AnalyzeFile(adpcm, library, CancellationToken.None));
        // A failed analysis stores no record.
        Assert.Null(library.GetByPath(Path.GetFullPath(text)));
    }

    [Fact]
    public void KeyNamesWorkUpToTheHiddenNoteNames()
    {
        // Null or blank notes give null.
        Assert.Null(AudioKeyAnalyzer.TransposeNote(null, 2));
        Assert.Null(AudioKeyAnalyzer.TransposeNote("  ", 2));
        Assert.Equal(AppNames.Strings.b(), AudioKeyAnalyzer.ConvertKeyNotation("", AppNames.Strings.M()));
        Assert.Equal("X" + AppNames.Strings.aT(), AudioKeyAnalyzer.ConvertKeyNotation("X", AppNames.Strings.M()));
        Assert.Equal("X" + AppNames.Strings.@as(), AudioKeyAnalyzer.ConvertKeyNotation("X", AppNames.Strings.m()));
        Assert.Equal("X" + AppNames.Strings.aS(), AudioKeyAnalyzer.ConvertKeyNotation("X", null));
    }
}
