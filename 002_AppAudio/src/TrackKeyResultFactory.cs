using System.IO;

namespace App.Audio;

internal static class TrackKeyResultFactory
{
    /// <summary>A new record for the file, ready for AnalyzeFile to fill.</summary>
    internal static TrackRecord Create(string fullPath)
    {
        return new TrackRecord { path = fullPath, title = Path.GetFileNameWithoutExtension(fullPath) };
    }
}
