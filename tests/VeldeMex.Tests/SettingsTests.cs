/*
 * Exercises the settings form against a temporary client directory: each test writes or omits
 * neuz.ini, opens the form through Ui.Do, changes controls, presses a button and compares the file
 * on disk. The last test checks the custom controls on their own, with no file involved.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NortaVio;
using Xunit;

namespace VeldeMex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Besides the two lines the first test changes, the fixture carries comment lines and
        /// unrelated keys that a save must leave untouched.
        /// </summary>
        const string Ini = "// neuz browser ini file\n\n// option\nresolution 1024 768\nfullscreen 0\ntexture 1\nSound 1 1.000000 0.500000\nip \"velvirio.test\"\n";

        static SettingsForm Open(Dirs d) { return Ui.Do(() => { var f = new SettingsForm(d.Client); f.Show(); return f; }); }

        /// <summary>
        /// Single throws unless exactly one button carries the given text, so a renamed or
        /// duplicated button fails the test here.
        /// </summary>
        static void Press(SettingsForm f, string button) { Ui.Do(() => f.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()); }

        [Fact]
        public void SaveWritesTheChosenResolutionAndModeAndKeepsTheRest()
        {
            using (var d = new Dirs())
            {
                d.Write("neuz.ini", Ini);
                var f = Open(d);
                Ui.Do(() =>
                {
                    Assert.Equal("1024 x 768", f.Controls.OfType<BlCombo>().Single().SelectedItem);
                    f.Controls.OfType<BlCombo>().Single().SelectedItem = "1920 x 1080";
                    f.Controls.OfType<BlToggle>().Single(t => t.Text == "Fullscreen").Checked = true;
                });
                Press(f, "Save");

                // The BOM is trimmed and CRLF turned into LF, so the comparison ignores the
                // encoding preamble and line-ending style the form writes.
                Assert.Equal(Ini.Replace("resolution 1024 768", "resolution 1920 1080").Replace("fullscreen 0", "fullscreen 1"),
                             File.ReadAllText(d.C("neuz.ini")).TrimStart('\uFEFF').Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void CancelWritesNothingAndAMissingIniIsCreated()
        {
            using (var d = new Dirs())
            {
                var f = Open(d);
                // No ini was written, so the file read here exists only because opening the form
                // created it with defaults.
                string created = File.ReadAllText(d.C("neuz.ini"));
                Assert.Contains("WEATHEREFFECT 1", created);
                Ui.Do(() => f.Controls.OfType<BlCheck>().Single(c => c.Text == "Weather effects").Checked = false);
                Press(f, "Cancel");
                Assert.Equal(created, File.ReadAllText(d.C("neuz.ini")));
            }
        }

        [Fact]
        public void ComboAndSliderStayInTheirBoundsAndTogglesExcludeEachOtherByGroup()
        {
            Ui.Do(() =>
            {
                var combo = new BlCombo();
                combo.SelectedIndex = 3;
                Assert.Equal(-1, combo.SelectedIndex);
                combo.Items.AddRange(new object[] { "a", "b", "c" });
                // With three items, 9 is clamped to the last index, 2, while -7 below falls to -1,
                // no selection.
                combo.SelectedIndex = 9;
                Assert.Equal(2, combo.SelectedIndex);
                combo.SelectedIndex = -7;
                Assert.Equal(-1, combo.SelectedIndex);
                combo.SelectedIndex = 0;
                // OnKeyDown is protected, hence reflection; Up at index 0 keeps 0 rather than
                // wrapping or clearing the selection.
                typeof(BlCombo).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                               .Invoke(combo, new object[] { new KeyEventArgs(Keys.Up) });
                Assert.Equal(0, combo.SelectedIndex);

                var slider = new BlSlider { Maximum = 5, Value = 9 };
                Assert.Equal(5, slider.Value);
                slider.Value = -2;
                Assert.Equal(0, slider.Value);
                slider.Value = 4;
                // Lowering Maximum to 2 pulls the stored value 4 down with it.
                slider.Maximum = 2;
                Assert.Equal(2, slider.Value);

                var panel = new Panel();
                var a = new BlToggle { Group = "mode" }; var b = new BlToggle { Group = "mode" }; var other = new BlToggle { Group = "sound" };
                panel.Controls.AddRange(new Control[] { a, b, other });
                a.Checked = other.Checked = true;
                b.Checked = true;
                // Checking b cleared a, its sibling in group mode, while other in group sound kept
                // its state.
                Assert.Equal(new[] { false, true, true }, new[] { a.Checked, b.Checked, other.Checked });
            });
        }
    }
}
