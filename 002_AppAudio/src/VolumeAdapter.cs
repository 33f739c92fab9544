using System;
using System.Threading.Tasks;

namespace App.Audio {
    internal sealed class VolumeAdapter : IAsyncSource {
        public Task<VolumeState> Fetch() { throw new NotImplementedException(); }
        public Task<VolumeState> Fetch(double value) { throw new NotImplementedException(); }
    }
}
