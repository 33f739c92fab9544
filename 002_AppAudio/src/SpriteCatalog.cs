using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace App.Audio {
    /// <summary>
    /// The sprites the menu offers. Their art is missing, so each holds a blank placeholder image.
    /// The choice is kept as the sprite's label in a file in the settings folder.
    /// </summary>
    internal static class SpriteCatalog {
        public static readonly IList<Sprite> Sprites = new[] {
            new Sprite { Label = "Sprite 1", Art = new Bitmap(32, 32) },
            new Sprite { Label = "Sprite 2", Art = new Bitmap(32, 32) },
            new Sprite { Label = "Sprite 3", Art = new Bitmap(32, 32) }
        };
        public static string DataFilePath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppNames.Strings.aD(), "sprite.txt");
        }
        /// <summary>
        /// The first sprite stands in when the file is missing, unreadable or names no sprite.
        /// </summary>
        public static Sprite ReadSavedSprite(string path) {
            string label;
            try { label = File.ReadAllText(path); } catch (IOException) { return Sprites[0]; } catch (UnauthorizedAccessException) { return Sprites[0]; }
            foreach (var sprite in Sprites) if (sprite.Label == label) return sprite;
            return Sprites[0];
        }
        public static void SaveSelectedSprite(Sprite sprite, string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sprite.Label);
        }
    }
}
