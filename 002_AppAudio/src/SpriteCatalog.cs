using System;
using System.Collections.Generic;

namespace App.Audio {
    internal static class SpriteCatalog {
        public static readonly IList<Sprite> Sprites = new Sprite[0];
        public static string DataFilePath() { throw new NotImplementedException(); }
        public static Sprite ReadSavedSprite(string path) { throw new NotImplementedException(); }
        public static void SaveSelectedSprite(Sprite sprite, string path) { throw new NotImplementedException(); }
    }
}
