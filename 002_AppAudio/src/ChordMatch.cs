namespace App.Audio;

/// <summary>
/// Chord detection result for one segment; Root and Quality form the scoring key.
/// </summary>
internal sealed class ChordMatch
{
    public string Root;

    public string Quality;

    public string Label;

    public double Confidence;

    public double Strength;

    public double Score;

    public long SampleCount;

    public double Energy;

    public int StartIndex;

    public int EndIndex;

    public double Loudness;
}
