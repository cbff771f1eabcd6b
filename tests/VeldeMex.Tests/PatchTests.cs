/*
 * Checks the patch run the launcher makes when it starts. Each test publishes a manifest and gzip
 * files into the Dirs patch folder, prepares the client folder, starts the launcher with Ui.Start,
 * and asserts on the final status, the client files and the Play button. Game is the shared
 * three-file set; other tests add keep and delete entries, break a download, serve a full zip
 * package over HTTP, run the game first, or point to a missing source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace VeldeMex.Tests
{
    public class PatchTests
    {
        static readonly Dictionary<string, string> Game = new Dictionary<string, string>
        {
            { "Neuz.exe", "game v2" }, { "data/world.res", "world v2" }, { "config.txt", "defaults" }
        };

        [Fact]
        public void StartBringsTheClientFolderToTheManifest()
        {
            using (var d = new Dirs())
            {
                // config.txt gets the k flag and old.dat a delete line; the client then holds an
                // outdated Neuz.exe, the player's own config and the obsolete file.
                d.Publish(Game, "delete\told.dat\n", keep: "config.txt");
                d.Write("Neuz.exe", "game v1");
                d.Write("config.txt", "the player's own");
                d.Write("old.dat", "obsolete");

                var form = Ui.Start(d.Client);
                Assert.Equal("✔ Game files updated. Ready to play!", Ui.Status(form));
                Assert.Equal("game v2", File.ReadAllText(d.C("Neuz.exe")));
                Assert.Equal("world v2", File.ReadAllText(d.C("data/world.res")));
                Assert.Equal("the player's own", File.ReadAllText(d.C("config.txt")));   // keep flag
                Assert.False(File.Exists(d.C("old.dat")));
                // The manifest's server value is expected in neuz.ini as the ip line.
                Assert.Contains("ip \"localhost\"", File.ReadAllLines(d.C("neuz.ini")));

                Ui.CloseAll();
                // A second start over the patched folder must find nothing to do.
                Assert.Equal("✔ Everything is up to date. Ready to play!", Ui.Status(Ui.Start(d.Client)));
            }
        }

        [Fact]
        public void CheckFilesRehashesWhatTheQuickCheckTrusts()
        {
            using (var d = new Dirs())
            {
                d.Publish(Game);
                var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                Ui.Start(d.Client);
                Ui.CloseAll();
                // After the first start has patched the folder, world.res gets a fixed timestamp
                // before the second start.
                File.SetLastWriteTimeUtc(d.C("data/world.res"), stamp);
                Ui.Start(d.Client);                                            // caches size and time
                Ui.CloseAll();
                // world XX has the same 8 characters as world v2, and the timestamp is restored,
                // so size and time match the cached values while the content and hash differ.
                File.WriteAllText(d.C("data/world.res"), "world XX");         // same size, same time
                File.SetLastWriteTimeUtc(d.C("data/world.res"), stamp);

                var form = Ui.Start(d.Client);
                // The quick check on start trusts the cache and reports no change; btnCheck has to
                // rehash the files and fetch world.res again.
                Assert.Equal("✔ Everything is up to date. Ready to play!", Ui.Status(form));
                Ui.Click(form, "btnCheck");
                Ui.Until(() => Ui.Status(form) == "✔ Game files updated. Ready to play!");
                Assert.Equal("world v2", File.ReadAllText(d.C("data/world.res")));
            }
        }

        [Fact]
        public void ADamagedDownloadStopsWithAnErrorAndLeavesTheFile()
        {
            using (var d = new Dirs())
            {
                d.Publish(Game);
                // Replaces Neuz.exe.gz with three bytes, so the unpacked content no longer matches
                // the size and SHA-1 in the manifest.
                using (var o = new GZipStream(File.Create(Path.Combine(d.Patch, "files", "Neuz.exe.gz")), CompressionMode.Compress))
                    o.Write(new byte[] { 1, 2, 3 }, 0, 3);
                d.Write("Neuz.exe", "game v1");

                var form = Ui.Start(d.Client);
                Assert.Equal("✘ Error with Checksum mismatch (download corrupted).", Ui.Status(form));
                // The old file is left in place, and Play stays disabled after the error.
                Assert.Equal("game v1", File.ReadAllText(d.C("Neuz.exe")));
                Assert.False(((UiButton)Ui.Get<object>(form, "btnPlay")).Enabled);
            }
        }

        [Fact]
        public void DeletesOnlyObsoleteFilesInsideTheClient()
        {
            using (var d = new Dirs())
            {
                foreach (var f in new[] { "old.dat", "data/world.res", "neuz.ini", "sub/neuz.ini" }) d.Write(f, "x");
                File.WriteAllText(Path.Combine(d.Root, "outside.txt"), "x");
                // Only RemoveObsolete reads this manifest, so its size and hash values are never
                // checked; it lists data/world.res as a file, followed by five delete lines.
                var m = Manifest.Parse("#VELVIRIO-MANIFEST\nfile\tdata/world.res\t1\tab\t1\t-\n" +
                                       "delete\told.dat\ndelete\tdata/world.res\ndelete\tneuz.ini\ndelete\tsub/neuz.ini\ndelete\t../outside.txt\n");
                // A bare form with no start check, so nothing else touches the folder.
                var form = Ui.Do(() => new LauncherForm(d.Client));
                Ui.Call(form, "RemoveObsolete", m);

                Assert.False(File.Exists(d.C("old.dat")));
                Assert.True(File.Exists(d.C("data/world.res")));      // still a manifest file
                Assert.True(File.Exists(d.C("neuz.ini")));            // never deleted
                Assert.True(File.Exists(d.C("sub/neuz.ini")));
                // Of the five delete lines only old.dat takes effect: a file the manifest still
                // lists, neuz.ini at the top or in a subfolder, and a path that leaves the client
                // through .. are all kept.
                Assert.True(File.Exists(Path.Combine(d.Root, "outside.txt")));
            }
        }

        [Fact]
        public void ManyMissingFilesComeAsTheFullPackageInFourRangedParts()
        {
            using (var d = new Dirs())
            {
                // 120 small files, none of them present in the client, so the launcher is expected
                // to take the full package instead of per-file downloads.
                var files = Enumerable.Range(0, 120).ToDictionary(i => "data/f" + i + ".txt", i => "content of file " + i);
                d.Publish(files);
                string tree = Path.Combine(d.Root, "tree");
                foreach (var f in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tree, f.Key))); File.WriteAllText(Path.Combine(tree, f.Key), f.Value); }
                // The zip is built from a copy of the tree, so its entries carry the same relative
                // paths; full_package.json gives its byte size and version 3.
                ZipFile.CreateFromDirectory(tree, Path.Combine(d.Patch, "full_package.zip"));
                File.WriteAllText(Path.Combine(d.Patch, "full_package.json"),
                    "{\"size\": " + new FileInfo(Path.Combine(d.Patch, "full_package.zip")).Length + ", \"version\": \"3\"}");
                // Served over HTTP so the ranged requests show up in the Web log.
                using (var served = new Web(d.Patch))
                {
                    // Replaces the patch folder path that Dirs wrote with the server URL.
                    File.WriteAllText(d.C("PatchUrl.txt"), served.Url);
                    var form = Ui.Start(d.Client);

                    Assert.Equal("✔ Game files updated. Ready to play!", Ui.Status(form));
                    Assert.All(files, f => Assert.Equal(f.Value, File.ReadAllText(d.C(f.Key))));
                    // Exactly four ranged GETs of the zip and no request under /files/ are
                    // expected, and version.txt must then hold the package version.
                    Assert.Equal(4, served.Log.Count(l => l.StartsWith("GET /full_package.zip bytes=")));
                    Assert.DoesNotContain(served.Log, l => l.StartsWith("GET /files/"));
                    Assert.Equal("3", File.ReadAllText(d.C("version.txt")));
                }
            }
        }

        [Fact]
        public void WhileTheGameRunsTheStartPatchesNothing()
        {
            using (var d = new Dirs())
            {
                d.Publish(Game);
                d.BuildGame();
                // The built game runs from the client folder while the launcher starts.
                var game = Process.Start(new ProcessStartInfo(d.C("Neuz.exe")) { WorkingDirectory = d.Client, UseShellExecute = false });
                try
                {
                    var form = Ui.Start(d.Client);
                    Assert.Equal("✔ VelviRio is already running. Ready to start another client!", Ui.Status(form));
                    // No patching is expected, since world.res is never downloaded, yet Play stays
                    // enabled for another client.
                    Assert.False(File.Exists(d.C("data/world.res")));
                    Assert.True(((UiButton)Ui.Get<object>(form, "btnPlay")).Enabled);
                }
                finally { game.Kill(); game.WaitForExit(); }
            }
        }

        [Fact]
        public void AnUnreachableSourceLetsThePlayerPlayWhatIsThere()
        {
            // The patch source is a temp path that is never created.
            using (var d = new Dirs(Path.Combine(Path.GetTempPath(), "no-such-patch-source")))
            {
                var form = Ui.Start(d.Client);
                // Without Neuz.exe the short warning is shown and Play is disabled.
                Assert.Equal("⚠ Patch server unreachable.", Ui.Status(form));
                Assert.False(((UiButton)Ui.Get<object>(form, "btnPlay")).Enabled);
                Ui.CloseAll();

                // Once a Neuz.exe exists, the longer warning is expected and Play is enabled.
                d.Write("Neuz.exe", "game");
                form = Ui.Start(d.Client);
                Assert.Equal("⚠ Patch server unreachable. You can still play, but files may be outdated.", Ui.Status(form));
                Assert.True(((UiButton)Ui.Get<object>(form, "btnPlay")).Enabled);
            }
        }
    }
}
