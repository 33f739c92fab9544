/*
 * Points STUB_MIDI_OUT at a temp file where each sent message is written as one line. The tests
 * check the single stub device, the lines one note produces, and which bad input throws before
 * anything is written. The variable is cleared in finally so other tests see no stub.
 */
using System;
using System.IO;
using App.Audio;
using Xunit;

public class MidiOutputTests
{
    [Fact]
    public void SendNoteSendsRootAndModeAsControlChanges()
    {
        var file = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("STUB_MIDI_OUT", file);
        try
        {
            var device = Assert.Single(MidiOutput.GetDevices());
            Assert.Equal("Stub MIDI Out", device.Text);
            using (var output = new MidiOutput(device.Index))
            {
                output.SendNote("D", "n");
            }
            // Control change 20 carries D (2) spread over 0..127, 21 the mode's value.
            Assert.Equal(new[] { "176 20 23", "176 21 0" }, File.ReadAllLines(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_MIDI_OUT", null);
        }
    }

    [Fact]
    public void BadNotesAndClosedOutputsThrowBeforeSending()
    {
        var file = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("STUB_MIDI_OUT", file);
        try
        {
            var output = new MidiOutput(0);
            Assert.Throws<ArgumentException>(() => output.SendNote("H", "n"));
            Assert.Throws<ArgumentException>(() => output.SendNote("C##", "n"));
            Assert.Throws<ArgumentException>(() => output.SendNote("C", "maybe"));
            output.Dispose();
            Assert.Throws<ObjectDisposedException>(() => output.SendNote("C", "n"));
            // None of the rejected calls wrote a line, not even before the dispose check.
            Assert.Empty(File.ReadAllLines(file));
            // Only index 0 exists, so 1 is refused and -1 is out of range.
            Assert.Throws<InvalidOperationException>(() => new MidiOutput(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new MidiOutput(-1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_MIDI_OUT", null);
        }
    }
}
