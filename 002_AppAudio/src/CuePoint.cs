namespace App.Audio;

/// <summary>
/// One chord segment of a track, in seconds: its chord's root (name), quality (note) and confidence
/// (weight).
/// </summary>
public sealed class CuePoint
{
    public double beginTime;

    public double endTime;

    public string name;

    public string note;

    public double weight;
}
