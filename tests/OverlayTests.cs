/*
 * Drives the form's menus, tray and messages, and the OverlayCanvas volume slider, to check that
 * choices persist across a new form. Menu items are found by their Strings text. Sprite choice is
 * stored in the SpriteCatalog file, and always-on-top in the AutostartManager settings folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Audio;
using AppNames;
using Xunit;

public class OverlayTests
{
    /// <summary>
    /// Matches the exact text; Single throws if none or several items match.
    /// </summary>
    static ToolStripMenuItem Item(Form form, string text) =>
        form.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    static OverlayCanvas Canvas(Form form) => form.Controls.OfType<OverlayCanvas>().Single();

    [Fact]
    public void ChosenSpriteIsCheckedShownAndKeptAcrossARestart()
    {
        var form = ProgramTests.CreateForm();
        var choices = Item(form, Strings.GetString41()).DropDownItems.Cast<ToolStripMenuItem>().ToList();
        Assert.True(choices[0].Checked);
        choices[1].PerformClick();
        Assert.Equal(new[] { false, true, false }, choices.Select(c => c.Checked));
        // The PictureBox must hold the very Image instance from the catalog.
        Assert.Same(SpriteCatalog.Sprites[1].Art, Canvas(form).Controls.OfType<PictureBox>().Single().Image);
        form.Dispose();
        var restarted = ProgramTests.CreateForm();
        Assert.True(((ToolStripMenuItem)Item(restarted, Strings.GetString41()).DropDownItems[1]).Checked);
        restarted.Dispose();
        File.Delete(SpriteCatalog.DataFilePath());
    }

    [Fact]
    public void SavedSpriteIsReadBackAndAMissingOrBrokenFileGivesTheFirst()
    {
        // The folder is never created, so the first read finds no file, and the save must still
        // succeed.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sprite");
        Assert.Same(SpriteCatalog.Sprites[0], SpriteCatalog.ReadSavedSprite(path));
        SpriteCatalog.SaveSelectedSprite(SpriteCatalog.Sprites[2], path);
        Assert.Same(SpriteCatalog.Sprites[2], SpriteCatalog.ReadSavedSprite(path));
        // Unreadable content falls back to the first sprite.
        File.WriteAllText(path, "\0broken");
        Assert.Same(SpriteCatalog.Sprites[0], SpriteCatalog.ReadSavedSprite(path));
    }

    [Fact]
    public void AlwaysOnTopIsKeptAcrossARestart()
    {
        var settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var autostart = new AutostartManager(settings, null, typeof(OverlayTests).Assembly.Location);
        // Both forms share one settings folder, so the second form sees what the first one saved.
        Func<TunerForm> start = () => new TunerForm((n, m) => { }, null, null, autostart);
        var form = start();
        Assert.True(form.TopMost);
        Assert.False(autostart.IsDisabled);
        Item(form, Strings.GetString43()).PerformClick();
        Assert.False(form.TopMost);
        // Turning always-on-top off also sets IsDisabled on the autostart manager.
        Assert.True(autostart.IsDisabled);
        form.Dispose();
        var restarted = start();
        Assert.False(restarted.TopMost);
        Assert.False(Item(restarted, Strings.GetString43()).Checked);
        restarted.Dispose();
    }

    [Fact]
    public void HideGoesToTheTrayWhoseShowBringsItBackAndExitCloses()
    {
        var form = ProgramTests.CreateForm();
        form.Show();
        ProgramTests.Pump();
        Item(form, Strings.GetString44()).PerformClick();
        Assert.False(form.Visible);
        var tray = (ContextMenuStrip)CaptureTests.Get(form, "trayMenu");
        // Mono has no startup folder, so the startup item is disabled with the reason.
        tray.Show();
        var startup = tray.Items[2];
        Assert.False(startup.Enabled);
        Assert.Equal(Strings.aE(), startup.ToolTipText);
        tray.Close();
        // Tray item 0 brings the hidden form back.
        tray.Items[0].PerformClick();
        Assert.True(form.Visible);
        Item(form, Strings.GetString45()).PerformClick();
        ProgramTests.Pump();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void SliderCallsTheVolumeHandlerAndAFailedStateShowsItsMessage()
    {
        var canvas = new OverlayCanvas(new Label(), new Label());
        double? sent = null;
        canvas.SetVolumeHandler(v => sent = v);
        var slider = canvas.Controls.OfType<TrackBar>().Single();
        canvas.ShowVolume(new VolumeState { Value = 0.3 });
        // Volume runs 0 to 1 and the slider 0 to 100, so 0.3 shows as 30. Setting the value from
        // code does not call the handler.
        Assert.Equal(30, slider.Value);
        Assert.Null(sent);
        slider.Value = 70;
        // A change made on the slider reaches the handler as 70 / 100 = 0.7.
        Assert.Equal(0.7, sent);
        canvas.ShowVolume(new VolumeState { ErrorMessage = "mixer failed" });
        Assert.Contains(canvas.Controls.OfType<Label>(), l => l.Text == "mixer failed");
        // An error state shows its message and leaves the slider where it was.
        Assert.Equal(70, slider.Value);
    }

    [Fact]
    public void HitTestAnswersCaptionOverTheHandleOnly()
    {
        var form = ProgramTests.CreateForm();
        var canvas = Canvas(form);
        var handle = canvas.Controls.OfType<LinkLabel>().Single();
        Assert.Equal(2, HitTest(form, handle.PointToScreen(new Point(handle.Width / 2, handle.Height / 2))));
        Assert.NotEqual(2, HitTest(form, canvas.PointToScreen(new Point(canvas.Width / 2, canvas.Height / 3))));
        form.Dispose();
    }

    static int HitTest(Form form, Point screen)
    {
        // lParam packs the screen point with Y in the high 16 bits and X in the low 16 bits; the
        // result is read back from the returned Message.
        return ProgramTests.Send(form, 0x84, new IntPtr((screen.Y << 16) | (screen.X & 0xFFFF))).Result.ToInt32();
    }
}
