using System;
using System.Windows.Forms;

namespace App.Audio {
    internal sealed class OverlayController : IDisposable {
        public OverlayController(Form form, OverlayCanvas canvas, Control dragHandle) { throw new NotImplementedException(); }
        public bool HandleNcHitTest(ref Message message) { throw new NotImplementedException(); }
        public bool IsLayered() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
