/*
 * xUnit tests for the volume path, run against whatever mixer the machine has. Moving the overlay
 * slider sets the mixer level and a ConfigStore file, which a fresh form then reads back.
 * VolumeAdapter.Fetch with an argument sets the level and without one reads it. Out-of-range
 * levels come back as failed states. The diagnostic log records a state only when it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Audio;
using Xunit;

public class VolumeTests
{
    /// <summary>
    /// A new GUID folder per call keeps each test's config file separate.
    /// </summary>
    static string TempPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "volume");

    /// <summary>
    /// Single() throws unless exactly one OverlayCanvas holds exactly one TrackBar.
    /// </summary>
    static TrackBar Slider(Form form) => form.Controls.OfType<OverlayCanvas>().Single().Controls.OfType<TrackBar>().Single();

    [Fact]
    public void DraggedSliderSetsTheMixerAndTheSavedValueShowsAtTheNextStart()
    {
        var path = TempPath();
        var form = ProgramTests.CreateForm(new VolumeAdapter(), new ConfigStore(path));
        // Slider 40 should read back as 0.4, so slider units are hundredths of the mixer level.
        Slider(form).Value = 40;
        Assert.Equal(0.4, new VolumeAdapter().Fetch().Result.Value, 5);
        form.Dispose();
        var restarted = ProgramTests.CreateForm(new VolumeAdapter(), new ConfigStore(path));
        Assert.Equal(40, Slider(restarted).Value);
        restarted.Dispose();
    }

    [Fact]
    public void AdapterReadsBackWhatItSetAndReturnsAMixerFailureAsAState()
    {
        var adapter = new VolumeAdapter();
        Assert.Equal(0.25, adapter.Fetch(0.25).Result.Value, 5);
        Assert.Equal(0.25, adapter.Fetch().Result.Value, 5);
        var failed = adapter.Fetch(1.5).Result;
        Assert.False(failed.IsSuccess());
        Assert.NotEmpty(failed.ErrorMessage);
        // The rejected 1.5 left the level at 0.25.
        Assert.Equal(0.25, adapter.Fetch().Result.Value, 5);
    }

    [Fact]
    public void ConfigStoreLoadsWhatWasSavedAndNullForAMissingOrBrokenFile()
    {
        var path = TempPath();
        Assert.Null(new ConfigStore(path).Load());
        new ConfigStore(path).Save(new VolumeState { Value = 0.3 });
        Assert.Equal(0.3, new ConfigStore(path).Load().Value);
        File.WriteAllText(path, "loud");
        Assert.Null(new ConfigStore(path).Load());
    }

    [Fact]
    public void AdapterLogsEachStateOncePerChange()
    {
        var adapter = new VolumeAdapter();
        adapter.Fetch(0.5).Wait();
        var failed = adapter.Fetch(2).Result;
        // The last three log lines must be 0.5, the failure and 0.6, so the repeated calls add
        // nothing.
        adapter.Fetch(2).Wait();
        adapter.Fetch(0.6).Wait();
        adapter.Fetch(0.6).Wait();
        var lines = DiagnosticLog.GetRecentLog().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.EndsWith(failed.ErrorMessage, lines[lines.Length - 2]);
        Assert.DoesNotContain(failed.ErrorMessage, lines[lines.Length - 1]);
        Assert.DoesNotContain(failed.ErrorMessage, lines[lines.Length - 3]);
    }
}
