/*
 * Checks the launcher's news panel, hall of fame window, server status and slide show. Some tests
 * call the private parsers ParseNews and CleanNews directly on a bare LauncherForm; the others
 * publish an empty manifest, start the launcher in a Dirs client folder and, once the wanted state
 * has been polled for, read private fields such as webNewsMeta, serverOnline and slideIdx by
 * reflection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace VeldeMex.Tests
{
    public class NewsTests
    {
        static string[] Titles(LauncherForm f, string text)
        {
            // ParseNews runs on the UI thread, and only the Title field of each returned post is
            // kept.
            return ((IEnumerable<object>)Ui.Call(f, "ParseNews", text)).Select(n => Ui.Get<string>(n, "Title")).ToArray();
        }

        // starts with a web news feed served from this machine; waits until the feed has been read
        static LauncherForm StartWithFeed(Dirs d, Web web, string items)
        {
            // The feed lives in Root, which the Web instance serves, so its address is web.Url
            // plus news.json.
            File.WriteAllText(Path.Combine(d.Root, "news.json"), "{\"items\": [" + items + "]}");
            d.Write("VeldeMex.ini", "NewsUrl " + web.Url + "news.json\n");
            d.Publish(new Dictionary<string, string>());
            // A local news.txt is published next to the manifest as well.
            File.WriteAllText(Path.Combine(d.Patch, "news.txt"), "Local post\nFrom news.txt");
            var form = Ui.Start(d.Client);
            // Waits for both the feed request in the server log and at least one parsed meta
            // entry.
            Ui.Until(() => web.Log.Any(l => l.StartsWith("GET /news.json")) && Ui.Get<List<string[]>>(form, "webNewsMeta").Count > 0);
            return form;
        }

        [Fact]
        public void TheWebFeedFillsTheCardsWithTitlesAndTags()
        {
            using (var d = new Dirs())
            using (var web = new Web(d.Root))
            {
                var form = StartWithFeed(d, web,
                    "{\"title\": \"Winter event\", \"text\": \"Snow\", \"time\": 1765400000, \"tag\": \"event\", \"id\": \"17\"}," +
                    "{\"title\": \"Patch 3\", \"tag\": \"patch\", \"id\": \"18\"}, {\"title\": \"Welcome\", \"id\": \"19\"}, {\"title\": \"Fourth\", \"id\": \"20\"}");

                var meta = Ui.Get<List<string[]>>(form, "webNewsMeta");
                // Each meta entry is a tag and an id; an item without a tag is expected to get
                // news.
                Assert.Equal(new[] { "event|17", "patch|18", "news|19", "news|20" }, meta.Select(m => m[0] + "|" + m[1]));
                // Only the first three titles of the panel text are compared.
                Assert.Equal(new[] { "Winter event", "Patch 3", "Welcome" }, Titles(form, ((UiText)Ui.Get<object>(form, "news")).Text).Take(3));
            }
        }

        [Fact]
        public void FeedItemsWithMissingOrOddFieldsAreCleanedOrSkipped()
        {
            using (var d = new Dirs())
            using (var web = new Web(d.Root))
            {
                var form = StartWithFeed(d, web,
                    "{\"text\": \"no title\"}, {\"title\": \"**Big** [sale](http://x.test)\", \"tag\": \"ad\", \"id\": \"abc\"}, {\"title\": \"Plain\", \"id\": 12345}");

                var meta = Ui.Get<List<string[]>>(form, "webNewsMeta");
                // The item without a title leaves no entry; the tag ad is expected to come out as
                // news and the non-numeric id abc as empty, while the number 12345 becomes its
                // text.
                Assert.Equal(new[] { "news|", "news|12345" }, meta.Select(m => m[0] + "|" + m[1]));
                // Bold marks and link markup are expected to be stripped from the title, leaving
                // Big sale.
                Assert.Equal(new[] { "Big sale", "Plain" }, Titles(form, ((UiText)Ui.Get<object>(form, "news")).Text));
            }
        }

        [Fact]
        public void NewsPostsAreSplitDatedAndCleaned()
        {
            // A form on the temp folder is enough here, because only the parsers are called.
            var form = Ui.Do(() => new LauncherForm(Path.GetTempPath()));
            // Posts are split on blank lines with CRLF or LF endings; a bracketed prefix followed
            // by a dash becomes Date, body lines are joined with one space, and an unbracketed
            // dotted prefix is also taken as Date.
            var posts = ((IEnumerable<object>)Ui.Call(form, "ParseNews", "[11.12.26] - Winter\r\nline one\r\nline two\r\n\r\n\r\nNo date\n\n3.1. Short date")).ToList();
            Assert.Equal(new[] { "11.12.26|Winter|line one line two", "|No date|", "3.1.|Short date|" },
                         posts.Select(p => Ui.Get<string>(p, "Date") + "|" + Ui.Get<string>(p, "Title") + "|" + Ui.Get<string>(p, "Body")));
            // The heading mark, asterisks, backticks and link target are expected to go, and runs
            // of spaces and the line break collapse to single spaces.
            Assert.Equal("Head bold code link and more", Ui.Call(form, "CleanNews", "# Head *bold* `code` [link](http://a.test)\n and  more"));
        }

        [Fact]
        public void TheHallOfFameListsThePlayersOrSaysThereAreNone()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                // Each call rewrites fame.php, starts a launcher, waits for the label of the one
                // FameForm to leave its loading text, and closes every form so the next call again
                // finds a single FameForm for Single().
                string Fame(string json)
                {
                    File.WriteAllText(Path.Combine(d.Patch, "fame.php"), json);
                    Ui.Start(d.Client);
                    string text = null;
                    Ui.Until(() => (text = Application.OpenForms.OfType<FameForm>().Single().Controls.OfType<Label>().Single().Text) != "Loading…");
                    Ui.CloseAll();
                    return text;
                }
                // Each player is expected as name, Lv, level and job on one line with the guild on
                // the next, and a blank line between players.
                Assert.Equal("Aria Lv 120 Knight\nDawn\n\nBo Lv 99 Ringmaster\nMoon",
                    Fame("{\"players\": [{\"name\": \"Aria\", \"level\": 120, \"job\": \"Knight\", \"guild\": \"Dawn\"}, {\"name\": \"Bo\", \"level\": 99, \"job\": \"Ringmaster\", \"guild\": \"Moon\"}]}"));
                Assert.Equal("No daily players yet.", Fame("{\"players\": []}"));
            }
        }

        [Fact]
        public void TheServerIsOnlineWhenItsCertifierPortAnswers()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                // A listener on loopback port 23000 is what the launcher is expected to reach for
                // the server localhost named in the manifest.
                var certifier = new TcpListener(IPAddress.Loopback, 23000);
                certifier.Start();
                try
                {
                    var form = Ui.Start(d.Client);
                    Ui.Until(() => Ui.Get<bool>(form, "serverOnline"));
                    Assert.Equal("Online", ((UiText)Ui.Get<object>(form, "lblServer")).Text);
                }
                finally { certifier.Stop(); }
            }
        }

        [Fact]
        public void TheServerIsOfflineWhenNothingAnswers()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                var form = Ui.Start(d.Client);
                // Relies on nothing listening on port 23000; the label is polled until it reads
                // Offline.
                Ui.Until(() => ((UiText)Ui.Get<object>(form, "lblServer")).Text == "Offline");
                Assert.False(Ui.Get<bool>(form, "serverOnline"));
            }
        }

        [Fact]
        public void SlidesFromTheClientFolderTurnWithTheArrows()
        {
            using (var d = new Dirs())
            {
                d.Publish(new Dictionary<string, string>());
                Directory.CreateDirectory(d.C("slides"));
                // Two blank 64 by 36 PNGs; their file names are expected to appear as the display
                // names asserted below.
                foreach (var name in new[] { "Flaris", "Saint" })
                    using (var b = new Bitmap(64, 36)) b.Save(d.C("slides/" + name + ".png"), ImageFormat.Png);
                var form = Ui.Start(d.Client);

                Assert.Equal(new[] { "Flarine", "Saint Morning" }, Ui.Get<List<string>>(form, "slideNames"));
                var turns = new List<int>();
                // With two slides the index wraps: from 0, Next gives 1, Next gives 0, and Prev
                // gives 1.
                foreach (var arrow in new[] { "btnNext", "btnNext", "btnPrev" }) { Ui.Click(form, arrow); turns.Add(Ui.Get<int>(form, "slideIdx")); }
                Assert.Equal(new[] { 1, 0, 1 }, turns);
            }
        }
    }
}
