using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Audio {
    /// <summary>
    /// The overlay's face, top to bottom: the sprite, the chord and mode labels, the status text,
    /// the volume reading and its slider, and the drag handle at the foot.
    /// </summary>
    internal sealed class OverlayCanvas : Control {
        private static readonly Color ListeningColor = Color.FromArgb(74, 102, 51);
        private static readonly Color MutedColor = Color.FromArgb(115, 123, 133);
        private readonly PictureBox spriteBox = new PictureBox { Dock = DockStyle.Top, Height = 32, SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label volumeLabel = new Label { Dock = DockStyle.Bottom, Height = 20, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleCenter, ForeColor = MutedColor };
        private readonly TrackBar volumeSlider = new TrackBar { Dock = DockStyle.Bottom, AutoSize = false, Height = 28, Maximum = 100, Value = 100, TickStyle = TickStyle.None };
        private Action<double> volumeHandler;
        private bool showingVolume;
        private bool interacting;
        public OverlayCanvas(Label chordLabel, Label modeLabel) {
            modeLabel.Dock = DockStyle.Bottom;
            modeLabel.Height = 24;
            // Docking runs from the last control added to the first, so the chord label, added
            // first, fills what the others leave.
            Controls.Add(chordLabel);
            Controls.Add(modeLabel);
            Controls.Add(statusLabel);
            Controls.Add(volumeLabel);
            Controls.Add(volumeSlider);
            Controls.Add(spriteBox);
            // Values set by ShowVolume are not the user's and are not passed on.
            volumeSlider.ValueChanged += (_, __) => { if (!showingVolume) volumeHandler?.Invoke(volumeSlider.Value / 100.0); };
            volumeSlider.MouseDown += (_, __) => interacting = true;
            volumeSlider.MouseUp += (_, __) => interacting = false;
        }
        public void ShowStatus(string chord, string mode, string status, bool listening) {
            statusLabel.Text = status;
            statusLabel.ForeColor = listening ? ListeningColor : MutedColor;
        }
        public void SetSprite(Sprite sprite) {
            spriteBox.Image = sprite.Art;
        }
        public void AttachLink(LinkLabel link) {
            link.Dock = DockStyle.Bottom;
            Controls.Add(link);
        }
        public void SetVolumeHandler(Action<double> handler) {
            volumeHandler = handler;
        }
        public void ShowVolume(VolumeState state) {
            if (!state.IsSuccess()) {
                volumeLabel.Text = state.ErrorMessage;
                return;
            }
            var percent = (int)Math.Round(state.Value * 100);
            showingVolume = true;
            volumeSlider.Value = percent;
            showingVolume = false;
            volumeLabel.Text = percent + " %";
        }
        public bool IsInteracting() {
            return interacting;
        }
    }
}
