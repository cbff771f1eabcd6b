/*
 * Checks how the launcher handles crash reports left in its CrashReports folder. Each test writes
 * a settings file naming a collector URL on a local Web server and the player's choice, creates
 * numbered report and dump pairs, and calls the private SendPendingCrashReports on the UI thread.
 * Results are read from the files still in the folder and from the POST bodies the server kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VeldeMex.Tests
{
    public class CrashReportTests
    {
        // reports crash_<n>.txt with a dump each; the launcher is told where the collector is and what the player chose
        static LauncherForm Launcher(Dirs d, Web web, string choice, int count, string header = "VelviRioCrash=1")
        {
            d.Write("VeldeMex.ini", "CrashUrl " + web.Url + "crash\nCrashReports " + choice + "\n");
            for (int i = 1; i <= count; i++)
            {
                // The leading zero makes crash_01 to crash_07 sort by name in writing order; each
                // dump is 5000 bytes of filler.
                d.Write("CrashReports/crash_0" + i + ".txt", header + "\nException=" + i + "\n");
                d.Write("CrashReports/crash_0" + i + ".dmp", new string('d', 5000));
            }
            // The form is created on the UI thread through Ui.Do, where the later Ui.Call and
            // Ui.Status also run.
            return Ui.Do(() => new LauncherForm(d.Client));
        }

        /// <summary>
        /// Sorted file names still in the report folder; an empty array means every report and its
        /// dump were removed.
        /// </summary>
        static string[] Left(Dirs d) { return Directory.GetFiles(d.C("CrashReports")).Select(Path.GetFileName).OrderBy(n => n).ToArray(); }

        [Fact]
        public void PendingReportsReachTheCollectorWithTheirDumpsAndAreDeleted()
        {
            using (var d = new Dirs())
            using (var web = new Web(d.Root))
            {
                var form = Launcher(d, web, "always", 3);
                Ui.Call(form, "SendPendingCrashReports");
                // The test polls instead of asserting at once, first for the emptied folder and
                // then for a non-empty status.
                Ui.Until(() => Left(d).Length == 0);
                Ui.Until(() => Ui.Status(form).Length > 0);

                Assert.Equal("✔ Crash report sent. Thank you for helping us!", Ui.Status(form));
                var posts = web.Posts.Select(p => Encoding.UTF8.GetString(p)).ToList();
                Assert.Equal(3, posts.Count);
                // Each POST must carry the dump as a multipart part named dump with a .gz file
                // name.
                Assert.All(posts, p => Assert.Contains("name=\"dump\"; filename=\"crash.dmp.gz\"", p));
                // The digit after Exception= identifies the report; sorting makes the check
                // independent of send order.
                Assert.Equal(new[] { "1", "2", "3" }, posts.Select(p => p.Substring(p.IndexOf("Exception=") + 10, 1)).OrderBy(n => n));
            }
        }

        [Fact]
        public void OnlyTheFiveNewestAndRecentReportsAreSent()
        {
            using (var d = new Dirs())
            using (var web = new Web(d.Root))
            {
                var form = Launcher(d, web, "always", 7);
                File.SetLastWriteTime(d.C("CrashReports/crash_06.txt"), DateTime.Now.AddDays(-20));
                Ui.Call(form, "SendPendingCrashReports");
                Ui.Until(() => Left(d).Length == 0);

                var sent = web.Posts.Select(p => Encoding.UTF8.GetString(p)).Select(p => p.Substring(p.IndexOf("Exception=") + 10, 1)).OrderBy(n => n);
                // Of seven reports, 1, 2 and the aged 6 must stay unsent, yet the wait above still
                // required every pair to be gone from the folder.
                Assert.Equal(new[] { "3", "4", "5", "7" }, sent);
            }
        }

        [Fact]
        public void NeverAndMalformedReportsAreDeletedUnsent()
        {
            using (var d = new Dirs())
            using (var web = new Web(d.Root))
            {
                // With the choice never, the folder must already be empty when the call returns,
                // without any polling.
                Ui.Call(Launcher(d, web, "never", 2), "SendPendingCrashReports");
                Assert.Empty(Left(d));

                // Same folder again: the first line garbage replaces the expected header, so with
                // always chosen the files must still vanish while no POST reaches the server.
                Ui.Call(Launcher(d, web, "always", 2, "garbage"), "SendPendingCrashReports");
                Ui.Until(() => Left(d).Length == 0);
                Assert.Empty(web.Posts);
            }
        }
    }
}
