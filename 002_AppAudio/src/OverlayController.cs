using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Audio {
    /// <summary>
    /// Keeps the borderless overlay: it makes the window layered through the form's own Opacity
    /// and lets the drag handle move the window as a caption would.
    /// </summary>
    internal sealed class OverlayController : IDisposable {
        private const int WM_NCHITTEST = 0x84;
        private const int HTCAPTION = 2;
        private Form form;
        private readonly Control dragHandle;
        public OverlayController(Form form, OverlayCanvas canvas, Control dragHandle) {
            this.form = form;
            this.dragHandle = dragHandle;
            // An Opacity below 1 gives the window its layered attributes, so it stays visible
            // where a bare WS_EX_LAYERED window would not be drawn.
            form.Opacity = 0.95;
        }
        /// <summary>
        /// LParam holds the screen point, x in the low word and y in the high word, both signed.
        /// </summary>
        public bool HandleNcHitTest(ref Message message) {
            if (form == null || message.Msg != WM_NCHITTEST) return false;
            var lParam = unchecked((int)message.LParam.ToInt64());
            var point = new Point((short)(lParam & 0xFFFF), (short)(lParam >> 16));
            if (!dragHandle.RectangleToScreen(dragHandle.ClientRectangle).Contains(point)) return false;
            message.Result = new IntPtr(HTCAPTION);
            return true;
        }
        public bool IsLayered() {
            return form != null;
        }
        public void Dispose() {
            form = null;
        }
    }
}
