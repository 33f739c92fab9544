using System;
using System.Windows.Forms;

namespace App.Audio {
    internal sealed class OverlayCanvas : Control {
        public OverlayCanvas(Label chordLabel, Label modeLabel) { throw new NotImplementedException(); }
        public void ShowStatus(string chord, string mode, string status, bool listening) { throw new NotImplementedException(); }
        public void SetSprite(Sprite sprite) { throw new NotImplementedException(); }
        public void AttachLink(LinkLabel link) { throw new NotImplementedException(); }
        public void SetVolumeHandler(Action<double> handler) { throw new NotImplementedException(); }
        public void ShowVolume(VolumeState state) { throw new NotImplementedException(); }
        public bool IsInteracting() { throw new NotImplementedException(); }
    }
}
