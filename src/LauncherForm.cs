/*
 * Paints the frameless launcher window and handles its mouse input, then runs the update pipeline
 * and the game launch. UpdateAsync loads manifest.json and version.txt, and CheckFiles uses a
 * SHA-1 cache keyed on size and write time to find stale files. It then deletes listed obsolete
 * files and tries the whole-client zip through TryFullPackage, otherwise fetching each file
 * through DownloadAndUnpack with retries. patchUrl may be an http(s) address or a local folder,
 * and DownloadText, TryFullPackage and DownloadAndUnpack branch on that. StartGame starts the
 * client with a splash that waits for its window, and WatchGame brings the launcher back when the
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeldeMex
{
    partial class LauncherForm : Form
    {
        /// <summary>
        /// Draws a highlight band over the bar. It takes the bitmap that Bright returns for the bar
        /// area, cuts out the columns the band covers, and scales each column's alpha. With ramp
        /// true the alpha rises as 0.8·n², peaking at the right edge; otherwise it follows a sine
        /// bump peaking at 0.6 in the middle. For example, the centre column (n = 0.5) gets 0.2
        /// with ramp and 0.6 without.
        /// </summary>
        void Glow(Graphics g, Image fill, RectangleF innerF, float x0, float width, bool ramp)
        {
            Rectangle inner = Rectangle.Round(innerF);
            Bitmap bmp = Bright(fill, inner);
            // off is the band start relative to the bar, and the band is clamped to the bar's
            // width. For example, with inner.X 100, x0 60 and width 70, off is -40, so columns 0
            // to 29 are drawn. If nothing overlaps, nothing is drawn.
            int off = (int)Math.Floor(x0) - inner.X, span = (int)Math.Ceiling(width);
            int x1 = Math.Max(0, off), x2 = Math.Min(inner.Width, off + span);
            if (x2 <= x1) return;
            using (Bitmap sub = bmp.Clone(new Rectangle(x1, 0, x2 - x1, inner.Height), PixelFormat.Format32bppArgb))
            {
                BitmapData data = sub.LockBits(new Rectangle(0, 0, sub.Width, sub.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] px = new byte[data.Stride * sub.Height];
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                for (int x = 0; x < sub.Width; x++)
                {
                    // n is measured from the band's own start using column centres, so it keeps
                    // running from 0 to 1 across the band even when part of it is clipped away.
                    float nrm = ((x1 + x - off) + 0.5f) / span;
                    float factor = ramp ? 0.80f * nrm * nrm : 0.60f * (float)Math.Sin(Math.PI * nrm);
                    for (int y = 0; y < sub.Height; y++)
                    {
                        // In 32bppArgb the bytes in memory run B, G, R, A, so +3 addresses the
                        // alpha byte of pixel x in row y.
                        int i = y * data.Stride + x * 4 + 3;
                        px[i] = (byte)(px[i] * Math.Max(0f, factor));
                    }
                }
                Marshal.Copy(px, 0, data.Scan0, px.Length);
                sub.UnlockBits(data);
                g.DrawImage(sub, new Rectangle(inner.X + x1, inner.Y, sub.Width, sub.Height));
            }
        }

        void DrawBar(Graphics g, Rectangle r, Image fill, float pct)
        {
            // The bar artwork is laid out for a height of 63 px, and s scales every inset. At
            // height 63, s is 1: the inner track starts 31.5 px in and 21.1 px down, is 31.8 px
            // high, and is 63 px narrower than r.
            float s = r.Height / 63.0f;
            RectangleF inner = new RectangleF(r.X + 31.5f * s, r.Y + 21.1f * s, r.Width - 63 * s, 31.8f * s);
            // only the filled portion
            float w = inner.Width * pct / 100f;
            if (w > 0.5f && fill != null)
            {
                GraphicsState st = g.Save();
                // The clip limits all fill drawing to the filled width, with 2 px of slack above
                // and below.
                g.SetClip(new RectangleF(inner.X, inner.Y - 2, w, inner.Height + 4));
                Draw3(g, fill, inner, FillCap);
                // The 70 px shimmer band travels from fully left of the track (shimmer 0) to the
                // end of the fill (shimmer 1). For example, with w 100 and shimmer 0.5, x0 is
                // inner.X - 70 + 85 = inner.X + 15.
                if (shimmer < 1f) Glow(g, fill, inner, inner.X - 70f + (w + 70f) * shimmer, 70f, false);
                // A 22 px ramp lights the leading edge of the fill until the bar is effectively
                // full.
                if (pct < 99.5f) Glow(g, fill, inner, inner.X + w - 22f, 22f, true);
                // Restoring the state removes the clip, so the frame and the percentage text are
                // not cut off.
                g.Restore(st);
            }
            if (imgBarOut != null) Draw3(g, imgBarOut, r, OutlineCap);  // frame on top: edges and rounded corners
            using (Font f = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                ShadowText(g, ((int)Math.Round(pct)) + " %", f, Color.White, inner, sf);
        }

        // frameless window + custom buttons ------------------------------------------------
        void DrawButton(Graphics g, UiButton b)
        {
            Rectangle rc = b.Bounds;
            // The one-pixel press offset applies only while the cursor is still over the pressed
            // button.
            if (b.Pressed && b.Hover) rc.Offset(0, 1);
            // Round buttons draw their icon from the Caption keyword instead of an image. This
            // branch returns before the image and text path below.
            if (b.Round)
            {
                RectangleF r = RectangleF.Inflate(rc, -1.5f, -1.5f);
                bool hot = b.Hover && b.Enabled;
                using (LinearGradientBrush br = new LinearGradientBrush(rc,
                    hot ? Color.FromArgb(255, 80, 158, 245) : Color.FromArgb(235, 48, 124, 222),
                    hot ? Color.FromArgb(255, 24, 80, 175) : Color.FromArgb(235, 12, 52, 135), LinearGradientMode.Vertical))
                    g.FillEllipse(br, r);
                using (Pen ring = new Pen(Color.FromArgb(240, 240, 200, 110), 1.8f)) g.DrawEllipse(ring, r);
                float cx = rc.X + rc.Width / 2f, cy = rc.Y + rc.Height / 2f, k = rc.Width * 0.2f;
                // Disabled round buttons draw their icon at alpha 110 instead of 255.
                int a = b.Enabled ? 255 : 110;
                // The shadow alpha is 110/255 of the icon alpha: 110 when enabled and 47 when
                // disabled.
                using (Pen shadow = new Pen(Color.FromArgb(a * 110 / 255, 5, 15, 40), 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (Pen ink = new Pen(Color.FromArgb(a, 255, 255, 255), 2.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    foreach (Pen p in new[] { shadow, ink })
                    {
                        // The shadow pen draws first, offset one pixel down and right, and the
                        // white ink draws over it at the exact position.
                        float o = p == shadow ? 1 : 0, x = cx + o, y = cy + o;
                        if (b.Caption == "—") g.DrawLine(p, x - k, y, x + k, y);
                        else if (b.Caption == "gear")
                        {
                            // The gear is 8 spokes at 45° steps between radii 0.72k and 1.15k, a
                            // ring at the inner radius and a small hub.
                            float rOut = k * 1.15f, rIn = k * 0.72f;
                            for (int i = 0; i < 8; i++)
                            {
                                double ang = i * Math.PI / 4;
                                g.DrawLine(p, x + (float)Math.Cos(ang) * rIn, y + (float)Math.Sin(ang) * rIn,
                                    x + (float)Math.Cos(ang) * rOut, y + (float)Math.Sin(ang) * rOut);
                            }
                            g.DrawEllipse(p, x - rIn, y - rIn, rIn * 2, rIn * 2);
                            g.DrawEllipse(p, x - k * 0.28f, y - k * 0.28f, k * 0.56f, k * 0.56f);
                        }
                        else if (b.Caption == "refresh")
                        {
                            float rr = k * 1.0f;
                            // With y pointing down, GDI+ sweeps clockwise from 50° through 280°,
                            // so the arc ends at 330° and leaves a 80° gap.
                            g.DrawArc(p, x - rr, y - rr, rr * 2, rr * 2, 50f, 280f);
                            double a0 = (50 + 280) * Math.PI / 180;
                            float ex = x + (float)Math.Cos(a0) * rr, ey = y + (float)Math.Sin(a0) * rr;
                            // This is the unit tangent at the arc's end in the direction of the
                            // sweep.
                            double tx = -Math.Sin(a0), ty = Math.Cos(a0);        // direction of travel
                            foreach (double sgn in new[] { 2.5, -2.5 })
                            {
                                // Each barb is the reversed tangent rotated by ±0.75 rad (2.5 ×
                                // 0.3) and drawn 0.75k long from the arc's end, which gives an
                                // arrowhead.
                                double rx = -tx * Math.Cos(sgn * 0.3) + (ty) * Math.Sin(sgn * 0.3),
                                       ry = -ty * Math.Cos(sgn * 0.3) - (tx) * Math.Sin(sgn * 0.3);
                                g.DrawLine(p, ex, ey, ex + (float)(rx * k * 0.75), ey + (float)(ry * k * 0.75));
                            }
                        }
                        else if (b.Caption.Length == 1)
                            using (Font f = new Font("Segoe UI", k * 2.4f, FontStyle.Bold, GraphicsUnit.Pixel))
                            using (SolidBrush br = new SolidBrush(p.Color))
                            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                                g.DrawString(b.Caption, f, br, x, y, sf);
                        else { g.DrawLine(p, x - k, y - k, x + k, y + k); g.DrawLine(p, x + k, y - k, x - k, y + k); }
                    }
                return;
            }
            if (b.Img != null)
            {
                // Image buttons scale RGB by 0.8 when disabled and 1.15 on hover, and drop alpha
                // to 0.85 when disabled.
                float v = !b.Enabled ? 0.8f : (b.Hover ? 1.15f : 1f);
                float alpha = b.Enabled ? 1f : 0.85f;
                ColorMatrix cm = new ColorMatrix(new float[][] {
                        new float[]{v,0,0,0,0}, new float[]{0,v,0,0,0}, new float[]{0,0,v,0,0},
                        new float[]{0,0,0,alpha,0}, new float[]{0,0,0,0,1}});
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    g.DrawImage(b.Img, rc, 0, 0, b.Img.Width, b.Img.Height, GraphicsUnit.Pixel, ia);
                }
            }
            if (!string.IsNullOrEmpty(b.Caption))
                using (Font f = new Font("Segoe UI", b.CaptionSize, FontStyle.Bold))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    ShadowText(g, b.Caption, f, b.Enabled ? Color.White : Color.FromArgb(215, 230, 250), rc, sf);
        }

        // posts separated by blank lines; first line is the title
        static List<NewsItem> ParseNews(string text)
        {
            // A null text gives an empty list. "\r\n" is normalised first so that blank-line
            // splitting works for either line ending.
            var list = new List<NewsItem>();
            foreach (var post in (text ?? "").Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A run of three or more newlines leaves leading newlines on the next post, and
                // the empty lines are dropped here.
                var lines = post.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                if (lines.Count == 0) continue;
                // Body lines are joined with single spaces, so line breaks inside a post are not
                // kept.
                var ni = new NewsItem { Title = lines[0], Body = string.Join(" ", lines.Skip(1)) };
                // Matches an optional bracketed day.month or day.month.year at the start, then an
                // optional dash or colon, then the title text. The split happens only if text
                // remains after the date, so a title that is just a date stays as the title.
                var m = Regex.Match(ni.Title, @"^\[?(\d{1,2}\.\d{1,2}\.(\d{2,4})?)\]?\s*[-–:]?\s*(.*)$");
                if (m.Success && m.Groups[3].Value.Length > 0) { ni.Date = m.Groups[1].Value; ni.Title = m.Groups[3].Value; }
                list.Add(ni);
            }
            return list;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            NortaVio.BlStyle.Hq(g);
            // Without frame artwork, a vertical gradient and a dark rounded channel for the
            // progress bar are painted instead.
            if (imgFrame == null)
                using (GraphicsPath ch = RoundRect(BarChannel, BarChannel.Height / 2f))
                using (var bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(22, 64, 140), Color.FromArgb(6, 18, 44), 90f))
                using (var cb = new SolidBrush(Color.FromArgb(210, 4, 14, 36)))
                {
                    g.FillRectangle(bg, ClientRectangle);
                    g.FillPath(cb, ch);
                }
            // For example, with 3 slides, slideIdx 2 and more than 5.4 s elapsed, index (2 + 1) %
            // 3 = 0 is shown. With one slide the index is never advanced.
            if (slides.Count > 0)   // the next slide shows from 5.4 s on, as its title does
                Cover(g, slides[slides.Count > 1 && slideClock.ElapsedMilliseconds > 5400 ? (slideIdx + 1) % slides.Count : slideIdx], SliderRect);
            else
                using (var sb = new LinearGradientBrush(SliderRect, Color.FromArgb(70, 150, 225), Color.FromArgb(12, 44, 110), 90f))
                    g.FillRectangle(sb, SliderRect);
            DrawSliderTop(g);
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                RenderMid(g, center);
        }

        UiButton HitTest(Point p)
        {
            // The list is searched backwards, so where bounds overlap, the button latest in the
            // list wins.
            for (int i = buttons.Count - 1; i >= 0; i--)
                if (buttons[i].Bounds.Contains(p)) return buttons[i];
            return null;
        }

        int NewsRowAt(Point pt)
        {
            // A card counts only if web news supplied a meta row for it, so cards without web data
            // are not clickable.
            int i = NewsCardAt(pt);
            return (i >= 0 && i < webNewsMeta.Count) ? i : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hit = HitTest(e.Location);
            bool dirty = false;
            // Repaints when either the old or the new mouse position is on a news card, so the
            // hover effect is both drawn and cleared. mouse is updated only after the old position
            // has been tested.
            bool ng = NewsRowAt(mouse) >= 0 || NewsRowAt(e.Location) >= 0; mouse = e.Location; if (ng) dirty = true;
            foreach (var b in buttons)
            {
                bool h = b == hit;
                if (b.Hover != h) { b.Hover = h; dirty = true; }
            }
            // The hand cursor shows over enabled buttons and over clickable news cards.
            Cursor = (hit != null && hit.Enabled) || NewsRowAt(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
            if (dirty) { hoverDirty = true; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            foreach (var b in buttons) { b.Hover = false; b.Pressed = false; }
            // (-1, -1) lies outside the window, so no news card reads as hovered after the mouse
            // leaves.
            mouse = new Point(-1, -1); Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var hit = HitTest(e.Location);
            // A press on a button, even a disabled one, ends here, so it never starts a window
            // drag.
            if (hit != null) { if (hit.Enabled) { hit.Pressed = true; Invalidate(); } return; }
            int ni = NewsRowAt(e.Location);
            // The id column holds only a digit string or an empty string, as filtered when the
            // news was loaded.
            if (ni >= 0) { OpenLink("https://launcher.example/news.html?id=" + webNewsMeta[ni][1], "News"); return; }
            // Any left press on empty space starts a window drag, because the window has no system
            // title bar. Releasing the capture lets the system take over the drag.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // HTCAPTION – drag the window
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var hit = HitTest(e.Location);
            foreach (var b in buttons)
            {
                // A click fires only when the release lands on the same enabled button that was
                // pressed. The flag is cleared and the form repainted before OnClick runs.
                if (b.Pressed && b == hit && b.Enabled && b.OnClick != null)
                { b.Pressed = false; Invalidate(); b.OnClick(); return; }
                b.Pressed = false;
            }
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (RectNews.Contains(e.Location))
            {
                // Each wheel event moves exactly one row, whatever the size of Delta.
                newsScroll += e.Delta > 0 ? -1 : 1;
                Invalidate();
            }
        }

        /// <summary>
        /// The "http" prefix also covers https. Anything else is treated as a folder path.
        /// </summary>
        bool IsHttp { get { return patchUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase); } }
        string FileUrl(string rel)
        {
            // Each path segment is escaped on its own so the slashes survive. For example,
            // "Data/My File.res" becomes patchUrl + "files/Data/My%20File.res.gz".
            return patchUrl + "files/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)) + ".gz";
        }

        static WebClient NewClient()
        {
            // A null Proxy skips proxy detection. TryFullPackage casts the result back to
            // FastWebClient, so this method has to keep creating that type.
            var c = new FastWebClient { Proxy = null };
            c.Headers[HttpRequestHeader.UserAgent] = "VeldeMex";
            c.Encoding = Encoding.UTF8;
            return c;
        }

        async Task<string> DownloadText(string name)
        {
            // The result is trimmed in both branches. In folder mode, '/' in the name is mapped to
            // the local separator.
            if (patchUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using (var wc = NewClient())
                    return (await wc.DownloadStringTaskAsync(new Uri(patchUrl + name))).Trim();
            }
            return File.ReadAllText(Path.Combine(patchUrl, name.Replace('/', Path.DirectorySeparatorChar))).Trim();
        }

        void RemoveObsolete(Manifest m)
        {
            if (m.Deletes.Count == 0) return;
            string clientRoot = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var keep = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (string d in m.Deletes)
            {
                try
                {
                    // Entries with "..", a colon or a leading slash are skipped before any path is
                    // built.
                    if (d.Contains("..") || d.Contains(":") || d.StartsWith("/") || d.StartsWith("\\")) continue;
                    // A path that is also listed in Files is never deleted, even if it appears in
                    // Deletes.
                    if (keep.Contains(d)) continue;
                    // The leaf name is the part after the last slash: "Data/x.dll" gives "x.dll".
                    // It is compared with NeverDelete regardless of folder.
                    string leaf = d.Substring(d.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                    if (NeverDelete.Any(x => string.Equals(x, leaf, StringComparison.OrdinalIgnoreCase))) continue;
                    string p = Path.GetFullPath(Path.Combine(clientRoot, d.Replace('/', Path.DirectorySeparatorChar)));
                    // This is a second check after normalisation: the resolved path must still lie
                    // under the client root.
                    if (!p.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only existing files are removed, and folders stay. Per-entry errors are
                    // ignored by the catch below.
                    if (File.Exists(p)) { File.Delete(p); n++; }
                }
                catch { }
            }
            if (n > 0) SetStatus(string.Format("Removed {0} outdated file(s).", n));
        }

        // local hash cache so quick checks only hash changed files --------------------------
        string CachePath { get { return Path.Combine(clientDir, "launcher.cache"); } }
        Dictionary<string, string> LoadCache()
        {
            // Keys ignore case, matching the case-insensitive paths used elsewhere. An unreadable
            // or missing cache gives an empty map, so every file is hashed again.
            var c = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(CachePath))
                    foreach (string line in File.ReadAllLines(CachePath, Encoding.UTF8))
                    {
                        int t = line.IndexOf('\t');
                        // A line without a tab, or starting with one, is skipped. A later
                        // duplicate key replaces the earlier one.
                        if (t > 0) c[line.Substring(0, t)] = line.Substring(t + 1);     // "relpath" -> "size|mtime|sha1"
                    }
            }
            catch { }
            return c;
        }
        void SaveCache(Dictionary<string, string> cache)
        {
            // The file is rewritten whole, one line per entry. A write failure is ignored and only
            // costs extra hashing next time.
            try { File.WriteAllLines(CachePath, cache.Select(kv => kv.Key + "\t" + kv.Value), Encoding.UTF8); } catch { }
        }
        static string Sha1OfFile(string path)
        {
            // FileShare.ReadWrite allows hashing a file another process holds open for writing.
            // The result is 40 lowercase hex characters.
            using (SHA1 sha = SHA1.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufSize))
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }
        static string LocalSha1(string full, string rel, Dictionary<string, string> cache, bool force)
        {
            var fi = new FileInfo(full);
            // The cache stores "size|ticks|sha1". A hit needs the stored value to start with the
            // current "size|ticks|": for a 1024-byte file with write time T, "1024|T|abc…" returns
            // "abc…".
            string key = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string cached;
            // force skips the cache and always hashes the file.
            if (!force && cache.TryGetValue(rel, out cached) && cached.StartsWith(key + "|")) return cached.Substring(key.Length + 1);
            string sha = Sha1OfFile(full);
            // A freshly computed hash only updates the map in memory. It reaches the disk when
            // SaveCache runs.
            cache[rel] = key + "|" + sha;
            return sha;
        }

        async Task UpdateAsync(bool fullCheck)
        {
            try
            {
                SetStatus((fullCheck ? "Checking" : "Quick check") + " for updates...");
                if (string.IsNullOrWhiteSpace(patchUrl)) throw new Exception("Could not read the update URL from PatchUrl.txt");
                string manifestJson = await DownloadText("manifest.json");
                string newVersion = await DownloadText("version.txt");

                // The default JSON length limit is raised so that a large manifest does not fail
                // to deserialize.
                var jss = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Manifest manifest;
                // A manifest that fails to parse is reported with a friendly message instead of
                // the parser error.
                try { manifest = jss.Deserialize<Manifest>(manifestJson); }
                catch { throw new Exception("Updates are temporarily unavailable — try again in a few minutes."); }

                var cache = LoadCache();
                // CheckFiles decides which manifest entries need fetching, using the hash cache
                // unless this is a full check.
                var toFetch = await CheckFiles(manifest.Files, cache, fullCheck);
                // Obsolete files are removed even when nothing needs to be fetched.
                RemoveObsolete(manifest);

                if (toFetch.Count > 0)
                {
                    SetStatus("Downloading via full package...");
                    // Even one stale file triggers the whole-client package first. The per-file
                    // loop runs only if that returns false.
                    if (!await TryFullPackage())
                    {
                        SetStatus((toFetch.Count == 1 ? "Updating 1 file" : "Updating " + toFetch.Count + " files") + "...");
                        string clientRoot = Path.GetFullPath(clientDir).TrimEnd('\\') + "\\";
                        for (int i = 0; i < toFetch.Count; i++)
                        {
                            var f = toFetch[i];
                            string target = Path.GetFullPath(Path.Combine(clientDir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
                            // Entries whose resolved path leaves the client folder are skipped
                            // without being downloaded.
                            if (!target.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase)) continue;
                            SetStatus("Updating file " + (i + 1) + " of " + toFetch.Count + ": " + f.Path);
                            // Each file gets up to 3 attempts, with a one-second pause after each
                            // failure. The third failure rethrows to the outer catch and ends the
                            // update.
                            for (int attempt = 0; attempt < 3; attempt++)
                            {
                                try
                                {
                                    // The first value is overall progress, (i·100 + pct) / count.
                                    // For example, with 4 files, i = 1 and pct = 50, it is 37. The
                                    // second value for a file other than the last is ((i +
                                    // 1)·100)/count - 1 = 49, or 100 once pct reaches 99.
                                    await DownloadAndUnpack(f, target,
                                        pct => SetProgress((i * 100 + pct) / toFetch.Count,
                                        i + 1 == toFetch.Count ? 100 : pct >=99 ? 100 : ((i + 1) * 100) / toFetch.Count - 1));
                                    // Dropping the cache entry forces the new file to be hashed
                                    // again on the next check.
                                    cache.Remove(f.Path);   // re-hash to verify after unpack
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    if (attempt == 2) throw;
                                    SetStatus(MakeFriendlyError(ex) + " Retrying...");
                                }
                                await Task.Delay(1000);
                            }
                        }
                    }
                }
                SaveCache(cache);
                // version.txt takes the server's version.txt, and this replaces the value
                // TryFullPackage wrote from the package JSON.
                File.WriteAllText(Path.Combine(clientDir, "version.txt"), newVersion != null ? newVersion.Trim() : launcherVersion, Encoding.ASCII);
                SetProgress(100, 100);
                if (toFetch.Count > 0) SetStatus("Update complete.");
                else SetStatus("All " + manifest.Files.Count + " files are up to date.");
            }
            catch (Exception ex)
            {
                // Any failure, including the third failed attempt for a file, is shown as status
                // text and resets the progress.
                SetStatus(ex.Message);
                SetProgress(0);
            }
            finally
            {
                // Leftover ".bl-*" staging folders are removed on a pool thread. The task is not
                // awaited.
                Task.Run(() => { try { foreach (var di in new DirectoryInfo(clientDir).EnumerateDirectories(".bl-*")) di.Delete(true); } catch { } });
                // The play button becomes available whenever the game executable exists, even
                // after a failed update.
                SetReady(File.Exists(Path.Combine(clientDir, "Neuz.exe")));
            }
        }

        // server publishes a zip of the whole client; fast path before per-file updates
        async Task<bool> TryFullPackage()
        {
            // Every failure, whether network, range download, unpacking or copying, ends in the
            // outer catch and returns false, so the caller falls back to per-file updates.
            try
            {
                string zipPath = Path.Combine(clientDir, "full_package.zip");
                long size;
                if (IsHttp)
                {
                    using (var wc = NewClient())
                    {
                        var head = await wc.DownloadStringTaskAsync(new Uri(patchUrl + "full_package.json"));
                        // The size is pulled out of the JSON with a regex. Without a numeric
                        // "size" the package route is not used.
                        var m = Regex.Match(head, "\"size\"\\s*:\\s*(\\d+)");
                        if (!m.Success) return false;
                        size = long.Parse(m.Groups[1].Value);
                        string url = patchUrl + "full_package.zip";
                        const int parts = 4;
                        // The file is split into 4 byte ranges of ceil(size/4). For example, size
                        // 10 gives range 3 and parts 0–2, 3–5, 6–8 and 9–9.
                        long range = (size + parts - 1) / parts, done = 0;
                        var gate = new object();
                        var loads = new List<Task>();
                        for (int i = 0; i < parts; i++)
                        {
                            int part = i;
                            // For a tiny file there are fewer parts: size 2 gives range 1 and
                            // parts 0 and 1, and the third part has lo 2 > hi 1, so the loop
                            // stops.
                            long lo = i * range, hi = Math.Min(size, lo + range) - 1; if (lo > hi) break;
                            loads.Add(Task.Run(async () =>
                            {
                                // The speed cap applies only to packages over 256 MiB, and each
                                // part gets a quarter of it.
                                int cap = size > (256 << 20) ? SpeedCap : int.MaxValue;
                                string partPath = zipPath + ".p" + part;
                                using (var pc = (FastWebClient)NewClient())
                                    for (int attempt = 0; attempt < 3; attempt++)
                                    {
                                        // A failed part download retries up to 3 times. The third
                                        // failure escapes the task and makes WhenAll throw. The
                                        // range is reset after every attempt.
                                        try { pc.lim = cap / parts; pc.UseRange(lo, hi); await pc.DownloadFileTaskAsync(new Uri(url), partPath); }
                                        catch { if (attempt == 2) throw; continue; }
                                        finally { pc.UseRange(-1, -1); }
                                        // The lock serialises writes to the shared zip and updates
                                        // to done. Each part is written at its own offset lo into
                                        // a file opened with OpenOrCreate, so parts can finish in
                                        // any order.
                                        lock (gate)
                                        {
                                            try
                                            {
                                                byte[] buf = new byte[BufSize]; int len;
                                                using (FileStream o = new FileStream(zipPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                                                using (FileStream p = new FileStream(partPath, FileMode.Open, FileAccess.Read))
                                                {
                                                    o.Position = lo;
                                                    while ((len = p.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, len);
                                                }
                                                File.Delete(partPath);
                                            }
                                            catch { if (attempt == 2) throw; continue; }
                                            done += hi - lo + 1;
                                            // Downloading covers progress from 0 to 90. Unpacking
                                            // and copying cover the rest.
                                            SetProgress((int)(done * 90 / size));
                                        }
                                        break;
                                    }
                            }));
                        }
                        await Task.WhenAll(loads);
                    }
                }
                else
                {
                    string src = Path.Combine(patchUrl, "full_package.zip");
                    if (!File.Exists(src)) return false;
                    size = new FileInfo(src).Length;
                    using (var i = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var o = new FileStream(zipPath, FileMode.Create))
                    {
                        byte[] b = new byte[BufSize]; int n; long d = 0;
                        // Copying from a local folder reports progress the same way, from 0 to 90.
                        while ((n = await i.ReadAsync(b, 0, b.Length)) > 0) { await o.WriteAsync(b, 0, n); d += n; SetProgress((int)(d * 90 / size)); }
                    }
                }
                SetProgress(92);
                string tmp = Path.Combine(clientDir, ".bl-full");
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                // The archive is unpacked into a fresh staging folder first, so a damaged archive
                // fails before any client file is changed.
                Directory.CreateDirectory(tmp);
                try
                {
                    string tmpRoot = Path.GetFullPath(tmp).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    using (var zip = ZipFile.OpenRead(zipPath))
                        foreach (var entry in zip.Entries)
                        {
                            // Directory entries are skipped. Their folders are created when files
                            // inside them are extracted.
                            if (entry.Name.Length == 0) continue;   // directory entry
                            string dest = Path.GetFullPath(Path.Combine(tmp, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            if (!dest.StartsWith(tmpRoot, StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            entry.ExtractToFile(dest, true);
                        }
                    SetProgress(96);
                    // rootDir is the staging folder plus a separator. Cutting it off each staged
                    // path gives the path relative to the client folder.
                    string rootDir = tmp.Length == 3 ? tmp.Substring(0, 2) + Path.DirectorySeparatorChar : tmp + Path.DirectorySeparatorChar;
                    foreach (string p in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                    {
                        string dest = Path.Combine(clientDir, p.Substring(rootDir.Length));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Staged files overwrite client files of the same relative path. Client
                        // files missing from the package stay.
                        File.Copy(p, dest, true);
                    }
                }
                finally { try { Directory.Delete(tmp, true); File.Delete(zipPath); } catch { } }
                // The package version is read again from full_package.json. Without a "version"
                // string, launcherVersion is written instead.
                string pkgVersion = IsHttp ? (await DownloadText("full_package.json")) : (File.Exists(Path.Combine(patchUrl, "full_package.json")) ? Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(patchUrl, "full_package.json"))) : "");
                var verMatch = Regex.Match(pkgVersion ?? "", "\"version\"\\s*:\\s*\"([^\"]*)\"");
                File.WriteAllText(Path.Combine(clientDir, "version.txt"), verMatch.Success ? verMatch.Groups[1].Value : launcherVersion, Encoding.ASCII);
                SetProgress(100);
                fullPackageUsed = true;
                return true;
            }
            catch { return false; }
        }

        // each file is served gzip-compressed; unpacked beside the target, verified, then moved into place
        async Task DownloadAndUnpack(ManifestEntry f, string target, Action<int> progress)
        {
            // The compressed and unpacked temp files sit beside the target, so the final move
            // stays within one folder.
            string gz = target + ".gz.part";
            string tmp = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                if (IsHttp)
                {
                    using (WebClient wc = NewClient())
                    {
                        // The download fills progress from 0 to 90. For example, 50 % downloaded
                        // reports 45.
                        wc.DownloadProgressChanged += (s, e) => progress(e.ProgressPercentage * 90 / 100);
                        await wc.DownloadFileTaskAsync(new Uri(FileUrl(f.Path)), gz);
                    }
                }
                else await CopyGz(Path.Combine(patchUrl, "files", f.Path.Replace('/', Path.DirectorySeparatorChar) + ".gz"), gz);
                progress(90);
                using (FileStream inf = new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read, BufSize, true))
                using (GZipStream unz = new GZipStream(inf, CompressionMode.Decompress))
                using (FileStream outf = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, BufSize, true))
                    await unz.CopyToAsync(outf);
                // HashFile returns "-" for a missing file, which never equals a manifest hash. A
                // mismatch throws, and UpdateAsync's retry loop handles it.
                if (!string.Equals(await HashFile(tmp), f.Sha1, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(MakeFriendlyError(new Exception("hash.mismatch")));
                // File.Move cannot overwrite, so the old target is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
                progress(100);
            }
            finally
            {
                // Both temp files are removed whether the method succeeded or failed. After a
                // successful move the .part file no longer exists.
                try { File.Delete(gz); } catch { }
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Gives the same hex SHA-1 as Sha1OfFile, but reads the file asynchronously. Each chunk is
        /// copied out of the reused buffer, and the most recent chunk is held back so that it can
        /// go to TransformFinalBlock. An empty file passes a zero-length final block, which yields
        /// the SHA-1 of empty input.
        /// </summary>
        async Task<string> HashFile(string p)
        {
            if (!File.Exists(p)) return "-";
            using (SHA1 sha = SHA1.Create())
            using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufSize))
            {
                byte[] r = new byte[BufSize]; int n; byte[] last = null;
                while ((n = await s.ReadAsync(r, 0, r.Length)) > 0) { byte[] o = new byte[n]; Buffer.BlockCopy(r, 0, o, 0, n); if (last != null) sha.TransformBlock(last, 0, last.Length, null, 0); last = o; }
                sha.TransformFinalBlock(last ?? new byte[0], 0, last == null ? 0 : last.Length);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }

        async Task CopyGz(string sp, string tp)
        {
            using (FileStream inf = new FileStream(sp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufSize, true))
            using (FileStream outf = new FileStream(tp, FileMode.Create, FileAccess.Write, FileShare.Read, BufSize, true))
                await inf.CopyToAsync(outf);
        }

        static string CleanNews(string s)
        {
            // Markdown links "[text](url)" are reduced to their text, then the characters * _ ` #
            // > are removed and whitespace runs collapsed. For example, "**New** [map](x)" becomes
            // "New map".
            s = Regex.Replace(s ?? "", @"\[([^\]]+)\]\([^)]+\)", "$1");
            s = Regex.Replace(s, @"[*_`#>]", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The fame window opens at once and is filled when the data arrives. If the user closes it
        /// first, the method returns without touching it.
        /// </summary>
        async void LoadFameAsync()
        {
            var fame = new FameForm(imgLogo);
            string text = null; bool failed = false;
            fame.Show(this);

            try
            {
                var json = await DownloadText("fame.php"); if (fame.IsDisposed) return;
                var data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                // DeserializeObject turns JSON arrays into object[]. Any other shape under
                // "players" gives no list, and the "no players" message is shown.
                var pts = data != null && data.ContainsKey("players") ? data["players"] as object[] : null;
                if (pts != null)
                    foreach (var p0 in pts)
                    {
                        var p = p0 as Dictionary<string, object>; if (p == null) continue;
                        // A player lacking name, level, job or guild makes the indexer throw, and
                        // the catch turns that into the unavailable message. Each player becomes
                        // two lines, separated from the next by a blank line.
                        string lines = (CleanNews(Convert.ToString(p["name"]) + " Lv " + Convert.ToString(p["level"]) + " " + Convert.ToString(p["job"])) + "\n" + CleanNews(Convert.ToString(p["guild"]))).Trim();
                        if (lines.Length == 0) continue;
                        text = (text == null ? "" : text + "\n\n") + lines;
                    }
            }
            catch { failed = true; text = null; }
            if (fame.IsDisposed) return;
            // A null text without a failure means the list was empty or missing.
            fame.ShowMessage(text ?? (failed ? "Leaderboard is temporarily unavailable, please try again later." : "No daily players yet."));
        }

        async void CheckServerAsync(string host = null)
        {
            // Without an argument, the server field is asked about.
            host = host ?? server;
            try
            {
                string j = await DownloadText("login.php?server=" + Uri.EscapeDataString(host));
                // Both values must be quoted strings to match. The player count is optional, but
                // an empty or missing url counts as unreachable.
                Match m = Regex.Match(j, "\"url\"\\s*:\\s*\"([^\"]*)\""), n = Regex.Match(j, "\"players\"\\s*:\\s*\"([^\"]*)\"");
                if (!m.Success || m.Groups[1].Value.Length == 0) { SetStatus("The game server is currently unreachable."); return; }
                SetStatus("Server online" + (n.Success ? " – " + n.Groups[1].Value + " player(s)" : "") + ".");
            }
            catch { SetStatus("The game server is currently unreachable."); }
        }

        async void PlayClicked()
        {
            if (!ready) return;
            // UpdateAsync runs a quick check, and its finally sets ready from whether the
            // executable exists. StartGame checks ready again before launching.
            await UpdateAsync(false);
            StartGame();
        }

        void StartGame()
        {
            // starting stays true while the splash waits, so repeated clicks are ignored.
            if (!ready || starting) return;
            string exe = Path.Combine(clientDir, "Neuz.exe");
            if (!File.Exists(exe)) { MessageBox.Show(this, "Neuz.exe is missing. Please click “Check files”.", Text); return; }
            FixWindowedResolution();
            FixFullscreenResolution();
            bool launched = false;
            Exception error = null;
            Process proc = null;
            // The launched flag makes launch run only once, although both the splash path and
            // finish call it.
            Action launch = () =>
            {
                if (launched) return;
                launched = true;
                // The client starts from its own folder with a single fixed argument.
                try { proc = Process.Start(new ProcessStartInfo(exe, "sunkist") { WorkingDirectory = clientDir, UseShellExecute = true }); }
                catch (Exception ex) { error = ex; }
            };
            Action finish = () =>
            {
                // On the splash path the game has already been started, so this call does nothing.
                launch();
                starting = false;
                if (error == null)
                {
                    WatchGame(proc);
                    // The form was hidden for the splash. It is minimised first and then shown, so
                    // it sits in the taskbar.
                    WindowState = FormWindowState.Minimized;
                    Show();
                    SetStatus("VelviRio is running. Have fun!");
                }
                else
                {
                    Show();
                    Activate();
                    MessageBox.Show(this, "The game could not be started:\n" + error.Message, Text);
                }
            };
            // Without a logo there is no splash, and the game starts and finishes in one step.
            if (imgLogo == null) { finish(); return; }
            starting = true;
            // If starting fails here, the splash is skipped and the error message is shown right
            // away.
            launch();                       // game loads while the splash waits
            if (error != null) { finish(); return; }
            // The splash is given GameWindowReady as its check, and finish runs when it closes.
            var splash = new SplashForm(imgLogo, () => GameWindowReady(proc));
            splash.FormClosed += (_, __) => finish();
            Hide();
            splash.Show();
        }

        void WatchGame(Process p)
        {
            if (p == null) return;
            try
            {
                // EnableRaisingEvents has to be set for Exited to fire.
                p.EnableRaisingEvents = true;
                p.Exited += (s, ev) =>
                {
                    if (IsDisposed) return;
                    // Exited is raised off the UI thread, so the UI work is posted to the form's
                    // thread.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // another game instance is still running
                        if (Process.GetProcessesByName("Neuz").Length > 0) return;
                        SetStatus("Ready. See you soon!");
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        Activate();
                        SendPendingCrashReports();
                    });
                };
            }
            catch { }
        }

        // true once the game window is visible; never block on errors
        static bool GameWindowReady(Process p)
        {
            // Returns true on null, on exit and on any error, so the splash is never left waiting.
            // Otherwise the game window must have a handle and be visible.
            if (p == null) return true;
            try { p.Refresh(); if (p.HasExited) return true;
                IntPtr h = p.MainWindowHandle; return h != IntPtr.Zero && IsWindowVisible(h);
            }
            catch { return true; }
        }
    }
}
