/*
 * Checks Recognizer on a four-second C major chord: a cancelled token throws, silence gives null,
 * and only one request runs at a time. NoteDetector.Refine is also checked: it changes the shown
 * key only when every source agrees twice in a row and the audio is loud enough.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Audio;
using AppNames;
using Xunit;

public class RefineTests
{
    /// <summary>
    /// Four seconds at 24000 Hz, so the range is expected to span 0 to 4 seconds.
    /// </summary>
    private static readonly float[] Chord = TrackLibraryTests.Chords(24000, 4, new[] { 130.81, 261.63, 329.63, 392.00 });

    [Fact]
    public async Task RecognizeAsyncFindsTheKeyOfAHeldChord()
    {
        using (var recognizer = new Recognizer(null))
        {
            var range = await recognizer.RecognizeAsync(Chord, 24000, CancellationToken.None);

            Assert.False(string.IsNullOrEmpty(range.StartChord));
            Assert.False(string.IsNullOrEmpty(range.EndChord));
            Assert.Equal(0, range.StartTime);
            Assert.Equal(4, range.EndTime, 3);
            Assert.Contains(range.StartChord, recognizer.Status());
            Assert.True(recognizer.IsAvailable());
        }
    }

    [Fact]
    public async Task RecognizerTakesOneRequestAtATimeAndHonoursCancellation()
    {
        var recognizer = new Recognizer(null);
        using (var cts = new CancellationTokenSource())
        {
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => recognizer.RecognizeAsync(Chord, 24000, cts.Token));
        }
        // Four seconds of silence give no result.
        Assert.Null(await recognizer.RecognizeAsync(new float[24000 * 4], 24000, CancellationToken.None));
        recognizer.Dispose();
        Assert.False(recognizer.IsAvailable());

        using (var gate = new ManualResetEventSlim())
        {
            // The injected function blocks on the gate, so the first request is still running
            // while IsAvailable is checked.
            var blocked = new Recognizer((samples, rate) => { gate.Wait(); return new ChordMatch { Root = "" }; });
            var task = blocked.RecognizeAsync(Chord, 24000, CancellationToken.None);
            Assert.False(blocked.IsAvailable());
            gate.Set();
            // A match with an empty Root gives null, and the recognizer is free again afterwards.
            Assert.Null(await task);
            Assert.True(blocked.IsAvailable());
        }
    }

    [Fact]
    public void RefineChangesTheKeyOnlyWhenAllEvidenceAgreesTwiceWithSound()
    {
        var shown = new ChordEvent { Root = Strings.aM(), Mode = Strings.m() };
        var other = new ChordMatch { Root = Strings.aP(), Quality = Strings.m(), Confidence = 0.6 };
        var same = new ChordMatch { Root = Strings.aM(), Quality = Strings.m() };
        var agreeing = new ChordRange { StartChord = Strings.aP(), EndChord = Strings.m() };
        var loud = new[] { 0.001f, 0.3f };
        var detector = new NoteDetector();
        // Shows the first key at time 16; the later calls use times 18 to 32.
        detector.Reset(shown, 16);

        Assert.Null(detector.Refine(same, same, null, false, 18, loud));
        Assert.Null(detector.Refine(other, same, agreeing, true, 20, loud));
        // The range's end chord disagrees, so nothing changes.
        Assert.Null(detector.Refine(other, other, new ChordRange { StartChord = Strings.aP(), EndChord = Strings.M() }, true, 22, loud));
        Assert.Null(detector.Refine(other, other, agreeing, true, 24, loud));
        // Quiet samples and then null samples block a change, and the agreement at 24 does not
        // carry across them; the change comes only after agreeing calls at 30 and 32.
        Assert.Null(detector.Refine(other, other, agreeing, true, 26, new[] { 0.001f }));
        Assert.Null(detector.Refine(other, other, agreeing, true, 28, null));
        Assert.Null(detector.Refine(other, other, agreeing, true, 30, loud));
        var changed = detector.Refine(other, other, agreeing, true, 32, loud);

        Assert.Equal(new[] { Strings.aP(), Strings.m() }, new[] { changed.Root, changed.Mode });
        // Strength comes from the Confidence of the agreeing match.
        Assert.Equal(0.6, changed.Strength);
        Assert.Null(detector.Refine(other, other, null, false, 34, loud));
    }
}
