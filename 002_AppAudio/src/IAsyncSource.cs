/*
 * Declares an asynchronous source of VolumeState results, plus a static string-to-int table.
 */
using System.Threading.Tasks;

using App.Audio;

namespace App.Audio
{
    internal interface IAsyncSource
    {
        Task<VolumeState> Fetch();
        Task<VolumeState> Fetch(double volume);
    }
}

internal class CounterRegistry
{
    /// <summary>
    /// Static, so one table is shared process-wide rather than per instance.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, int> Counts;
}
