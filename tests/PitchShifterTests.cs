using System;
using System.Threading;
using App.Audio;
using Xunit;

public class PitchShifterTests
{
    [Fact]
    public void ProcessRejectsShiftsPastAnOctaveAndSpeedsOutsideHalfToDouble()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PitchShifter.Process("any.wav", 13, 1, CancellationToken.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => PitchShifter.Process("any.wav", -13, 1, CancellationToken.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => PitchShifter.Process("any.wav", 0, 2.5, CancellationToken.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => PitchShifter.Process("any.wav", 0, double.NaN, true, CancellationToken.None));
    }
}
