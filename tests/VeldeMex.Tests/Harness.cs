/*
 * Shared test plumbing. Ui runs one message-pumping thread, routes every form call through it and
 * reads private members by reflection; Dirs makes a throw-away client and patch folder pair and
 * writes manifests and gzip files into it; Web serves a folder over HTTP on a free loopback port
 * and records requests. Tests build a Dirs, optionally a Web on its Root or Patch folder, start a
 * LauncherForm with Ui.Start or Ui.Do, and assert on status text, files and the Web log. Disposing
 * Dirs closes all forms before deleting the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldeMex.Tests
{
    // One Windows Forms thread for all tests, as Mono wants; the launcher's awaits come back to it.
    static class Ui
    {
        /// <summary>
        /// Handle owner on the UI thread; Invoke on it runs a delegate there and waits for the
        /// result.
        /// </summary>
        static readonly Control marshal;

        static Ui()
        {
            var made = new ManualResetEventSlim();
            Control c = null;
            // CreateControl forces the window handle so Invoke works before any form exists;
            // Application.Run then keeps pumping messages, and IsBackground lets the test process
            // exit while it still runs.
            var t = new Thread(() => { c = new Control(); c.CreateControl(); made.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Blocks until the control exists, so marshal is never read as null.
            made.Wait();
            marshal = c;
        }

        public static T Do<T>(Func<T> f) { return (T)marshal.Invoke(f); }
        public static void Do(Action a) { marshal.Invoke(a); }

        public static void Until(Func<bool> done, int ms = 30000, Func<string> seen = null)
        {
            var clock = Stopwatch.StartNew();
            // The condition is evaluated on the UI thread every 50 ms; after ms milliseconds (30 s
            // by default) it throws, adding the seen text, such as the current status, to the
            // message.
            while (!Do(done))
            {
                if (clock.ElapsedMilliseconds > ms) throw new TimeoutException("condition not reached" + (seen != null ? ", saw: " + Do(seen) : ""));
                Thread.Sleep(50);
            }
        }

        // starts the launcher in a client folder as Main does, and waits for the end of its first check
        public static LauncherForm Start(string clientDir)
        {
            // Only creation and Show run on the UI thread; the waiting happens on the test thread,
            // leaving the UI thread free for the launcher's work.
            var form = Do(() => { var f = new LauncherForm(clientDir); f.Show(); return f; });
            Until(() => Done(form), seen: () => Status(form));
            return form;
        }

        // the check has ended: its last status is out
        public static bool Done(LauncherForm f) { string s = Status(f); return s.StartsWith("✔") || s.StartsWith("⚠") || s.StartsWith("✘"); }

        /// <summary>
        /// lblStatus is read by reflection and cast to UiText; its Text carries the prefixes Done
        /// looks for.
        /// </summary>
        public static string Status(LauncherForm f) { return ((UiText)Get<object>(f, "lblStatus")).Text; }

        /// <summary>
        /// The open-form list is copied first, because disposing a form removes it from
        /// Application.OpenForms while that collection is being walked.
        /// </summary>
        public static void CloseAll() { Do(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose(); }); }

        public static T Get<T>(object o, string field)
        {
            // Looks at public and non-public instance fields only; a wrong name makes GetField
            // return null, and GetValue then throws.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Picks the first method with this name and argument count, instance or static; if
            // none matches, First throws, and overloads with equal counts are not told apart.
            var m = o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                     .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            // Runs on the UI thread; a static method gets a null target, and exceptions come back
            // wrapped by reflection.
            return Do(() => m.Invoke(m.IsStatic ? null : o, args));
        }

        public static void Click(LauncherForm f, string button) { Do(() => ((UiButton)Get<object>(f, button)).OnClick()); }
    }

    // a client folder and a patch source folder, removed at the end
    class Dirs : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) gives each instance its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "veldemex-" + Guid.NewGuid().ToString("N"));
        public string Client { get { return Path.Combine(Root, "client"); } }
        public string Patch { get { return Path.Combine(Root, "patch"); } }

        public Dirs(string patchUrl = null)
        {
            Directory.CreateDirectory(Client);
            Directory.CreateDirectory(Patch);
            // PatchUrl.txt tells the launcher where the patch source is: the local Patch folder
            // unless a URL or other path is passed.
            File.WriteAllText(Path.Combine(Client, "PatchUrl.txt"), patchUrl ?? Patch);
        }

        public string C(string rel) { return Path.Combine(Client, rel); }
        public void Write(string rel, string text) { Directory.CreateDirectory(Path.GetDirectoryName(C(rel))); File.WriteAllText(C(rel), text); }

        // manifest.txt and files/<path>.gz from the given files; extra lines as they are
        public void Publish(Dictionary<string, string> files, string extra = "", string keep = "", string server = "localhost")
        {
            // Fixed header: marker line, version 3, the server name (which PatchTests expects to
            // find as the ip in neuz.ini), homepage and discord.
            var sb = new StringBuilder("#VELVIRIO-MANIFEST\nversion\t3\nserver\t" + server + "\nhomepage\thttp://home.test/\ndiscord\thttp://discord.test/\n");
            foreach (var kv in files)
            {
                byte[] data = Encoding.UTF8.GetBytes(kv.Value);
                string gz = Path.Combine(Patch, "files", kv.Key + ".gz");
                Directory.CreateDirectory(Path.GetDirectoryName(gz));
                // The using block ends before the manifest line is built, so the gzip stream is
                // flushed and closed and FileInfo reads the final compressed size.
                using (var o = new GZipStream(File.Create(gz), CompressionMode.Compress)) o.Write(data, 0, data.Length);
                // Columns are path, plain size, SHA-1 of the plain bytes, compressed size and k or
                // -. keep is comma-separated; an empty keep splits into one empty entry and marks
                // no file. For example, config.txt with text defaults gives size 8 and flag k when
                // keep is config.txt.
                sb.AppendFormat("file\t{0}\t{1}\t{2}\t{3}\t{4}\n", kv.Key, data.Length, Sha1(data), new FileInfo(gz).Length, keep.Split(',').Contains(kv.Key) ? "k" : "-");
            }
            // extra is appended unchanged after the file lines, as the delete lines in PatchTests
            // are.
            File.WriteAllText(Path.Combine(Patch, "manifest.txt"), sb + extra);
        }

        // the stand-in game stubs/Neuz.c, built into the client folder as the README says
        public void BuildGame()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            // WaitForExit makes sure the executable is written before the test goes on; gcc has to
            // be on the PATH.
            Process.Start("gcc", "-o \"" + C("Neuz.exe") + "\" \"" + Path.Combine(dir.FullName, "stubs", "Neuz.c") + "\"").WaitForExit();
        }

        /// <summary>
        /// Lowercase hex, two digits per byte, so 40 characters for SHA-1.
        /// </summary>
        public static string Sha1(byte[] d) { using (var s = SHA1.Create()) return string.Concat(s.ComputeHash(d).Select(b => b.ToString("x2"))); }

        public void Dispose()
        {
            // Forms are closed first so nothing the launcher opened in the folder is still in use;
            // a failed delete is ignored.
            Ui.CloseAll();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    // a static web server on this machine for a folder, with byte ranges; POSTs are kept and answered "ok"
    class Web : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        public readonly string Url;
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<byte[]> Posts = new ConcurrentQueue<byte[]>();

        public Web(string root)
        {
            // Port 0 lets the system choose a free loopback port; that listener is stopped at once
            // so HttpListener can claim the same port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Url = "http://localhost:" + port + "/";
            http.Prefixes.Add(Url);
            http.Start();
            new Thread(() =>
            {
                // Requests are served one at a time; GetContext throws once the listener is
                // closed, which ends the thread, and a request that fails in Serve is dropped
                // without stopping the loop.
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    try { Serve(root, c); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(string root, HttpListenerContext c)
        {
            var rq = c.Request; var rs = c.Response;
            string range = rq.Headers["Range"];
            // Entries look like GET /full_package.zip bytes=0-99, which tests match by prefix.
            Log.Enqueue(rq.HttpMethod + " " + rq.Url.AbsolutePath + (range != null ? " " + range : ""));
            byte[] body;
            if (rq.HttpMethod == "POST")
            {
                // The raw body, multipart framing included, is kept for tests to decode.
                using (var ms = new MemoryStream()) { rq.InputStream.CopyTo(ms); Posts.Enqueue(ms.ToArray()); }
                body = Encoding.ASCII.GetBytes("ok");
            }
            else
            {
                // The URL path, unescaped and without its leading slash, is resolved relative to
                // root.
                string path = Path.Combine(root, Uri.UnescapeDataString(rq.Url.AbsolutePath.TrimStart('/')));
                if (!File.Exists(path)) { rs.StatusCode = 404; rs.Close(); return; }
                body = File.ReadAllBytes(path);
                if (range != null)
                {
                    // Substring(6) drops the bytes= prefix, and both ends must be numbers. The end
                    // is clamped to the last byte: for a 5000-byte file, bytes=4000-9999 gives to
                    // 4999, status 206, Content-Range bytes 4000-4999/5000 and a 1000-byte body.
                    var p = range.Substring(6).Split('-');
                    long from = long.Parse(p[0]), to = Math.Min(long.Parse(p[1]), body.Length - 1);
                    rs.StatusCode = 206;
                    rs.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
                    body = body.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                }
            }
            rs.ContentLength64 = body.Length;
            rs.OutputStream.Write(body, 0, body.Length);
            rs.Close();
        }

        /// <summary>
        /// Closing stops listening, which makes the pending GetContext throw and ends the serving
        /// thread.
        /// </summary>
        public void Dispose() { http.Close(); }
    }
}
