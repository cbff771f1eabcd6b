/*
 * Parses a line-based, tab-separated update manifest, reads and edits a whitespace-separated
 * key-value settings file, and holds small state objects for text, a progress bar and buttons
 * drawn by an owner control. Manifest.Parse builds a new Manifest from the full text in one pass.
 * NeuzIni reads its file once in the constructor and keeps every line in memory, and Set changes
 * only that copy until Save writes it back. The UI classes keep a reference to their owner Control
 * and call Invalidate when certain setters change, so the owner repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VeldeMex
{
    // ---------------- Manifest (plain text, server-provided) ----------------
    // line-based, tab separated:
    //   version  <int>
    //   server   <address>
    //   discord  <link>
    //   homepage <link>
    //   delete   <relpath>
    //   file	<relpath>	<size>	<sha1>	<gzsize>	<flags>   (flags containing 'k': keep)
    internal class ManifestEntry
    {
        /// <summary>
        /// Keep is true when the flags column contains a lowercase k anywhere, so "rk" gives true
        /// and "K" gives false.
        /// </summary>
        public string Path; public long Size; public string Sha1; public long GzSize; public bool Keep;
    }

    internal class Manifest
    {
        public int Version;
        public string Server = "";
        public string Discord = "";
        public string Homepage = "";
        public List<ManifestEntry> Files = new List<ManifestEntry>();
        public List<string> Deletes = new List<string>();

        // reject dangerous server-provided paths (zip-slip style)
        private static bool IsSafeRelPath(string r)
        {
            // Rejects empty paths, any path containing "..", any path with a colon, and rooted
            // paths such as "\x" or "C:\x".
            return !string.IsNullOrEmpty(r) && !r.Contains("..") && !r.Contains(":") && !Path.IsPathRooted(r);
        }

        public static Manifest Parse(string text)
        {
            // The byte-order mark is stripped first, otherwise a file saved with one would fail
            // the header check below.
            text = text.TrimStart('\uFEFF');
            if (!text.StartsWith("#VELVIRIO-MANIFEST")) throw new InvalidDataException("Invalid manifest");
            var m = new Manifest();
            // Blank lines are dropped, and the header line is ignored because its first column
            // matches no key.
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = line.Split('\t');
                // Lines with unknown keys or too few columns are skipped. For repeated scalar keys
                // the last one wins, and Files and Deletes keep every entry. A version that does
                // not parse leaves Version at 0.
                if (p[0] == "version" && p.Length > 1) int.TryParse(p[1], out m.Version);
                else if (p[0] == "server" && p.Length > 1) m.Server = p[1];
                else if (p[0] == "discord" && p.Length > 1) m.Discord = p[1];
                else if (p[0] == "homepage" && p.Length > 1) m.Homepage = p[1];
                else if (p[0] == "delete" && p.Length > 1 && IsSafeRelPath(p[1])) m.Deletes.Add(p[1]);
                else if (p[0] == "file" && p.Length >= 6 && IsSafeRelPath(p[1]))
                    m.Files.Add(new ManifestEntry
                    {
                        Path = p[1],
                        Size = long.Parse(p[2], CultureInfo.InvariantCulture),
                        Sha1 = p[3],
                        GzSize = long.Parse(p[4], CultureInfo.InvariantCulture),
                        Keep = p[5].Contains("k")
                    });
            }
            return m;
        }
    }

    // ---------------- neuz.ini - key-value lines ----------------
    internal class NeuzIni
    {
        private readonly string path;
        /// <summary>
        /// Comment and blank lines are kept so that Save writes them back unchanged.
        /// </summary>
        private readonly List<string> lines;

        public NeuzIni(string path)
        {
            this.path = path;
            // A missing file starts an empty list. Exists checks the disk on each call, so it
            // turns true after Save.
            lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.Default).ToList() : new List<string>();
        }

        public bool Exists { get { return File.Exists(path); } }

        /// <summary>
        /// Returns the first matching line. The key is the text before the first space or tab,
        /// compared without case, and lines starting with // are skipped.
        /// </summary>
        private int Find(string key)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i].TrimStart();
                if (l.StartsWith("//")) continue;
                var sp = l.IndexOfAny(new[] { ' ', '\t' });
                var k = sp < 0 ? l : l.Substring(0, sp);
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public string[] Get(string key)
        {
            var i = Find(key);
            // Quotes are not removed, so "Sound 1 1.0 0.5" gives ["1","1.0","0.5"] and ip "" gives
            // the two-character string "". Returns null when the key is absent.
            return i < 0 ? null : lines[i].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        }

        public int GetInt(string key, int def, int index = 0)
        {
            var v = Get(key);
            int r;
            // Falls back to def when the key is missing, the index is past the values, or the text
            // is not an integer.
            return v != null && v.Length > index && int.TryParse(v[index], out r) ? r : def;
        }

        public float GetFloat(string key, float def, int index = 0)
        {
            var v = Get(key);
            float r;
            // For example, GetFloat("Sound", 0, 2) reads "0.5" as 0.5 on any machine culture.
            return v != null && v.Length > index && float.TryParse(v[index], NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def;
        }

        public void Set(string key, string value)
        {
            // The whole line is replaced, so every value goes in one string, e.g.
            // Set("resolution", "1280 720"). A new key is appended at the end.
            var line = key + " " + value;
            var i = Find(key);
            if (i >= 0) lines[i] = line; else lines.Add(line);
        }

        public void Save()
        {
            File.WriteAllLines(path, lines, Encoding.Default);
        }

        public Dictionary<string, string> All()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                var l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("//")) continue;
                var sp = l.IndexOfAny(new[] { ' ', '\t' });
                var k = sp < 0 ? l : l.Substring(0, sp);
                // Later duplicate keys overwrite earlier ones here, while Find returns the first.
                // A key with no value maps to "".
                d[k] = sp < 0 ? "" : l.Substring(sp + 1).Trim();
            }
            return d;
        }

        public static void CreateDefault(string path)
        {
            // A 1366x768 screen fails the height test and gets "1024 768".
            var res = (Screen.PrimaryScreen.Bounds.Width >= 1366 && Screen.PrimaryScreen.Bounds.Height >= 800) ? "1280 720" : "1024 768";
            File.WriteAllLines(path, new[]
            {
                "// neuz browser ini file",
                "",
                "// option",
                "resolution " + res,
                "fullscreen 0",
                "texture 1",
                "view 1",
                "detail 1",
                "distant 1",
                "shadow 2",
                "Sound 1 1.0 0.5",
                "SFXLEVEL 5",
                "WEATHEREFFECT 1",
                "ip \"\""
            }, Encoding.Default);
        }
    }

    // ---------------- text and progress bar ----------------
    internal class UiText
    {
        private readonly Control owner;
        private Color color;
        private string text = "";
        public UiText(Control owner, Color color) { this.owner = owner; this.color = color; }
        /// <summary>
        /// Null becomes "", and every assignment repaints, even when the text is unchanged.
        /// </summary>
        public string Text { get { return text; } set { text = value ?? ""; owner.Invalidate(); } }
        public Color ForeColor { get { return color; } set { color = value; owner.Invalidate(); } }
    }

    internal class UiBar
    {
        private readonly Control owner;
        private int value;
        public UiBar(Control owner) { this.owner = owner; }
        public int Value
        {
            get { return value; }
            // The value is clamped to 0..100, so 150 becomes 100 and -5 becomes 0. A repaint
            // happens only when the clamped value differs.
            set { var v = Math.Max(0, Math.Min(100, value)); if (v != this.value) { this.value = v; owner.Invalidate(); } }
        }
    }

    // ---------------- ui button ----------------
    internal class UiButton
    {
        private readonly Control owner;
        public Rectangle Bounds;
        public Image Img;
        public string Caption;
        public Action OnClick;
        public bool Hover, Pressed, Round;
        public string Tip;
        public float CaptionSize = 11f;
        private bool enabled = true;
        public UiButton(Control owner) { this.owner = owner; }
        /// <summary>
        /// Only Enabled repaints on change. Assigning the public fields does not invalidate the
        /// owner.
        /// </summary>
        public bool Enabled { get { return enabled; } set { enabled = value; owner.Invalidate(); } }
        public Color BackColor { get; set; }
    }
}
