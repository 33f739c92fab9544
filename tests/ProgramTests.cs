/*
 * Shared helpers for the form tests: a form factory with its own settings folder, a direct WndProc
 * call, and a timed message pump. The file also disables parallel test runs for the assembly,
 * which the shared temp files and environment variables depend on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using App.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    internal static TunerForm CreateForm(IAsyncSource volume = null, ConfigStore store = null)
    {
        var settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A fresh settings folder per form keeps autostart settings from leaking between tests;
        // notes are dropped.
        return new TunerForm((note, mode) => { }, volume, store, new AutostartManager(settings, null, typeof(ProgramTests).Assembly.Location));
    }

    /// <summary>Passes the message to the form's WndProc and returns it as WndProc left it.</summary>
    internal static Message Send(Form form, int message, IntPtr lParam = default)
    {
        var args = new object[] { Message.Create(form.Handle, message, IntPtr.Zero, lParam) };
        // WndProc is protected, so it is invoked by reflection. The Message travels in the
        // argument array so the changes WndProc makes are read back from args[0].
        typeof(TunerForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        return (Message)args[0];
    }

    internal static void Pump(int milliseconds = 100)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // Runs at least once and keeps handling events until the time has passed, so timers get a
        // chance to fire.
        do Application.DoEvents(); while (DateTime.UtcNow < end);
    }

    [Fact]
    public void ShowMessageShowsTheHiddenFormAndExitMessageClosesIt()
    {
        Assert.NotEqual(0, Program.ExitMessageId);
        Assert.NotEqual(Program.ExitMessageId, Program.ShowMessageId);
        var form = CreateForm();
        form.Show();
        Pump();
        form.Hide();
        Send(form, Program.ShowMessageId);
        Assert.True(form.Visible);
        Send(form, Program.ExitMessageId);
        Pump();
        Assert.True(form.IsDisposed);
    }
}
