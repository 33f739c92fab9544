/*
 * Holds a sprite's label text and image as two fields.
 */
using System.Drawing;

namespace App.Audio {
    internal sealed class Sprite {
        public string Label;
        public Image Art;
    }
}
