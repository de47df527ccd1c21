// Stand-in for the Windows CE soft input panel (Microsoft.WindowsCE.Forms.InputPanel of the
// .NET Compact Framework), a device that a desktop host lacks: it draws nothing, it only keeps
// the panel's state and size so that the program's code runs.
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms {
	public class InputPanel {
		private bool enabled;

		public event EventHandler EnabledChanged;

		// the panel of a Pocket PC: 240 x 80, above the menu bar of a 240 x 320 screen
		public Rectangle Bounds {
			get { return new Rectangle(0, 214, 240, 80); }
		}

		public bool Enabled {
			get { return enabled; }
			set {
				if(enabled == value) return;
				enabled = value;
				if(EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
			}
		}
	}
}
