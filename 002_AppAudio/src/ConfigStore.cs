using System;

namespace App.Audio {
    internal sealed class ConfigStore {
        public VolumeState Load() { throw new NotImplementedException(); }
        public void Save(VolumeState state) { throw new NotImplementedException(); }
    }
}
