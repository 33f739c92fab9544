using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace App.Audio;

/// <summary>
/// The analysed tracks, kept as an XML list in the app's settings folder.
/// </summary>
internal sealed class TrackLibrary
{
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<TrackRecord>));

    private readonly string libraryPath;

    private readonly List<TrackRecord> records = new List<TrackRecord>();

    internal TrackLibrary()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppNames.Strings.aD(), "tracks.xml"))
    {
    }

    internal TrackLibrary(string path)
    {
        libraryPath = path;
        // A missing or unreadable file starts an empty library.
        try
        {
            using (var stream = File.OpenRead(path))
            {
                records = (List<TrackRecord>)Serializer.Deserialize(stream);
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
        {
        }
    }

    internal TrackRecord GetByPath(string fullPath)
    {
        return records.Find(record => string.Equals(record.path, fullPath, StringComparison.Ordinal));
    }

    /// <summary>Replaces the record with the same path, or adds it, then saves the library.</summary>
    internal void AddOrUpdate(TrackRecord record)
    {
        records.RemoveAll(item => string.Equals(item.path, record.path, StringComparison.Ordinal));
        records.Add(record);
        Directory.CreateDirectory(Path.GetDirectoryName(libraryPath));
        using (var stream = File.Create(libraryPath))
        {
            Serializer.Serialize(stream, records);
        }
    }

    /// <summary>The record whose artist and title are the now-playing name and track, else null.</summary>
    internal TrackRecord FindTrack(string name, string track)
    {
        return records.Find(record => string.Equals(record.artist?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(record.title?.Trim(), track?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
