/*
 * Shows a borderless, top-most, centered window with the logo, and from the moment it is shown
 * asks the done() callback every 250 ms on the UI thread, closing itself the first time the
 * callback answers true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldeMex
{
    // Shown while the game loads; closes itself once done() is true.
    internal class SplashForm : Form
    {
        private readonly Timer poll = new Timer { Interval = 250 };

        public SplashForm(Image logo, Func<bool> done)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.FromArgb(6, 18, 44);
            // The logo is fitted inside 480 by 270 and never enlarged: a 960 by 540 logo gives sc
            // 0.5 and, with a 20-pixel margin on each side, a 520 by 310 client area.
            float sc = Math.Min(1f, Math.Min(480f / logo.Width, 270f / logo.Height));
            ClientSize = new Size((int)(logo.Width * sc) + 40, (int)(logo.Height * sc) + 40);
            BackgroundImage = logo;
            BackgroundImageLayout = ImageLayout.Zoom;
            poll.Tick += delegate { if (done()) { poll.Stop(); Close(); } };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Polling starts here rather than in the constructor, so done() is not asked before
            // the window is on screen.
            poll.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) poll.Dispose();
            base.Dispose(disposing);
        }
    }
}
