/*
 * Fetches client files and launcher side data over the network, and publishes the results through
 * form fields that other code reads. There are two install routes: a whole-client zip unpacked
 * into the client folder, and single gzip files checked against their SHA-1 before they replace
 * the target. News JSON and a hall-of-fame text file fill the news box and the fame card through
 * shared fields, and the web news arrives first when both fill the same field. PlayButton_Click
 * compares the remote manifest version with the local one, then either patches through
 * CheckAndPatch or starts the game. Most methods here swallow their own failures;
 * DownloadEntryAsync removes its temp files and then lets the exception reach its caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeldeMex {
    partial class LauncherForm : Form {

        // Whole-client package: one zip instead of file by file. False → load the files one by one.
        private async Task<bool> TryFullPackageAsync() {
            // size stays 0 if the fetch fails, if no "size=" line exists or if TryParse fails, and
            // the package route is then skipped. The value only acts as a gate and is never
            // compared with the downloaded file.
            long size = 0;
            try {
                string txt = await DownloadText("full.txt");
                // Splitting on '\n' leaves any '\r' on the line, and Trim removes it:
                // "size=123456\r" becomes "size=123456", and Substring(5) gives "123456". If
                // several size lines appear, the last one wins.
                foreach (string line in txt.Split('\n')) {
                    if (line.Trim().StartsWith("size=")) {
                        long.TryParse(line.Trim().Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                    }
                }
            } catch {
                return false;
            }
            if (size <= 0) return false;

            // The zip is written inside the client folder and removed by the finally block,
            // whether the download and unpacking succeed or fail.
            string zip = Path.Combine(clientDir, "_client_full.zip.bldl");
            // The trailing backslash makes the prefix test below exact: with root "C:\game\", the
            // path "C:\game2\x.dll" does not match, even though it starts with "C:\game".
            string root = Path.GetFullPath(clientDir).TrimEnd('\\') + "\\";
            try {
                try {
                    using (WebClient wc = NewClient()) {
                        // The file name is appended directly to patchUrl, so patchUrl has to end
                        // with a slash.
                        await wc.DownloadFileTaskAsync(new Uri(patchUrl + "full/client.zip"), zip);
                    }
                    SetStatus("Unpacking game files…");
                    // Unpacking runs on a pool thread so the UI stays responsive. The status text
                    // is set before it, while still on the UI context.
                    await Task.Run(() => {
                        using (ZipArchive archive = ZipFile.OpenRead(zip)) {
                            foreach (ZipArchiveEntry entry in archive.Entries) {
                                // GetFullPath resolves ".." segments. An entry such as "../x.dll"
                                // therefore lands outside root and is skipped by the next check.
                                string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;   // nothing outside the client folder
                                // An entry with an empty Name is a directory entry whose FullName
                                // ends in '/'. It is created as a folder so that empty folders
                                // from the archive exist too.
                                if (entry.Name.Length == 0) {
                                    Directory.CreateDirectory(dest);
                                    continue;
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                                // Existing client files are overwritten. Files already written
                                // stay in place if a later entry fails.
                                entry.ExtractToFile(dest, true);
                            }
                        }
                    });
                    fullPackageUsed = true;
                    return true;
                } catch (Exception ex) {
                    // A failure in either the download or the unpacking returns false, so the
                    // caller falls back to loading each file.
                    SetStatus("Package download failed (" + ex.Message + "). Loading files one by one…");
                    return false;
                }
            } finally {
                // The early returns above happen before this try block, so this cleanup only runs
                // once a zip path may exist. A failed delete is ignored.
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        // One manifest file: gzip download → unpack → SHA-1 check → replace the target.
        private async Task DownloadEntryAsync(ManifestEntry f, string target, Action<int> progress) {
            // The parent folder is created first because both temp files live beside the target.
            // This keeps File.Move on the same volume.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string gz = target + ".bldl";
            string tmp = target + ".blnew";
            try {
                using (WebClient wc = NewClient()) {
                    if (progress != null) {
                        // Only the raw download percentage is reported. Unpacking and hashing
                        // report nothing until the final 100.
                        wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { progress(e.ProgressPercentage); };
                    }
                    await wc.DownloadFileTaskAsync(new Uri(FileUrl(f.Path)), gz);
                }
                // Decompression, hashing and the swap run on a pool thread. An exception thrown
                // inside surfaces through the await.
                await Task.Run(() => {
                    using (FileStream input = File.OpenRead(gz)) {
                        using (GZipStream unzip = new GZipStream(input, CompressionMode.Decompress)) {
                            using (FileStream output = File.Create(tmp)) {
                                unzip.CopyTo(output);
                            }
                        }
                    }
                    // Sha1OfFile returns lowercase hex, and the manifest hash may use either case.
                    // On a mismatch the old target stays untouched and the finally block removes
                    // the bad temp file.
                    if (!string.Equals(Sha1OfFile(tmp), f.Sha1, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("Checksum mismatch (download corrupted)");
                    }
                    // File.Move fails when the destination exists, so the old file is deleted
                    // first. The target is briefly missing between the two calls.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmp, target);
                });
                if (progress != null) progress(100);
            } finally {
                // After a successful move the .blnew file no longer exists, so only the .bldl
                // download is removed. Errors still propagate to the caller once these deletes
                // have run.
                try { if (File.Exists(gz)) File.Delete(gz); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // Web news (JSON): up to 10 items into the news box, plus crown/MVP for the fame card.
        private async void LoadWebNewsAsync() {
            // Exceptions cannot reach a caller of an async void method, so the whole body sits
            // inside a catch-all. A failure anywhere keeps the current news text and fame values.
            try {
                string json;
                using (WebClient wc = NewClient()) {
                    string url = LauncherIniGet(clientDir, "NewsUrl");
                    // A configured NewsUrl overrides the default. The tick count is appended as a
                    // query value so every request has a distinct URL.
                    json = await wc.DownloadStringTaskAsync(new Uri((url.Length > 0 ? url : "https://news.example/data/news.json") + "?t=" + DateTime.UtcNow.Ticks));
                }
                Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object value;
                // Anything other than an array under "items" leaves items null. The news box is
                // then left alone, but the fame part below still runs.
                ArrayList items = data.TryGetValue("items", out value) ? value as ArrayList : null;
                StringBuilder sb = new StringBuilder();
                int count = 0;
                List<string[]> meta = new List<string[]>();
                if (items != null) {
                    foreach (object o in items) {
                        Dictionary<string, object> item = o as Dictionary<string, object>;
                        if (item == null) continue;
                        string title = CleanNews(item.ContainsKey("title") ? Convert.ToString(item["title"]) : "");
                        string text = CleanNews(item.ContainsKey("text") ? Convert.ToString(item["text"]) : "");
                        // An item without a title after cleaning is dropped entirely and does not
                        // count toward the limit of 10.
                        if (title.Length == 0) continue;
                        long time = 0;
                        // time is read as Unix seconds. A missing or non-numeric value leaves 0,
                        // and the item then has no date prefix.
                        try { time = Convert.ToInt64(item.ContainsKey("time") ? item["time"] : (object)0); } catch { }
                        string date = time > 0 ? DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime.ToString("dd.MM.yy") : "";
                        // Text over 220 characters becomes at most 217 characters plus "...". For
                        // example, a 300-character text is cut to 217, trimmed, and then "..." is
                        // appended.
                        if (text.Length > 220) text = text.Substring(0, 217).TrimEnd() + "...";
                        // Posts are separated by a blank line, with the optional date and the
                        // title on the first line. ParseNews splits news text back into items on
                        // exactly this layout.
                        if (sb.Length > 0) sb.Append("\n\n");
                        sb.Append((date.Length > 0 ? date + " " : "") + title + "\n" + text);
                        string tag = item.ContainsKey("tag") ? Convert.ToString(item["tag"]) : "news";
                        string id = item.ContainsKey("id") ? Convert.ToString(item["id"]) : "";
                        // Each kept post adds one meta row at the same index: [category, id]. The
                        // category is reduced to patch, event or news, and the id is kept only if
                        // it has 1 to 22 digits, otherwise it is empty. OnMouseDown uses the id to
                        // build the news link.
                        meta.Add(new string[] { tag == "patch" || tag == "event" ? tag : "news", Regex.IsMatch(id, "^\\d{1,22}$") ? id : "" });
                        if (++count >= 10) break;
                    }
                }
                // An empty or unusable feed keeps the previous news and meta, so both lists always
                // stay the same length.
                if (count > 0) {
                    webNewsMeta.Clear();
                    webNewsMeta.AddRange(meta);
                    news.Text = sb.ToString();
                    Invalidate();
                }
                Dictionary<string, object> fame = data.TryGetValue("fame", out value) ? value as Dictionary<string, object> : null;
                if (fame != null) {
                    string crown = fame.ContainsKey("crown") ? Convert.ToString(fame["crown"]).Trim() : "";
                    string mvp = fame.ContainsKey("mvp") ? Convert.ToString(fame["mvp"]).Trim() : "";
                    // Blank values do not overwrite. RefreshLauncherNews fills these fields only
                    // while they still hold "-", so non-blank web values win in either arrival
                    // order.
                    if (crown.Length > 0) fameCrown = crown;
                    if (mvp.Length > 0) fameMvp = mvp;
                    Invalidate(RectFame);
                }
            } catch { }
        }

        private async void PlayButton_Click(object sender, EventArgs e) {
            // playChecking blocks a second click while the version check is running, and starting
            // blocks a click while a launch is in progress.
            if (!ready || starting || playChecking) return;

            // Dev mode (Debug): skip the server check.
            if (devMode) {
                StartGame();
                return;
            }

            // If the game is already running, don't check for updates — the client
            // can't be patched while Neuz.exe is running (files locked). Just play.
            if (Process.GetProcessesByName("Neuz").Length > 0) {
                StartGame();
                return;
            }

            // SetReady(false) disables the play button for the duration of the check.
            playChecking = true;
            SetReady(false);
            SetStatus("Checking for updates…");

            bool needUpdate = false;
            try {
                string txt = await DownloadText("manifest.txt");
                Manifest remote = Manifest.Parse(txt);
                // Any difference in version string counts as an update, not only a higher one.
                // Having no local manifest also forces an update.
                needUpdate = (manifest == null || remote.Version != manifest.Version);
            } catch {
                // Can't reach the server: offline mode — just play what's on the disk.
            }

            // The flag is cleared before patching, so it only covers the version request itself.
            playChecking = false;

            if (needUpdate) {
                await CheckAndPatch(false);
                // The game starts only if CheckAndPatch leaves the form ready.
                if (ready) StartGame();   // update finished → continue like nothing happened
                return;
            }

            SetStatus("✔ Everything is up to date. Ready to play!");
            SetReady(true);
            StartGame();
        }

        private async void RefreshLauncherNews() {
            // LoadWebNewsAsync is async void and is not awaited, so the web news and this text
            // file load concurrently.
            LoadWebNewsAsync();
            try {
                string txt = await DownloadText("halloffame.txt");
                // A leading byte-order mark would otherwise become part of the first key, and that
                // key would match nothing.
                txt = txt.TrimStart('\uFEFF');
                foreach (string line in txt.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                    int p = line.IndexOf('=');
                    // A line with no '=' or with '=' as its first character is skipped.
                    if (p <= 0) continue;
                    string key = line.Substring(0, p).Trim().ToLowerInvariant();
                    string val = line.Substring(p + 1).Trim();
                    // An empty value becomes "-", the same placeholder the fill-only checks below
                    // test for.
                    if (val.Length == 0) val = "-";
                    // lord always takes the file's value. mvp and crown only fill slots still
                    // holding "-".
                    if (key == "lord") fameLord = val;
                    else if (key == "mvp" && fameMvp == "-") fameMvp = val;   // only fill blanks
                    else if (key == "crown" && fameCrown == "-") fameCrown = val;
                }
                Invalidate(RectFame);
            } catch { }
        }

        // ONLINE / OFFLINE indicator: TCP-poke the certifier port on the
        // manifest server with a short timeout.
        private async void CheckServerStatus(string host = null) {
            bool online = false;
            // DEV MODE: local server.
            if (host == null) host = devMode ? "127.0.0.1" : (manifest != null ? manifest.Server : "");
            if (string.IsNullOrEmpty(host)) {
                lblServer.Text = "unknown";
                return;
            }
            try {
                using (TcpClient c = new TcpClient()) {
                    Task conn = c.ConnectAsync(host, CertifierPort);
                    // The server counts as online only if the connect task finishes first and the
                    // socket reports connected. A refused connection completes the task faulted,
                    // so Connected stays false.
                    var done = await Task.WhenAny(conn, Task.Delay(2000));   // 2s cap
                    online = (done == conn && c.Connected);
                }
            } catch { }
            // serverOnline keeps the last probe result for other code. The label colour follows
            // the same value.
            serverOnline = online;
            lblServer.Text = online ? "Online" : "Offline";
            lblServer.ForeColor = online ? Color.FromArgb(20, 140, 70) : Color.FromArgb(190, 40, 40);   // green/red
        }

        struct POINT { public int X, Y; }
        struct SIZE { public int W, H; }
        /// <summary>
        /// Pack = 1 keeps the four byte fields contiguous with no padding. POINT, SIZE and this
        /// struct follow the sequential Win32 layouts they are passed as.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION { public byte Op, Flags, Alpha, Format; }   // 4 bytes
        /// <summary>
        /// 3 ints + 2 shorts + 6 ints = 40 bytes, which is the header size Win32 expects in Size.
        /// </summary>
        struct BITMAPINFOHEADER {
            public int Size, Width, Height;
            public short Planes, BitCount;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
        }
    }
}
