/*
 * Starts the launcher for a client whose published file set is empty and whose patch folder holds
 * a news file, then checks the status text, that Play is enabled, how news is split into titles,
 * and that every button is painted.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VeldeMex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsAsMainDoesShowsItsStatusAndDrawsTheLauncher()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                File.WriteAllText(Path.Combine(d.Patch, "news.txt"), "12.12.26 Winter event\nSnow in Flarine.\n\nPatch notes\nNew maps.");
                var form = Ui.Start(d.Client);

                Assert.Equal("✔ Everything is up to date. Ready to play!", Ui.Status(form));
                Assert.True(((UiButton)Ui.Get<object>(form, "btnPlay")).Enabled);
                var news = (UiText)Ui.Get<object>(form, "news");
                // Expected titles are the first line of each block split by a blank line, with the
                // leading number token dropped from the first.
                Assert.Equal(new[] { "Winter event", "Patch notes" }, ((IEnumerable<object>)Ui.Call(form, "ParseNews", news.Text)).Select(n => Ui.Get<string>(n, "Title")));

                var shot = new Bitmap(1045, 689);
                using (var g = Graphics.FromImage(shot)) Ui.Call(form, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 1045, 689)));
                foreach (var name in new[] { "btnMin", "btnSettings", "btnClose", "btnHome", "btnDiscord", "btnCheck", "btnPlay" })
                {
                    Rectangle r = ((UiButton)Ui.Get<object>(form, name)).Bounds;
                    var colours = new HashSet<Color>();
                    // Every second pixel in each button's bounds is sampled; more than 20 distinct
                    // colours is taken as proof the button has real drawing rather than a flat or
                    // empty fill.
                    for (int x = r.Left; x < r.Right; x += 2)
                        for (int y = r.Top; y < r.Bottom; y += 2) colours.Add(shot.GetPixel(x, y));
                    Assert.True(colours.Count > 20, name + " is not drawn");
                }
            }
        }
    }
}
