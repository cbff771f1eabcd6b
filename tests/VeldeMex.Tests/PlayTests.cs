/*
 * Checks how the game is started. One test clicks Play on a started launcher and follows the
 * status through a run of the compiled Neuz.exe. The other calls the private resolution fixers
 * directly on a neuz.ini and compares the result with the primary screen's sizes, read on the UI
 * thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VeldeMex.Tests
{
    public class PlayTests
    {
        [Fact]
        public void PlayStartsTheGameInTheClientFolderAndComesBackWhenItEnds()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                d.BuildGame();
                var form = Ui.Start(d.Client);

                Ui.Click(form, "btnPlay");
                // The built game writes neuz_started.txt, which the test expects to hold the
                // client folder followed by the argument text.
                Ui.Until(() => File.Exists(d.C("neuz_started.txt")));
                Assert.Equal(d.Client + " sunkist", File.ReadAllText(d.C("neuz_started.txt")).Trim());
                Ui.Until(() => Ui.Status(form) == "VelviRio is running. Have fun!");
                // The two statuses are polled in turn; the second only appears once the game has
                // exited.
                Ui.Until(() => Ui.Status(form) == "Ready. See you soon!");      // the game ended
            }
        }

        [Fact]
        public void TheResolutionIsMadeToFitBeforeTheGameStarts()
        {
            using (var d = new Dirs())
            {
                var form = Ui.Do(() => new LauncherForm(d.Client));
                var area = Ui.Do(() => Screen.PrimaryScreen.WorkingArea.Size);
                var screen = Ui.Do(() => Screen.PrimaryScreen.Bounds.Size);
                // Writes resolution and fullscreen lines plus two others, calls the named fixer,
                // checks that the two other lines are unchanged, and returns the resolution line.
                string Fix(string ini, string how)
                {
                    d.Write("neuz.ini", ini + "\n// comment\nshadow 2\n");
                    Ui.Call(form, how);
                    var lines = File.ReadAllLines(d.C("neuz.ini"));
                    Assert.Equal(new[] { "// comment", "shadow 2" }, lines.Skip(2));
                    return lines[0];
                }

                string[] windowed = Fix("resolution 9000 9000\nfullscreen 0", "FixWindowedResolution").Split(' ');
                // A windowed size of 9000 by 9000 must shrink to fit the working area, which
                // leaves out taskbars and docked bars.
                Assert.True(int.Parse(windowed[1]) <= area.Width && int.Parse(windowed[2]) <= area.Height);
                // The fullscreen fixer leaves a windowed setting alone.
                Assert.Equal("resolution 9000 9000", Fix("resolution 9000 9000\nfullscreen 0", "FixFullscreenResolution"));
                string[] full = Fix("resolution 9000 9000\nfullscreen 1", "FixFullscreenResolution").Split(' ');
                // With fullscreen 1, the size must fit within the full screen bounds.
                Assert.True(int.Parse(full[1]) <= screen.Width && int.Parse(full[2]) <= screen.Height);
                // A windowed size that already fits is expected back unchanged.
                Assert.Equal("resolution 800 600", Fix("resolution 800 600\nfullscreen 0", "FixWindowedResolution"));
            }
        }
    }
}
