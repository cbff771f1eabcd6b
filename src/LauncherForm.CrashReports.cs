using System;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace VeldeMex
{
    internal partial class LauncherForm : Form
    {
        // Sends the pending crash_*.txt reports (with their .dmp files) to the crash collector.
        async void SendPendingCrashReports()
        {
            if (crashBusy) return;
            crashBusy = true;
            try
            {
                string dir = Path.Combine(clientDir, "CrashReports");
                if (!Directory.Exists(dir)) return;
                // Newest first; all but the five newest and anything older than 14 days are dropped unsent.
                var txts = new DirectoryInfo(dir).GetFiles("crash_*.txt").OrderByDescending(f => f.Name).ToList();
                foreach (var f in txts.Where((f, i) => i >= 5 || f.LastWriteTime < DateTime.Now.AddDays(-14)).ToList())
                {
                    DeleteCrash(f.FullName);
                    txts.Remove(f);
                }
                if (txts.Count == 0) return;
                string pref = LauncherIniGet(clientDir, "CrashReports").ToLowerInvariant();
                if (pref == "never") { foreach (var f in txts) DeleteCrash(f.FullName); return; }
                string endpoint = CrashUrl();
                if (endpoint == null) return;              // no collector configured
                if (pref != "always")
                {
                    bool remember;
                    bool yes = AskSendCrash(txts.Count, out remember);
                    if (remember) LauncherIniSet(clientDir, "CrashReports", yes ? "always" : "never");
                    if (!yes) { foreach (var f in txts) DeleteCrash(f.FullName); return; }
                }
                int sent = 0;
                foreach (var f in txts)
                    if (await SendCrash(endpoint, f.FullName)) { sent++; DeleteCrash(f.FullName); }
                if (sent > 0) SetStatus("✔ Crash report sent. Thank you for helping us!");
            }
            catch { }                                      // never let reporting throw
            finally { crashBusy = false; }
        }

        static async Task<bool> SendCrash(string url, string txt)
        {
            try
            {
                string report = File.ReadAllText(txt, Encoding.ASCII);
                if (!report.StartsWith("VelviRioCrash=1")) return true;   // malformed - drop it
                if (report.Length > 60000) report = report.Substring(0, 60000);

                // Optional compressed minidump next to the report (<= 4 MB after gzip).
                byte[] gz = null;
                string dmp = Path.ChangeExtension(txt, ".dmp");
                if (File.Exists(dmp) && new FileInfo(dmp).Length < 16 * 1024 * 1024)
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var gs = new GZipStream(ms, CompressionLevel.Optimal, true))
                        {
                            byte[] raw = File.ReadAllBytes(dmp);
                            gs.Write(raw, 0, raw.Length);
                        }
                        if (ms.Length <= 4 * 1024 * 1024) gz = ms.ToArray();
                    }
                }

                string boundary = "----VelviRio" + Guid.NewGuid().ToString("N");
                var body = new MemoryStream();
                Action<string> w = s => { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
                w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"report\"\r\n\r\n" + report + "\r\n");
                if (gz != null)
                {
                    w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"dump\"; filename=\"crash.dmp.gz\"\r\nContent-Type: application/gzip\r\n\r\n");
                    body.Write(gz, 0, gz.Length);
                    w("\r\n");
                }
                w("--" + boundary + "--\r\n");

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Timeout = 30000;
                req.UserAgent = "VeldeMex";
                byte[] payload = body.ToArray();
                req.ContentLength = payload.Length;
                // the async calls ignore Timeout, so the request is aborted when it runs out
                using (var cts = new CancellationTokenSource(req.Timeout))
                using (cts.Token.Register(req.Abort))
                {
                    using (var rs = await req.GetRequestStreamAsync()) await rs.WriteAsync(payload, 0, payload.Length);
                    using (var resp = await req.GetResponseAsync())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                        return (await sr.ReadToEndAsync()).Trim() == "ok";
                }
            }
            catch { return false; }
        }

        // The launcher's own settings: VeldeMex.ini, "key value" lines as in neuz.ini.
        static string LauncherIniGet(string dir, string key)
        {
            string[] v = new NeuzIni(Path.Combine(dir, "VeldeMex.ini")).Get(key);
            return v == null ? "" : string.Join(" ", v);
        }

        static void LauncherIniSet(string dir, string key, string value)
        {
            var ini = new NeuzIni(Path.Combine(dir, "VeldeMex.ini"));
            ini.Set(key, value);
            ini.Save();
        }

        // The crash collector's address, null when none is set.
        string CrashUrl()
        {
            string url = LauncherIniGet(clientDir, "CrashUrl");
            return url.Length > 0 ? url : null;
        }

        bool AskSendCrash(int count, out bool remember)
        {
            using (var f = new Form { Text = "VelviRio", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                                      ClientSize = new System.Drawing.Size(380, 150), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                var box = new CheckBox { Text = "Remember my choice", Bounds = new System.Drawing.Rectangle(16, 70, 240, 24) };
                var yes = new Button { Text = "Send", DialogResult = DialogResult.Yes, Bounds = new System.Drawing.Rectangle(176, 108, 90, 28) };
                var no = new Button { Text = "Don't send", DialogResult = DialogResult.No, Bounds = new System.Drawing.Rectangle(274, 108, 90, 28) };
                f.Controls.AddRange(new Control[] { new Label { Bounds = new System.Drawing.Rectangle(16, 14, 348, 50),
                    Text = "The game closed unexpectedly (" + count + " crash report" + (count == 1 ? "" : "s") + ").\nSend them to help us fix it?" }, box, yes, no });
                f.AcceptButton = yes;
                f.CancelButton = no;
                bool send = f.ShowDialog(this) == DialogResult.Yes;
                remember = box.Checked;
                return send;
            }
        }

        // The report and its minidump.
        static void DeleteCrash(string txt)
        {
            try { File.Delete(txt); File.Delete(Path.ChangeExtension(txt, ".dmp")); } catch { }
        }

        async Task<string> FetchPatchFile(string name)
        {
            string url = patchUrl + name + (IsHttp ? "?t=" + DateTime.UtcNow.Ticks : "");
            using (WebClient c = NewClient())
                return await c.DownloadStringTaskAsync(new Uri(url));
        }
    }
}
