/*
 * Runs one patch pass for the game client. It first stops early when a client process is already
 * running or in dev mode. Otherwise it fetches the manifest and news, and replaces the launcher
 * through a helper batch script when the launcher's SHA-1 differs. It then builds a to-do list
 * with CheckFiles and downloads that list with up to six concurrent workers. The hash cache is
 * loaded once, consulted by CheckFiles, updated after each successful download and saved on both
 * the success and the failure path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeldeMex
{
    /// <summary>
    /// VeldeMex.
    ///
    /// On every check:
    ///   1. downloads manifest.txt and news.txt from the patch server
    ///   2. if the launcher exe itself is out of date it downloads an update and relaunches
    ///   3. downloads only the files whose size or checksum differs (6 in parallel)
    ///   4. uses the full package when many files are missing, then re-checks them
    ///   5. rewrites neuz.ini to point at the manifest's server entry
    /// </summary>
    internal partial class LauncherForm : Form
    {
        /// <summary>
        /// fullCheck becomes the force flag of the first CheckFiles call only; the re-check after a
        /// full package always forces.
        /// </summary>
        private async Task CheckAndPatch(bool fullCheck)
        {
            SetReady(false);
            btnCheck.Enabled = btnSettings.Enabled = false;
            barFile.Value = barTotal.Value = 0;
            // With a client already running, no files are checked or patched, because files in use
            // could not be replaced. Only version, news, status and fame are refreshed, and
            // manifest errors are swallowed.
            if (Process.GetProcessesByName("Neuz").Length > 0)
            {
                barFile.Value = barTotal.Value = 100;
                if (devMode) { lblVersion.Text = "Local build"; news.Text = DefaultNews; }
                else
                {
                    try { manifest = Manifest.Parse(await DownloadText("manifest.txt")); lblVersion.Text = "Patch version " + manifest.Version; } catch { }
                    try { news.Text = await DownloadText("news.txt"); } catch { news.Text = DefaultNews; }
                    if (string.IsNullOrWhiteSpace(news.Text)) news.Text = DefaultNews;
                }
                CheckServerStatus(null); LoadFameAsync();
                SetStatus("✔ VelviRio is already running. Ready to start another client!");
                SetReady(true); return;
            }

            // Dev mode skips the patch server and every file check.
            if (devMode) { lblVersion.Text = "Local build"; news.Text = DefaultNews; LoadFameAsync(); SetStatus("✔ Ready to play!"); barFile.Value = barTotal.Value = 100; CheckServerStatus(null); SetReady(true); return; }

            // Uses the host already in neuz.ini, with its quotes stripped, for an early status
            // check; values of two characters or fewer and any read error are ignored.
            try { string[] v = new NeuzIni(Path.Combine(clientDir, "neuz.ini")).Get("ip");
                  string h = (v != null && v.Length > 0 ? v[0] : "").Trim('"'); if (h.Length > 2) CheckServerStatus(h); } catch { }
            SetStatus("Connecting to patch server…");

            // Without a manifest the pass ends, and playing is allowed only if Neuz.exe is
            // present.
            try { manifest = Manifest.Parse(await DownloadText("manifest.txt")); }
            catch (Exception e) { manifest = null; bool canPlay = File.Exists(Path.Combine(clientDir, "Neuz.exe"));
                SetStatus("⚠ Patch server unreachable" + (canPlay ? ". You can still play, but files may be outdated." : "."));
                news.Text = "The patch server is currently unreachable.\n\n" + e.Message; SetReady(canPlay); return; }
            lblVersion.Text = "Patch version " + manifest.Version;
            try { news.Text = await DownloadText("news.txt"); } catch { news.Text = DefaultNews; }
            if (string.IsNullOrWhiteSpace(news.Text)) news.Text = DefaultNews;
            LoadFameAsync();
            CheckServerStatus(null);

            // A missing launcher entry means no self-update; hashes are compared
            // case-insensitively.
            var self = manifest.Files.FirstOrDefault(f => string.Equals(f.Path, LauncherExeName, StringComparison.OrdinalIgnoreCase));
            if (self != null && !string.Equals(Sha1OfFile(Application.ExecutablePath), self.Sha1, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Downloading new launcher version…");
                try
                {
                    // A running executable cannot be overwritten on Windows, so the update is
                    // written beside it first.
                    string newExe = Application.ExecutablePath + ".new";
                    await DownloadAndUnpack(self, newExe, _ => { });
                    string script = Path.Combine(clientDir, "_launcher_update.cmd");
                    // The two pings to localhost give this process time to exit before the move;
                    // the script then starts the new exe with --updated and deletes itself through
                    // %~f0.
                    File.WriteAllText(script, "@echo off\r\nping 127.0.0.1 -n 2 > nul\r\nmove /y \"" + newExe + "\" \"" + Application.ExecutablePath + "\" > nul\r\nstart \"\" \"" + Application.ExecutablePath + "\" --updated\r\ndel \"%~f0\"\r\n", Encoding.Default);
                    var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = clientDir };
                    Process.Start(psi); Application.Exit(); return;
                } catch (Exception e) { SetStatus("Launcher update failed: " + e.Message + ". Continuing normally."); }
            }

            Dictionary<string, string> cache = LoadCache();
            // The launcher entry is excluded so it is never downloaded as an ordinary client file.
            var files = manifest.Files.Where(f => !string.Equals(f.Path, LauncherExeName, StringComparison.OrdinalIgnoreCase)).ToList();
            List<ManifestEntry> todo = await CheckFiles(files, cache, fullCheck);
            // TryFullPackage is reached only when either threshold is met, because of the
            // short-circuit. Only after it succeeds are the remaining entries re-checked, so files
            // the package already fixed drop out.
            if ((todo.Count >= FullPackageMinFiles || todo.Sum(f => f.GzSize) >= FullPackageMinBytes) && await TryFullPackage())
                todo = await CheckFiles(todo, cache, true);
            int fileCount = todo.Count;
            if (fileCount > 0)
            {
                // Progress is (done + d·GzSize/100)·100/total, where d is the current file's
                // percent. Example: total 1000, done 400, a 200-byte file at d 50 gives
                // 500·100/1000 = 50.
                long total = todo.Sum(f => f.GzSize), done = 0; int finished = 0;
                var queue = new Queue<ManifestEntry>(todo);
                Exception fail = null;
                // Workers share the queue, fail, done and finished. Once fail is set, no worker
                // takes a new entry.
                Func<Task> worker = async () =>
                {
                    while (fail == null)
                    {
                        // The dequeue is locked so two workers never take the same entry.
                        ManifestEntry f; lock (queue) { if (queue.Count == 0) return; f = queue.Dequeue(); }
                        try { await DownloadAndUnpack(f, Path.Combine(clientDir, f.Path.Replace('/', Path.DirectorySeparatorChar)), d => SetProgress((done + d * f.GzSize / 100) * 100 / total, finished, fileCount, f.Path)); }
                        catch (Exception e) { fail = e; return; }
                        // The cache records an entry only after its download succeeded.
                        lock (cache) cache[f.Path] = f.Sha1;
                        done += f.GzSize; finished++;
                    }
                };
                // The worker count is capped at the file count, for example 3 files start 3
                // workers.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(6, fileCount)).Select(_ => worker()));
                // On failure, completed downloads are still cached, and only the check and
                // settings buttons return; SetReady is not called.
                if (fail != null) { SetStatus("✘ Error with " + fail.Message); SaveCache(cache); btnCheck.Enabled = btnSettings.Enabled = true; return; }
            }

            SaveCache(cache);
            barFile.Value = barTotal.Value = 100;
            RemoveObsolete(manifest);
            try { string ini = Path.Combine(clientDir, "neuz.ini");
                // The server is written in quotes, the form the read at the top of the pass
                // strips.
                if (!File.Exists(ini)) NeuzIni.CreateDefault(ini);
                if (!string.IsNullOrEmpty(manifest.Server)) { var cfg = new NeuzIni(ini); cfg.Set("ip", "\"" + manifest.Server + "\""); cfg.Save(); }
            } catch (Exception e) { SetStatus("⚠ Could not write neuz.ini: " + e.Message); }
            // A pass where only the full package changed files still reports an update.
            SetStatus(fileCount > 0 || fullPackageUsed ? "✔ Game files updated. Ready to play!" : "✔ Everything is up to date. Ready to play!");
            // Slides are loaded only the first time a pass completes.
            if (slides.Count == 0) { LoadSlides(); slideIdx = 0; slideClock.Restart(); Invalidate(RectSlide); }
            SetReady(true);
        }

        /// <summary>
        /// Works on a worker thread. In order, an entry is added if the file is missing, skipped if
        /// Keep, added on a size mismatch, and otherwise added on a SHA-1 mismatch.
        /// </summary>
        private async Task<List<ManifestEntry>> CheckFiles(List<ManifestEntry> files, Dictionary<string, string> cache, bool force)
        {
            return await Task.Run(() => {
                var t = new List<ManifestEntry>();
                for (int i = 0; i < files.Count; i++)
                {
                    // UI updates go through Invoke every FillCap entries; n and pct are copied so
                    // each update shows that iteration's values.
                    var f = files[i]; if (i % FillCap == 0) { int pct = i * 100 / Math.Max(1, files.Count), n = i; Invoke((Action)(() => { SetStatus(string.Format("Checking files… {0}/{1}", n, files.Count)); barTotal.Value = pct; })); }
                    string full = Path.Combine(clientDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(full)) { t.Add(f); continue; }
                    // An existing Keep file is never queued, whatever its size or content.
                    if (f.Keep) continue;
                    FileInfo fi = new FileInfo(full); if (fi.Length != f.Size) { t.Add(f); continue; }
                    if (!string.Equals(LocalSha1(full, f.Path, cache, force), f.Sha1, StringComparison.OrdinalIgnoreCase)) t.Add(f);
                }
                return t;
            });
        }
    }
}
