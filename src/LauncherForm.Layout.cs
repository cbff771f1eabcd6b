/*
 * Holds the launcher window's layout constants and drawing code, plus a download client that can
 * ask for a byte range and limit its read speed. FastWebClient sets up each HTTP request and, when
 * a cap is set, wraps the response in CappedResponse, whose CappedStream sleeps inside Read to
 * hold the average rate under the cap. RenderTop builds a key string from the status text, server
 * state and button states, then hands DrawTop to Layer as the painter for the whole window.
 * DrawTop paints the cached frame, the button art, the HOT NEWS title and the hover halos and
 * tooltips. DrawOrb draws the play button in its enabled, hovered or loading state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeldeMex {
    internal partial class LauncherForm : Form {
        private static readonly Color PanelText = Color.FromArgb(12, 40, 95);
        private static readonly Color PanelTextDim = Color.FromArgb(38, 62, 108);
        /// <summary>
        /// Panel bounds in window pixels, given as x, y, width, height; RectStatus, for example,
        /// spans x 720 to 940 and y 90 to 226.
        /// </summary>
        private static readonly Rectangle RectStatus = new Rectangle(720, 90, 220, 136);
        private static readonly Rectangle RectNews = new Rectangle(60, 90, 386, 284);
        private static readonly Rectangle RectInfo = new Rectangle(60, 390, 640, 123);
        private static readonly Rectangle RectFame = new Rectangle(720, 238, 220, 136);
        private static readonly Rectangle RectSlide = new Rectangle(466, 90, 234, 284);
        /// <summary>
        /// Keys are matched with OrdinalIgnoreCase, so "DARKON1" and "darkon1" both give "Darkon
        /// 1".
        /// </summary>
        private static readonly Dictionary<string, string> SheetTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"flaris","Flarine"},{"saintmorning","Saint Morning"},{"darkoncity","Darkon City"},{"khaldera","Khaldera Camp"},{"elliun","Elliun"},
            {"garden","Garden of Rhisis"},{"darkon1","Darkon 1"},{"darkon3","Darkon 3"},{"darkondesert","Darkon Desert"},
            {"valley","Valley of the Risen"},{"bahara","Bahara Desert"},{"collect","Collecting Area"}
        };
        /// <summary>
        /// Its keys are spelled differently from SheetTitles ("Saint" against "saintmorning"), so a
        /// name has to be looked up in the table for its own source.
        /// </summary>
        private static readonly Dictionary<string, string> SlideTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"Flaris","Flarine"},{"Saint","Saint Morning"},{"Darkon1","Darkon 1"},{"Darkon2","Darkon 2"},{"Darkon3","Darkon 3"},
            {"Eillun","Elliun"},{"Garden","Garden of Rhisis"},{"Collect","Collecting Area"},{"Valley","Valley of the Risen"},
            {"Wilds","The Wilds"},{"Bahara","Bahara Desert"},{"Volcane","Volcane"},{"Shaduwar","Shaduwar"},{"Arena","Arena"}
        };
        /// <summary>
        /// Plain file names rather than paths, including the launcher's own executable through
        /// LauncherExeName.
        /// </summary>
        private static readonly string[] NeverDelete = { "neuz.ini", "resolution", "regInfo.dat", "launcher.cache", "VeldeMex.ini", LauncherExeName, "uninstall.exe" };

        /// <summary>
        /// Size of the whole window; the frame buffer is allocated at this size and tooltips are
        /// kept inside its width.
        /// </summary>
        private static readonly Size WindowSize = new Size(1045, 689);
        private static readonly RectangleF SliderRect = new RectangleF(78f, 190f, 552f, 338f);
        /// <summary>
        /// Three news card slots stacked top to bottom, about 110 pixels apart.
        /// </summary>
        private static readonly RectangleF[] NewsCards = new RectangleF[] { new RectangleF(651f, 238f, 216f, 81f), new RectangleF(651f, 348f, 216f, 81f), new RectangleF(652f, 458f, 215f, 83f) };
        private static readonly RectangleF BarChannel = new RectangleF(145f, 602f, 814f, 31f);
        /// <summary>
        /// RectangleF is a struct, so this is a copy of BarChannel's value taken when the type is
        /// initialised.
        /// </summary>
        private static readonly RectangleF BarRect = BarChannel;      // the bar is the channel (same slot)
        /// <summary>
        /// Sits at the middle of PlayRect: 460.5 + 123 / 2 = 522 and 553 + 132 / 2 = 619, so the
        /// orb text lines up with the play art.
        /// </summary>
        private static readonly PointF OrbCenter = new PointF(522f, 619f);
        private static readonly RectangleF PlayRect = new RectangleF(460.5f, 553f, 123f, 132f);
        /// <summary>
        /// Two extra sockets that DrawTop fills with button art even though no button is attached
        /// to them.
        /// </summary>
        private static readonly Rectangle[] FreeSockets = { CircleBounds(945.5f, 422.5f, 29f), CircleBounds(945.5f, 509f, 29f) };
        private static readonly RectangleF NewsHead = new RectangleF(640f, 186f, 238f, 26f);
        private static readonly List<PrivateFontCollection> fontCollections = new List<PrivateFontCollection>();
        /// <summary>
        /// Keyed by display titles, the values of SheetTitles, not by the raw keys, so a raw key
        /// has to be turned into a title before its tagline can be looked up; titles with no entry,
        /// such as "The Wilds", have no tagline.
        /// </summary>
        private static readonly Dictionary<string, string> SlideTaglines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"Flarine","Where every legend begins"},{"Saint Morning","The holy city of light"},{"Darkon City","Gateway to the dark lands"},
            {"Khaldera Camp","Last outpost before the wild"},{"Elliun","A hidden jewel of Madrigal"},{"Garden of Rhisis","Ancient ruins of the goddess"},
            {"Darkon 1","Dark forests full of ancient beasts"},{"Darkon 3","Volcanic lands of fire and ash"},{"Darkon Desert","Endless sands and lost treasures"},
            {"Valley of the Risen","Where the fallen rise again"},{"Bahara Desert","Sun scorched dunes of Bahara"},{"Collecting Area","Rare treasures wait to be gathered"}
        };
        /// <summary>
        /// Both are read once, when the type is initialised, and are null when the variable is
        /// unset.
        /// </summary>
        private static readonly string shot = Environment.GetEnvironmentVariable("BL_LAUNCHER_SHOT");
        private static readonly string pctTest = Environment.GetEnvironmentVariable("BL_LAUNCHER_PCT");

        /// <summary>
        /// Holds one slide's source path, its sheet bitmap and an array of cached frame bitmaps.
        /// </summary>
        private class SlideAnim {
            public string Path;
            public int Frames, Ms, FW, FH;
            public Bitmap[] Cache;
            public Bitmap Sheet;
        }

        // WebClient that asks for GZip/Deflate and skips IPv6 (falls back to IPv4).
        private class FastWebClient : WebClient {
            public int lim = int.MaxValue;                     // speed cap, bytes per second
            /// <summary>
            /// -1 means no range is set; GetWebRequest does not clear these values, so a range
            /// stays on every later request until UseRange(-1, -1) is called.
            /// </summary>
            private long rangeFrom = -1, rangeTo = -1;

            // asks the next request for bytes from..to; (-1, -1) clears it
            public void UseRange(long from, long to) { rangeFrom = from; rangeTo = to; }

            /// <summary>
            /// Only the overload that takes an IAsyncResult is overridden, so the cap applies to
            /// responses that WebClient's async methods fetch.
            /// </summary>
            protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result) {
                return Capped(base.GetWebResponse(request, result));
            }
            private WebResponse Capped(WebResponse r) {
                // Wraps only when a cap below int.MaxValue is set and a response exists; with the
                // default lim the response is returned unchanged, so there is no throttling.
                return lim < int.MaxValue && r != null ? new CappedResponse(r, lim) : r;
            }

            protected override WebRequest GetWebRequest(Uri address) {
                var wr = base.GetWebRequest(address);
                var hr = wr as HttpWebRequest;
                if (hr != null) {
                    // Lets the server send gzip or deflate bodies, which are inflated before the
                    // caller reads them.
                    hr.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // The delegate is set on the ServicePoint, which is shared per host and port,
                    // so it also affects other requests to the same host; returning null leaves
                    // the choice of local endpoint to the system.
                    hr.ServicePoint.BindIPEndPointDelegate = (sp, remote, retry) => {
                        if (remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            throw new NotSupportedException("IPv6 skipped");
                        return null;
                    };
                    // AddRange(from, to) sends an inclusive byte range; UseRange(1000, 1999) asks
                    // for 1000 bytes.
                    if (rangeFrom >= 0) hr.AddRange(rangeFrom, rangeTo);
                }
                return wr;
            }
        }

        // a response whose stream is read at no more than lim bytes per second
        private class CappedResponse : WebResponse {
            private readonly WebResponse inner;
            private readonly int lim;
            public CappedResponse(WebResponse inner, int lim) { this.inner = inner; this.lim = lim; }
            /// <summary>
            /// Writes to ContentLength and ContentType are ignored; reads pass through to the inner
            /// response.
            /// </summary>
            public override long ContentLength { get { return inner.ContentLength; } set { } }
            public override string ContentType { get { return inner.ContentType; } set { } }
            public override WebHeaderCollection Headers { get { return inner.Headers; } }
            public override Uri ResponseUri { get { return inner.ResponseUri; } }
            public override void Close() { inner.Close(); }
            /// <summary>
            /// Each call wraps the stream in a new CappedStream with a fresh clock, so the rate is
            /// measured from the moment the stream is taken.
            /// </summary>
            public override Stream GetResponseStream() { return new CappedStream(inner.GetResponseStream(), lim); }
        }

        private class CappedStream : Stream {
            private readonly Stream inner;
            private readonly int lim;
            private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            private long total;
            public CappedStream(Stream inner, int lim) { this.inner = inner; this.lim = lim; }
            public override int Read(byte[] buffer, int offset, int count) {
                int n = inner.Read(buffer, offset, count);
                total += n;
                // Seconds by which the bytes read so far are ahead of schedule at lim bytes per
                // second; with lim 100000, 250000 bytes after 2.0 s gives 2.5 − 2.0 = 0.5, so the
                // read sleeps 500 ms, while a negative value means no sleep.
                double ahead = (double)total / lim - clock.Elapsed.TotalSeconds;
                if (ahead > 0) System.Threading.Thread.Sleep((int)(ahead * 1000));
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return inner.Length; } }
            /// <summary>
            /// Reports the number of bytes read so far; seeking and setting the position throw
            /// because the stream is forward only.
            /// </summary>
            public override long Position { get { return total; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing the wrapper also disposes the network stream underneath it.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        }

        /// <summary>
        /// Fields start as empty strings, so code reading an item that was only partly filled never
        /// sees null.
        /// </summary>
        private class NewsItem { public string Date = "", Title = "", Body = ""; }

        /// <summary>
        /// Both helpers give width times height; the 1045 × 689 window gives 720005.
        /// </summary>
        private static int AreaOf(Size s) { return s.Width * s.Height; }
        private static int PixelCount(Size s) { return s.Width * s.Height; }

        private void DrawOrb(Graphics g, StringFormat center) {
            float pct = BarPercent();
            // Square of side 2 × OrbRadius centred on OrbCenter; it serves as the text box in both
            // branches and as the gradient shape in the fallback.
            RectangleF orb = new RectangleF(OrbCenter.X - OrbRadius, OrbCenter.Y - OrbRadius, 2 * OrbRadius, 2 * OrbRadius);
            // Hover = brighter; disabled = dimmer.
            if (imgPlay != null) {
                bool pvalid = btnPlay.Enabled, phover = pvalid && (btnPlay.Hover || btnPlay.Pressed);
                using (var ia = new ImageAttributes()) {
                    // Hover scales red and green by 1.15 and blue by 1.10, and row 4 adds 0.06 to
                    // each channel to lift the darks; the disabled matrix scales down to dim the
                    // art, and the normal state uses no matrix.
                    if (phover) ia.SetColorMatrix(new ColorMatrix { Matrix00 = 1.15f, Matrix11 = 1.15f, Matrix22 = 1.10f,
                        Matrix40 = 0.06f, Matrix41 = 0.06f, Matrix42 = 0.06f });
                    else if (!pvalid) ia.SetColorMatrix(new ColorMatrix { Matrix00 = 0.8f, Matrix11 = 0.8f, Matrix22 = 0.85f });
                    // The overload with a source rectangle is the one that applies
                    // ImageAttributes; the whole image is stretched into PlayRect rounded to whole
                    // pixels.
                    g.DrawImage(imgPlay, Rectangle.Round(PlayRect), 0, 0, imgPlay.Width, imgPlay.Height, GraphicsUnit.Pixel, ia);
                }
                // When disabled, the art shows "LOADING" moved up 9 pixels and the rounded percent
                // moved down 13 pixels, so 47.6 is shown as "48%".
                if (pvalid) {
                    using (Font F = ArtFont(ffCinzel, 18f, "Segoe UI Black"))
                        Outlined(g, "PLAY", F, Color.White, Color.FromArgb(230, 4, 24, 42), 4, new RectangleF(orb.X - 10, orb.Y, orb.Width + 20, orb.Height), center);
                } else {
                    using (Font F = ArtFont(ffCinzel, 10.5f, "Segoe UI Black"))
                        Outlined(g, "LOADING", F, Color.White, Color.FromArgb(230, 4, 24, 42), 3.5f, new RectangleF(orb.X - 10, orb.Y - 9, orb.Width + 20, orb.Height), center);
                    using (Font F = ArtFont(ffNunitoExtraBold, 11f, "Segoe UI Black"))
                        Outlined(g, ((int)Math.Round(pct)) + "%", F, Color.FromArgb(255, 200, 238, 255), Color.FromArgb(230, 4, 24, 42), 3.5f, new RectangleF(orb.X, orb.Y + 13, orb.Width, orb.Height), center);
                }
                // Returning here keeps the drawn fallback orb out when play art is present.
                return;
            }
            // Fallback when there is no play art:
            using (var path = new GraphicsPath()) {
                path.AddEllipse(orb);
                bool valid = btnPlay.Enabled, hov = valid && (btnPlay.Hover || btnPlay.Pressed);
                using (var br = new PathGradientBrush(path) { CenterColor = valid ? (hov ? Color.FromArgb(255, 150, 230, 255) : Color.FromArgb(255, 95, 200, 255)) : Color.FromArgb(255, 80, 170, 250), SurroundColors = new[] { Color.FromArgb(255, 10, 60, 170) } })
                    g.FillPath(br, path);
                // The clip keeps the eight shine wedges, set 45° apart and each 0.36 rad wide,
                // inside the circle; Restore removes the clip before the text is drawn.
                GraphicsState st = g.Save();
                g.SetClip(path, CombineMode.Intersect);
                using (var shine = new SolidBrush(Color.FromArgb(28, 255, 255, 255)))
                    for (int k = 0; k < 8; k++) {
                        double a = k * Math.PI / 4;
                        PointF[] w = { OrbCenter, new PointF(OrbCenter.X + (float)Math.Cos(a - 0.18) * OrbRadius, OrbCenter.Y + (float)Math.Sin(a - 0.18) * OrbRadius),
                                       new PointF(OrbCenter.X + (float)Math.Cos(a + 0.18) * OrbRadius, OrbCenter.Y + (float)Math.Sin(a + 0.18) * OrbRadius) };
                        g.FillPolygon(shine, w);
                    }
                g.Restore(st);
                string body = valid ? "PLAY" : "LOADING";
                using (var f = new Font("Segoe UI Black", valid ? 20f : 14f))
                    Outlined(g, body, f, Color.White, Color.FromArgb(230, 10, 40, 120), 4, new RectangleF(orb.X, orb.Y + (valid ? 0 : -8), orb.Width, orb.Height), center);
                if (!valid) {
                    // ph steps 0 to 3 every 300 ms, and dots with k < ph are bright; at ph = 2 the
                    // first two are lit, and at ph = 0 all three are faint.
                    int ph = (Environment.TickCount / 300) % 4;
                    for (int k = 0; k < 3; k++)
                        using (var db = new SolidBrush(Color.FromArgb(k < ph ? 255 : 110, 255, 255, 255)))
                            g.FillEllipse(db, OrbCenter.X - 14 + k * 11, OrbCenter.Y + 14, 6, 6);
                }
            }
        }

        private void RenderTop(Graphics g, StringFormat center) {
            // One character per button is appended, and hover wins over pressed, so any change in
            // status, server state or button state gives Layer a different key.
            string snap = (lblStatus.Text ?? "") + "|" + serverOnline;
            foreach (UiButton b in new[] { btnMin, btnSettings, btnClose, btnHome, btnDiscord, btnCheck })
                snap += b.Hover ? "h" : (b.Pressed ? "p" : "-");
            Layer(ref topLayer, ref topKey, snap, new Rectangle(Point.Empty, WindowSize), g, gg => { DrawTop(gg, center); });
        }

        private void DrawTop(Graphics g, StringFormat center) {
            // The frame is drawn once into a buffer, then blitted from it.
            if (frameCache == null && imgFrame != null) {
                frameCache = new Bitmap(WindowSize.Width, WindowSize.Height, PixelFormat.Format32bppPArgb);
                using (Graphics fg = Graphics.FromImage(frameCache)) {
                    fg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    fg.DrawImage(imgFrame, new Rectangle(0, 0, WindowSize.Width, WindowSize.Height));
                }
            }
            if (frameCache != null) {
                // HighSpeed is used only for this blit and the previous quality is restored, so
                // the drawing that follows keeps its setting.
                var qc = g.CompositingQuality;
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.DrawImageUnscaled(frameCache, 0, 0);
                g.CompositingQuality = qc;
            }
            if (imgButton != null) {
                foreach (var b in new[] { btnMin, btnSettings, btnClose, btnHome, btnDiscord, btnCheck }) {
                    // The art is drawn 12% larger on every side than the hit area; a 40-pixel
                    // button gets art 40 + 2 × 4.8 = 49.6 pixels wide.
                    RectangleF hq = RectangleF.Inflate(b.Bounds, b.Bounds.Width * 0.12f, b.Bounds.Height * 0.12f);
                    g.DrawImage(imgButton, hq);
                    Image ico; if (buttonIcons.TryGetValue(b, out ico) && ico != null) {
                        // Home and Discord icons fill 62% of the button and the others 72%, all
                        // centred.
                        float sz = b.Bounds.Width * (b == btnHome || b == btnDiscord ? 0.62f : 0.72f);
                        g.DrawImage(ico, b.Bounds.X + (b.Bounds.Width - sz) / 2, b.Bounds.Y + (b.Bounds.Height - sz) / 2, sz, sz);
                    }
                }
                foreach (var r in FreeSockets)
                    g.DrawImage(imgButton, RectangleF.Inflate(r, r.Width * 0.12f, r.Height * 0.12f));
            } else foreach (var b in new[] { btnMin, btnSettings, btnClose, btnHome, btnDiscord, btnCheck }) DrawButton(g, b);
            // Generated HOT NEWS title, anchored to the top edge of the news frame.
            using (Font F = ArtFont(ffCinzel, 11.5f, "Segoe UI Black"))
                Outlined(g, "HOT NEWS", F, Color.FromArgb(255, 245, 220, 154), Color.FromArgb(220, 8, 14, 22), 3, NewsHead, center);
            // Shared hover of the 6 buttons: a round halo.
            foreach (var b in new[] { btnMin, btnSettings, btnClose, btnHome, btnDiscord, btnCheck })
                if (b.Hover || b.Pressed) {
                    using (var gp = new GraphicsPath()) {
                        gp.AddEllipse(b.Bounds);
                        // Here pressed takes priority (alpha 70) over hover (OutlineCap), the
                        // reverse of the order used in RenderTop's key.
                        using (var hb = new SolidBrush(Color.FromArgb(b.Pressed ? 70 : OutlineCap, 255, 255, 255)))
                            g.FillPath(hb, gp);
                    }
                    if (!string.IsNullOrEmpty(b.Tip)) {
                        using (Font tf = ArtFont(ffNunitoBold, 9, "Segoe UI Semibold")) {
                            var ts = g.MeasureString(b.Tip, tf);
                            RectangleF tr = new RectangleF(b.Bounds.X + b.Bounds.Width / 2f - ts.Width / 2 - 6, b.Bounds.Bottom + 4, ts.Width + 12, ts.Height + 4);
                            // Only the right edge is clamped, to 4 pixels inside the window; the
                            // left edge is not adjusted.
                            if (tr.Right > WindowSize.Width - 4) tr.X = WindowSize.Width - 4 - tr.Width;
                            using (var gp = RoundRect(tr, 5))
                            using (var tb = new SolidBrush(Color.FromArgb(225, 8, 24, 60)))
                                g.FillPath(tb, gp);
                            // The box is 6 pixels wider than the text on each side and 4 pixels
                            // taller, and the text is centred inside it.
                            g.DrawString(b.Tip, tf, Brushes.White, tr, center);
                        }
                    }
                }
        }

        private void OnAnimTick(object sender, EventArgs e) { AnimateBars(); }

        private void OnFormClosedStopAnim(object sender, FormClosedEventArgs e) { anim.Stop(); }

        /// <summary>
        /// As an async void event handler it returns to its caller at the first await;
        /// RefreshLauncherNews runs only after CheckAndPatch completes.
        /// </summary>
        private async void OnStartUpdate(object sender, EventArgs e) {
            await CheckAndPatch(false);
            RefreshLauncherNews();
        }

        private static string CacheFileName(FileInfo f) { return f.Name; }
        /// <summary>
        /// i is the file's position in the order the caller supplies; a file is pruned at position
        /// 5 or later, or when it was last written more than 14 days ago, so a file at i = 2
        /// written 20 days ago goes, and so does a new file at i = 6.
        /// </summary>
        private static bool IsCacheFileToPrune(FileInfo f, int i) { return i >= 5 || f.LastWriteTime < DateTime.Now.AddDays(-14); }

        /// <summary>
        /// The whole path is compared ignoring case, so only an entry whose path is exactly
        /// LauncherExeName matches, and an entry in a subfolder does not.
        /// </summary>
        private static bool IsLauncherExe(ManifestEntry f) {
            return string.Equals(f.Path, LauncherExeName, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsNotLauncherExe(ManifestEntry f) {
            return !string.Equals(f.Path, LauncherExeName, StringComparison.OrdinalIgnoreCase);
        }
        private static long EntryGzSize(ManifestEntry f) { return f.GzSize; }
        private static long PackageGzSize(ManifestEntry f) { return f.GzSize; }
    }
}
