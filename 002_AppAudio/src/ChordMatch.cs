/*
 * Holds one chord-and-tempo estimate with the statistics that describe it.
 */
namespace App.Audio;

internal sealed class ChordMatch
{
    public string Root;

    public string Quality;

    public string Label;

    public double Confidence;

    public double Tempo;

    public double Duration;

    public long SampleCount;

    public double Margin;

    public int StrongChords;

    public int StrongPitches;

    public double TopChordShare;
}
