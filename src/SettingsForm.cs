using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NortaVio;

namespace VeldeMex {
    // The gear button's dialog: the options of neuz.ini, written only on Save and only where changed.
    internal class SettingsForm : Form {
        internal static readonly Size[] Resolutions = {
            new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800), new Size(1280, 1024), new Size(1366, 768),
            new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050), new Size(1920, 1080), new Size(2560, 1440)
        };

        private readonly NeuzIni ini;
        private readonly List<KeyValuePair<string, Func<string>>> values = new List<KeyValuePair<string, Func<string>>>();
        private readonly Dictionary<string, string> loaded = new Dictionary<string, string>();
        private int y = 18;

        public SettingsForm(string clientDir) {
            string path = Path.Combine(clientDir, "neuz.ini");
            if (!File.Exists(path)) NeuzIni.CreateDefault(path);
            ini = new NeuzIni(path);

            Text = "Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            BackColor = BlStyle.FieldBot;
            ForeColor = Color.White;

            var res = new BlCombo();
            int w = ini.GetInt("resolution", 1024), h = ini.GetInt("resolution", 768, 1);
            res.Items.AddRange(Resolutions.Select(r => r.Width + " x " + r.Height));
            string cur = w + " x " + h;
            if (!res.Items.Contains(cur)) res.Items.Add(cur);
            res.SelectedItem = cur;
            Row("Resolution", res, () => ((string)res.SelectedItem).Replace(" x ", " "), "resolution");

            var windowed = new BlToggle { Text = "Windowed", Group = "mode", Bounds = new Rectangle(170, y, 130, 30) };
            var full = new BlToggle { Text = "Fullscreen", Group = "mode", Bounds = new Rectangle(310, y, 130, 30) };
            Controls.Add(windowed);
            Row("Display", full, () => full.Checked ? "1" : "0", "fullscreen");
            (ini.GetInt("fullscreen", 0) == 1 ? full : windowed).Checked = true;

            Level("Texture", "texture", 1, 2);
            Level("View distance", "view", 1, 2);
            Level("Detail", "detail", 1, 2);
            Level("Distant objects", "distant", 1, 2);
            Level("Shadows", "shadow", 2, 2);
            Level("Effects", "SFXLEVEL", 5, 5);

            var sound = new BlCheck { Text = "Sound on", Checked = ini.GetInt("Sound", 1) == 1 };
            var fx = Volume(ini.GetFloat("Sound", 1f, 1));
            var music = Volume(ini.GetFloat("Sound", 0.5f, 2));
            Row("", sound, () => null, null);
            Row("Sound volume", fx, () => null, null);
            Row("Music volume", music, () => (sound.Checked ? "1" : "0") + " " + Vol(fx) + " " + Vol(music), "Sound");

            var weather = new BlCheck { Text = "Weather effects", Checked = ini.GetInt("WEATHEREFFECT", 1) == 1 };
            Row("", weather, () => weather.Checked ? "1" : "0", "WEATHEREFFECT");

            var save = Btn("Save", DialogResult.OK, 230);
            var cancel = Btn("Cancel", DialogResult.Cancel, 340);
            save.Click += delegate { Save(); };
            AcceptButton = save;
            CancelButton = cancel;
            ClientSize = new Size(460, y + 56);
            foreach (var v in values) loaded[v.Key] = v.Value();
        }

        private void Row(string caption, Control c, Func<string> value, string key) {
            if (caption.Length > 0) Controls.Add(new Label { Text = caption, Bounds = new Rectangle(20, y + 6, 150, 22), BackColor = Color.Transparent });
            if (c.Left == 0) c.Bounds = new Rectangle(170, y, 270, 30);
            Controls.Add(c);
            if (key != null) values.Add(new KeyValuePair<string, Func<string>>(key, value));
            y += 38;
        }

        private void Level(string caption, string key, int def, int max) {
            int v = ini.GetInt(key, def);
            var s = new BlSlider { Maximum = Math.Max(max, v), Value = v };
            Row(caption, s, () => s.Value.ToString(CultureInfo.InvariantCulture), key);
        }

        private static BlSlider Volume(float v) {
            return new BlSlider { Value = (int)Math.Round(v * 100), Format = n => n + "%" };
        }

        private static string Vol(BlSlider s) { return (s.Value / 100f).ToString("0.0##", CultureInfo.InvariantCulture); }

        private Button Btn(string text, DialogResult result, int x) {
            var b = new Button { Text = text, DialogResult = result, Bounds = new Rectangle(x, y + 8, 100, 32), FlatStyle = FlatStyle.Flat, BackColor = BlStyle.FieldTop };
            b.FlatAppearance.BorderColor = BlStyle.GoldMid;
            Controls.Add(b);
            return b;
        }

        private void Save() {
            bool changed = false;
            foreach (var v in values) {
                string now = v.Value();
                if (now == loaded[v.Key]) continue;
                ini.Set(v.Key, now);
                changed = true;
            }
            if (changed) ini.Save();
        }
    }
}
