using System.Collections.Generic;

namespace App.Audio;

/// <summary>
/// One analysed audio file as the TrackLibrary keeps it. The field names are the ones the callers
/// use; AudioKeyAnalyzer.AnalyzeFile tells what each holds: album and comment the key's root and
/// quality, tempoScore the length in seconds, beatOffset the key's share of the weighted time,
/// beatInterval the median tempo, firstSeenTicks and lastPlayedTicks the file's length and last
/// write time.
/// </summary>
public sealed class TrackRecord
{
    public string path;

    public string title;

    public string artist;

    public int playCount;

    public double tempoScale = 1.0;

    public bool isFavorite;

    public string album;

    public string comment;

    public double tempoScore;

    public double beatOffset;

    public double beatInterval;

    public long firstSeenTicks;

    public long lastPlayedTicks;

    public List<CuePoint> cuePoints = new List<CuePoint>();
}
