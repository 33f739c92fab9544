using System;
using System.Globalization;
using System.IO;

namespace App.Audio {
    /// <summary>
    /// Keeps the last good master volume in a file in the settings folder.
    /// </summary>
    internal sealed class ConfigStore {
        private readonly string path;
        public ConfigStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppNames.Strings.aD(), "volume.txt")) { }
        internal ConfigStore(string path) {
            this.path = path;
        }
        /// <summary>
        /// Null when nothing is saved or the file cannot be read as a number.
        /// </summary>
        public VolumeState Load() {
            try {
                return new VolumeState { Value = double.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture) };
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (FormatException) {
                return null;
            }
        }
        public void Save(VolumeState state) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, state.Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
