namespace App.Audio {
    internal sealed class Sprite {
        public string Label;
    }
}
