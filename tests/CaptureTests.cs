/*
 * Runs the form and AudioCapture against files instead of live sources. WithStubs points
 * STUB_AUDIO_IN at a WAV and STUB_NOW_PLAYING at a four-line session file. Private fields and
 * methods are read, set and called through reflection. ProgramTests.Pump runs the message loop for
 * a set time so that timers fire between assertions. All tests share the two static temp paths and
 * rewrite them, which relies on parallel test runs being disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Audio;
using AppNames;
using Automation;
using Xunit;

public class CaptureTests
{
    /// <summary>
    /// Generated once per test run and overwritten by each test that needs audio.
    /// </summary>
    private static readonly string AudioFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
    private static readonly string SessionFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

    [Fact]
    public void PlayedAudioFillsTheWindowAndTheStatusFollowsTheSession()
    {
        // Four seconds of the chord at full scale on both channels.
        WriteChord(AudioFile, 4, 1, 1);
        WriteSession("Artist", "Song", "playing");
        WithStubs(AudioFile, SessionFile, () =>
        {
            var library = new TrackLibrary(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
            // The stored entry lets the later switch to the title "Stored" find album "E", which
            // chordLabel then shows.
            library.AddOrUpdate(new TrackRecord { path = "stored", artist = "Artist", title = "Stored", album = "E" });
            var form = ProgramTests.CreateForm();
            Set(form, "trackLibrary", library);
            form.Show();
            try
            {
                ProgramTests.Pump(2500);
                // After 2.5 seconds of pumping, the buffer is expected to hold between 1.5 and 3
                // seconds of audio.
                Assert.InRange((double)Call(Get(form, "sampleBuffer"), "GetShortSeconds"), 1.5, 3);
                Assert.StartsWith(Strings.GetString9() + "Artist" + Strings.GetString34() + "Song" + Strings.GetString10() + "player", (string)Get(form, "statusText"));
                // The countdown starts between 25 and 29 and must fall as time passes.
                var first = Countdown(form);
                Assert.InRange(first, 25, 29);
                ProgramTests.Pump(1200);
                var second = Countdown(form);
                Assert.True(second < first);

                WriteSession("Artist", "Stored", "playing");
                ProgramTests.Pump(1200);
                Assert.Contains("Stored", (string)Get(form, "statusText"));
                // A track change restarts the countdown, so it rises above the earlier value.
                Assert.True(Countdown(form) > second);
                Assert.Equal("E", ((Label)Get(form, "chordLabel")).Text);

                WriteSession("Artist", "Stored", "paused");
                ProgramTests.Pump(1200);
                Assert.StartsWith(Strings.GetString33() + "Artist", (string)Get(form, "statusText"));
            }
            finally
            {
                // Sends the exit message and pumps, so the form closes even when an assertion
                // failed.
                Exit(form);
            }
        });
    }

    [Fact]
    public void LookupsAreKeptTwiceCarryTheTrackAndANewStationResets()
    {
        var form = ProgramTests.CreateForm();
        try
        {
            // Sequence: a known track is kept through two empty lookups while retried is set, a
            // case-only name match with an empty track keeps it, three empty lookups clear the
            // station and retried, and a different station clears retried again.
            LookUp(form, "Artist", "Song");
            Set(form, "retried", true);
            LookUp(form, null);
            LookUp(form, null);
            Assert.Equal("Song", ((StationInfo)Get(form, "station")).Track);
            LookUp(form, "ARTIST", "");
            Assert.Equal("Song", ((StationInfo)Get(form, "station")).Track);
            Assert.True((bool)Get(form, "retried"));
            LookUp(form, null);
            LookUp(form, null);
            LookUp(form, null);
            Assert.Null(Get(form, "station"));
            Assert.False((bool)Get(form, "retried"));
            Set(form, "retried", true);
            LookUp(form, "Other", "Song");
            Assert.False((bool)Get(form, "retried"));
        }
        finally
        {
            form.Dispose();
        }
    }

    [Fact]
    public void CaptureMixesToMonoKeepsPeaksAndFollowsTheSource()
    {
        // Left at full scale and right silent, so the mono mix peaks at half the chord's peak.
        var half = WriteChord(AudioFile, 1, 1, 0) / 2;
        WithStubs(AudioFile, null, () =>
        {
            int rate = 0, restarts = 0, frames = 0;
            var loudest = 0f;
            var errors = new List<string>();
            var capture = new AudioCapture((samples, count, sampleRate) =>
            {
                rate = sampleRate;
                frames += count;
                loudest = Math.Max(loudest, samples.Take(count).Max(Math.Abs));
            }, errors.Add, () => restarts++);
            capture.Start();
            Thread.Sleep(500);
            Assert.Equal(48000, rate);
            Assert.InRange(loudest, half - 0.001, half + 0.001);
            Assert.Equal(loudest, capture.GetPeaks().Max());
            capture.Reset();
            // Zero or one peak is allowed, since a block may arrive between Reset and the check.
            Assert.InRange(capture.GetPeaks().Length, 0, 1);

            var process = Process.GetCurrentProcess();
            capture.SetSource(process.ProcessName + ".exe");
            // The same name in different case must not restart the capture again, so restarts
            // stays at 1.
            capture.SetSource(process.ProcessName.ToUpperInvariant() + ".EXE");
            Assert.Equal(1, restarts);
            Thread.Sleep(1000);
            Assert.Contains(process.ProcessName + Strings.DN() + process.Id, DiagnosticLog.GetRecentLog());
            capture.Dispose();
            var stopped = frames;
            // Once disposed, no more callbacks arrive, so the frame count stays unchanged.
            Thread.Sleep(100);
            Assert.Equal(stopped, frames);
            Assert.Empty(errors);
        });
    }

    [Fact]
    public void UnreadableAudioIsReportedOnceAndRetriedWithBackoff()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        WithStubs(missing, null, () =>
        {
            var errors = new List<string>();
            var frames = 0;
            using (var capture = new AudioCapture((samples, count, rate) => frames += count, errors.Add, () => { }))
            {
                capture.Start();
                Thread.Sleep(500);
            }
            Assert.Single(errors);
            Assert.Equal(0, frames);

            var form = ProgramTests.CreateForm();
            form.Show();
            try
            {
                // Each round forces an immediate restart attempt. The next attempt is then
                // expected 2, 5, 10 and again 10 seconds ahead, with the first error kept.
                foreach (var delay in new[] { 2, 5, 10, 10 })
                {
                    Set(form, "restartAt", 0L);
                    ProgramTests.Pump(500);
                    Assert.Null(Get(form, "capture"));
                    Assert.Equal(errors[0], Get(form, "lastError"));
                    // Stopwatch ticks over Frequency give seconds. The range starts one second low
                    // to allow for time spent pumping.
                    Assert.InRange(((long)Get(form, "restartAt") - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency, delay - 1, delay);
                }
                // Once the file exists, the next forced restart succeeds and clears lastError.
                WriteChord(missing, 1, 1, 1);
                Set(form, "restartAt", 0L);
                ProgramTests.Pump(1000);
                Assert.NotNull(Get(form, "capture"));
                Assert.Null(Get(form, "lastError"));
            }
            finally
            {
                Exit(form);
                File.Delete(missing);
            }
        });
    }

    private static int Countdown(Form form)
    {
        var text = ((Label)Get(form, "statusLabel")).Text;
        // The number sits between the text of GetString17 and the text of GetString18.
        var start = text.IndexOf(Strings.GetString17()) + Strings.GetString17().Length;
        return int.Parse(text.Substring(start, text.IndexOf(Strings.GetString18(), start) - start));
    }

    private static void LookUp(Form form, string name, string track = null)
    {
        var station = name == null ? null : new StationInfo { Name = name, Track = track, Source = "player", IsPlaying = true };
        // Calls the private handler directly; a null name passes a null station.
        typeof(TunerForm).GetMethod("OnStationLookedUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { station });
    }

    internal static object Get(object target, string field)
    {
        // Only non-public instance fields of the runtime type are found. A wrong name returns null
        // from GetField and fails with NullReferenceException. Internal so that OverlayTests can
        // use it.
        return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    private static object Call(object target, string method)
    {
        // Finds only public methods, invoked with no arguments.
        return target.GetType().GetMethod(method).Invoke(target, null);
    }

    private static void Exit(Form form)
    {
        ProgramTests.Send(form, Program.ExitMessageId);
        ProgramTests.Pump();
    }

    private static void WithStubs(string audio, string session, Action test)
    {
        var audioBefore = Environment.GetEnvironmentVariable("STUB_AUDIO_IN");
        var sessionBefore = Environment.GetEnvironmentVariable("STUB_NOW_PLAYING");
        Environment.SetEnvironmentVariable("STUB_AUDIO_IN", audio);
        Environment.SetEnvironmentVariable("STUB_NOW_PLAYING", session);
        try
        {
            // The earlier values are restored even if the test throws; a null value removes the
            // variable.
            test();
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_AUDIO_IN", audioBefore);
            Environment.SetEnvironmentVariable("STUB_NOW_PLAYING", sessionBefore);
        }
    }

    private static void WriteSession(string name, string track, string state)
    {
        // Line order is name, track, source, state.
        File.WriteAllLines(SessionFile, new[] { name, track, "player", state });
    }

    /// <summary>A held C major chord as a 48000 Hz stereo WAV, each channel scaled; returns the chord's peak.</summary>
    private static double WriteChord(string path, int seconds, float left, float right)
    {
        var chord = TrackLibraryTests.Chords(48000, seconds, new[] { 130.81, 261.63, 329.63, 392.00 });
        // Interleaves left and right, each scaled by its own factor.
        var frames = chord.SelectMany(sample => new[] { sample * left, sample * right }).ToArray();
        TrackLibraryTests.WriteWav(path, 48000, 2, frames);
        // Peak of the unscaled chord, which a channel at scale 1 reaches.
        return chord.Max(Math.Abs);
    }
}
