namespace App.Audio;

internal sealed class TrackLibrary
{
    internal TrackRecord GetByPath(string fullPath) { throw new System.NotImplementedException(); }

    internal void AddOrUpdate(TrackRecord record) { throw new System.NotImplementedException(); }

    internal TrackRecord FindTrack(string name, string track) { throw new System.NotImplementedException(); }
}
