using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldeMex
{
    // The daily hall of fame: LoadFameAsync opens it, then fills it with the players or a message.
    internal class FameForm : Form
    {
        private readonly Label body;

        public FameForm(Image logo)
        {
            Text = "Daily Hall of Fame";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 330);
            BackColor = Color.FromArgb(8, 26, 62);
            ForeColor = Color.White;
            body = new Label { Dock = DockStyle.Fill, Padding = new Padding(14), Font = new Font("Segoe UI", 10f), Text = "Loading…" };
            Controls.Add(body);
            if (logo != null) Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 80 });
        }

        public void ShowMessage(string text)
        {
            body.Text = text;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Owner != null) Location = new Point(Owner.Left + 200, Owner.Top + 190);   // over the launcher's slides
        }
    }
}
