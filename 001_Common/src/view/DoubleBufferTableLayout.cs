/*
 * A table layout panel that draws through an off-screen buffer to reduce flicker.
 */
using System.Windows.Forms;

namespace Common.view {
    public class DoubleBufferTableLayout : TableLayoutPanel {
        public DoubleBufferTableLayout() {
            // DoubleBuffered is protected on Control, so only a subclass can set it.
            this.DoubleBuffered = true;
        }
        private void InitializeComponent() {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }
    }
}
