/*
 * Checks that PitchShifter.Process rejects out-of-range shift and speed arguments. It also calls
 * the private SuppressCenter through reflection on a three-channel block.
 */
using System;
using System.Reflection;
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
        // NaN is refused through the overload that also takes a bool.
        Assert.Throws<ArgumentOutOfRangeException>(() => PitchShifter.Process("any.wav", 0, double.NaN, true, CancellationToken.None));
    }

    [Fact]
    public void CentreReductionWorksFrameByFrameOnMoreThanTwoChannels()
    {
        // Two frames of three channels: left, right, and a third channel that stays as it is.
        var samples = new float[] { 1, 1, 0.5f, 1, -1, 0.25f };
        // Arguments are the samples, 2 frames and 3 channels; the array is changed in place.
        typeof(PitchShifter).GetMethod("SuppressCenter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { samples, 2, 3 });
        // The frame with equal left and right drops to 0.15 on both, the frame with opposite left
        // and right is kept, and the third channel is never touched.
        Assert.Equal(new[] { 0.15f, 0.15f, 0.5f, 1, -1, 0.25f }, samples);
    }
}
