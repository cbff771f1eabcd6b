/*
 * Draws the launcher's slider caption and dot overlay, the three news cards, the progress bar and
 * the play orb with GDI+. The news cards, the bar and the orb are each drawn into a cached
 * premultiplied-ARGB bitmap that is redrawn only when a string key built from its inputs changes,
 * and is otherwise copied to the screen 1:1. RenderMid refreshes the news cache if needed and then
 * calls RenderRest. RenderRest paints the cached news, then RenderTop, then the bar and orb
 * layers, and each of these paints over the ones before it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace VeldeMex {
    internal partial class LauncherForm : Form {

        private void DrawSliderTop(Graphics g) {
            // Once the clock passes 5400 ms and there is more than one slide, the caption and
            // active dot already show the next slide; e.g. with 3 slides and slideIdx 2, cur
            // becomes 0.
            long t = slideClock.ElapsedMilliseconds;
            if (slides.Count > 0) {
                RectangleF rr = SliderRect;
                // A 140 px band along the slider bottom, shaded from transparent to alpha 190
                // going down (90°), so the white caption stays readable over any slide.
                RectangleF bt = new RectangleF(rr.X, rr.Bottom - 140f, rr.Width, 140f);
                using (LinearGradientBrush sg = new LinearGradientBrush(bt, Color.FromArgb(0, 8, 30, 80), Color.FromArgb(190, 8, 30, 80), 90f)) g.FillRectangle(sg, bt);
                int cur = slides.Count > 1 && t > 5400 ? (slideIdx + 1) % slides.Count : slideIdx;
                // If slideNames has fewer entries than slides, the caption is empty, and the
                // tagline lookup below then finds nothing.
                string name = cur < slideNames.Count ? slideNames[cur] : "";
                using (Font fT = ArtFont(ffCinzel, 19f, "Segoe UI Black"))
                using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center })
                    Outlined(g, name.ToUpperInvariant(), fT, Color.White, Color.FromArgb(220, 10, 40, 110), 5f,
                        new RectangleF(SliderRect.X + 64f, SliderRect.Bottom - 112f, SliderRect.Width - 128f, 40f), sf);
                string tagline;
                if (!SlideTaglines.TryGetValue(name, out tagline)) tagline = "";
                using (Font fTag = ArtFont(ffNunitoBold, 10.5f, "Segoe UI"))
                using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center })
                    Outlined(g, tagline, fTag, Color.FromArgb(255, 255, 226, 150), Color.FromArgb(170, 10, 30, 80), 3f,
                        new RectangleF(SliderRect.X + 66f, SliderRect.Bottom - 76f, SliderRect.Width - 132f, 22f), sf);
                int n = slides.Count;
                float d = 11f, pitch = 21f;
                // Distance from the first dot centre to the last, used to centre the row; e.g. 4
                // slides give 63 px, so the first centre is at X + (Width − 63)/2.
                float total = (n - 1) * pitch;
                for (int i = 0; i < n; i++) {
                    float cx = SliderRect.X + (SliderRect.Width - total) / 2f + i * pitch;
                    float cy = SliderRect.Bottom - 36f;
                    bool active = i == cur;
                    // r is half the diagonal (d/√2), so the four points make a diamond whose side
                    // is d, or 1.3·d for the active dot.
                    float r = (active ? d * 1.3f : d) * 0.7071f;
                    PointF[] pts = {
                        new PointF(cx, cy - r), new PointF(cx + r, cy),
                        new PointF(cx, cy + r), new PointF(cx - r, cy)
                    };
                    using (GraphicsPath gp = new GraphicsPath()) {
                        gp.AddPolygon(pts);
                        if (active) {
                            // Three strokes of alpha 40, at widths 7.5, 5 and 2.5, drawn widest
                            // first, so the overlaps make a soft gold glow that is brightest near
                            // the edge.
                            for (int k = 3; k >= 1; k--)
                                using (Pen gl = new Pen(Color.FromArgb(40, 255, 215, 120), k * 2.5f) { LineJoin = LineJoin.Round })
                                    g.DrawPath(gl, gp);
                            using (LinearGradientBrush ab = new LinearGradientBrush(new RectangleF(cx - r, cy - r, 2f * r, 2f * r),
                                    Color.FromArgb(255, 255, 243, 196), Color.FromArgb(255, 143, 107, 37), 45f)) {
                                // The three-stop blend replaces the two constructor colours,
                                // giving a light-to-dark gold running at 45° across the diamond.
                                ab.InterpolationColors = new ColorBlend {
                                    Positions = new[] { 0f, 0.6f, 1f },
                                    Colors = new[] { Color.FromArgb(255, 255, 243, 196), Color.FromArgb(255, 201, 162, 79), Color.FromArgb(255, 143, 107, 37) }
                                };
                                g.FillPath(ab, gp);
                            }
                        } else {
                            // An inactive dot gets a dark outline shifted 1 px down as a drop
                            // shadow; the path is cloned so gp stays unshifted for the fill and
                            // rim.
                            using (Pen dp = new Pen(Color.FromArgb(90, 0, 0, 0), 2f))
                            using (Matrix m = new Matrix()) {
                                m.Translate(0f, 1f);
                                using (GraphicsPath gp2 = (GraphicsPath)gp.Clone()) {
                                    gp2.Transform(m);
                                    g.DrawPath(dp, gp2);
                                }
                            }
                            using (SolidBrush ids = new SolidBrush(Color.FromArgb(115, 255, 255, 255))) g.FillPath(ids, gp);
                        }
                        // A thin cream rim is drawn on every dot, active or not.
                        using (Pen ip = new Pen(Color.FromArgb(255, 255, 246, 216), 1f)) g.DrawPath(ip, gp);
                    }
                }
            }
            // The arrow buttons are drawn even when there are no slides.
            foreach (UiButton a in new[] { btnPrev, btnNext }) {
                Image ico = a == btnPrev ? imgArrowL : imgArrowR;
                // When an arrow image exists it is drawn, 3 px larger on each side while hovered,
                // and the vector fallback below is skipped.
                if (ico != null) { g.DrawImage(ico, a.Hover ? RectangleF.Inflate(a.Bounds, 3, 3) : a.Bounds); continue; }
                RectangleF ar = a.Bounds;
                using (GraphicsPath gp = RoundRect(ar, 10f))
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(a.Hover ? 170 : 110, 10, FillCap, 60))) g.FillPath(bg, gp);
                float ax = a.Bounds.X + a.Bounds.Width / 2f, ay = a.Bounds.Y + a.Bounds.Height / 2f, s = 9f;
                // dirx flips the chevron horizontally, so the previous button points left and the
                // next button points right.
                float dirx = a == btnPrev ? -1 : 1;
                using (Pen cp = new Pen(Color.White, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(cp, new PointF[] {
                        new PointF(ax - dirx * s * 0.5f, ay - s),
                        new PointF(ax + dirx * s * 0.5f, ay),
                        new PointF(ax - dirx * s * 0.5f, ay + s) });
            }
        }
        /// <summary>
        /// Draws through a cached bitmap: the draw callback runs only when the bitmap is missing or
        /// key differs from keyStore, and the bitmap is then copied unscaled at area's location.
        /// The bitmap is allocated only on first use, sized from area at that moment.
        /// </summary>
        private static void Layer(ref Bitmap bmp, ref string keyStore, string key, Rectangle area, Graphics g,
                                  Action<Graphics> draw) {
            if (bmp == null || key != keyStore) {
                keyStore = key;
                if (bmp == null) bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppPArgb);
                using (Graphics gg = Graphics.FromImage(bmp)) {
                    gg.Clear(Color.Transparent);
                    // Copies the target's quality settings so cached output looks the same as
                    // drawing straight to the screen.
                    gg.SmoothingMode = g.SmoothingMode; gg.InterpolationMode = g.InterpolationMode;
                    gg.PixelOffsetMode = g.PixelOffsetMode; gg.TextRenderingHint = g.TextRenderingHint;
                    // The offset lets the callback draw in window coordinates while writing into
                    // the bitmap's local origin.
                    gg.TranslateTransform(-area.X, -area.Y);
                    draw(gg);
                }
            }
            InterpolationMode oldIm = g.InterpolationMode;
            // Nearest-neighbour is set only for the 1:1 copy and then put back, so later drawing
            // keeps the caller's mode.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImageUnscaled(bmp, area.Location);
            g.InterpolationMode = oldIm;
        }
        private void RenderMid(Graphics g, StringFormat center) {
            int hot = NewsCardAt(mouse);
            // The key includes the hovered card index, so moving the mouse between cards rebuilds
            // the cache and updates the hover tint.
            string key = news.Text + "|" + webNewsMeta.Count + "|" + hot;
            if (newsCache == null || key != newsKey) {
                newsKey = key;
                // The union of the first and third card covers all three, and DrawNews inflates
                // each card by 6 px, so the 8 px margin keeps those edges inside the bitmap.
                Rectangle ar = Rectangle.Ceiling(RectangleF.Union(NewsCards[0], NewsCards[2]));
                ar.Inflate(8, 8);
                if (newsCache == null) newsCache = new Bitmap(ar.Width, ar.Height, PixelFormat.Format32bppPArgb);
                using (Graphics gg = Graphics.FromImage(newsCache)) {
                    gg.Clear(Color.Transparent);
                    gg.SmoothingMode = g.SmoothingMode; gg.InterpolationMode = g.InterpolationMode;
                    gg.PixelOffsetMode = g.PixelOffsetMode; gg.TextRenderingHint = g.TextRenderingHint;
                    gg.TranslateTransform(-ar.X, -ar.Y);
                    DrawNews(gg, center);
                }
                // RenderRest copies the cache to this location.
                newsAt = ar.Location;
            }
            // Runs on every call, whether or not the news cache was rebuilt.
            RenderRest(g, center);
        }
        private void DrawNews(Graphics g, StringFormat center) {
            // Card slots beyond the parsed entries get an empty title.
            var arr = ParseNews(news.Text);
            for (int i = 0; i < 3; i++) {
                RectangleF rr = RectangleF.Inflate(NewsCards[i], 6f, 6f);
                using (GraphicsPath gp = RoundRect(rr, 6f)) {
                    GraphicsState gs = g.Save();
                    // Clipping to the rounded card keeps the background, image, hover tint and
                    // bars inside its corners until Restore below.
                    g.SetClip(gp, CombineMode.Intersect);
                    using (LinearGradientBrush bg = new LinearGradientBrush(rr,
                            Color.FromArgb(255, 40, 110, 200), Color.FromArgb(255, 15, 60, 150), 90f))
                        g.FillRectangle(bg, rr);
                    // Cards backed by web metadata show a thumbnail chosen by the first meta field
                    // ("patch", "event", or anything else for news); the other slots show fixed
                    // images by position.
                    Image im = i < webNewsMeta.Count
                        ? (webNewsMeta[i][0] == "patch" ? imgThumbPatch : webNewsMeta[i][0] == "event" ? imgThumbEvent : imgThumbNews)
                        : (i == 0 ? imgLogo : (i == 1 ? imgNewsAdv : imgNewsCom));
                    if (im != null) {
                        if (i < webNewsMeta.Count) Cover(g, im, rr);
                        else {
                            // Built-in images fit within 60% of the card width and the height
                            // minus 26 px for the caption; e.g. a 200×150 card and a 100×100 image
                            // give sc = min(1.2, 1.24) = 1.2, so a 120×120 image centred 4 px from
                            // the top.
                            float sc = Math.Min(rr.Width * 0.6f / im.Width, (rr.Height - 26f) / im.Height);
                            g.DrawImage(im, rr.X + (rr.Width - im.Width * sc) / 2f, rr.Y + 4f, im.Width * sc, im.Height * sc);
                        }
                    }
                    // Only web-backed cards react to hover.
                    bool hover = i < webNewsMeta.Count && NewsCardAt(mouse) == i;
                    if (hover) using (SolidBrush hb = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(hb, rr);
                    RectangleF rTop = NewsCards[i];
                    // The caption bar spans the inflated card width, from 24 px above the card
                    // bottom down to the inflated bottom (30 px tall); barT is the text area
                    // inside it, inset 8 px on each side.
                    RectangleF barB = new RectangleF(rr.X, rTop.Bottom - 24f, rr.Width, rr.Bottom - (rTop.Bottom - 24f));
                    RectangleF barT = new RectangleF(rTop.X + 8f, rTop.Bottom - 24f, rTop.Width - 16f, 24f);
                    using (LinearGradientBrush bb = new LinearGradientBrush(barB,
                            Color.FromArgb(200, 10, 30, 75), Color.FromArgb(235, 6, 20, 55), 90f))
                        g.FillRectangle(bb, barB);
                    if (i < webNewsMeta.Count) {
                        // Web cards get a small rounded tag in the top-left corner, with its label
                        // and colour chosen from the same meta field as the thumbnail.
                        string tag = webNewsMeta[i][0] == "patch" ? "PATCH NOTES" : (webNewsMeta[i][0] == "event" ? "EVENT" : "NEWS");
                        Color tc = webNewsMeta[i][0] == "patch" ? Color.FromArgb(183, 245, 200) : (webNewsMeta[i][0] == "event" ? Color.FromArgb(255, 215, 122) : Color.White);
                        using (Font fT = ArtFont(ffCinzel, 8.5f, "Segoe UI Black"))
                        using (SolidBrush pb = new SolidBrush(Color.FromArgb(170, 6, 20, 55))) {
                            SizeF ts = g.MeasureString(tag, fT);
                            RectangleF pr = new RectangleF(rTop.X + 6f, rTop.Y + 6f, ts.Width + 10f, ts.Height + 2f);
                            using (GraphicsPath pg = RoundRect(pr, 4f)) g.FillPath(pb, pg);
                            using (SolidBrush tb = new SolidBrush(tc)) g.DrawString(tag, fT, tb, pr, center);
                        }
                    }
                    string label = i < arr.Count ? arr[i].Title : "";
                    using (Font f8 = ArtFont(ffNunitoBold, 9.5f, "Segoe UI Semibold"))
                    using (SolidBrush tb = new SolidBrush(Color.White))
                        g.DrawString(label, f8, tb, barT, center);
                    // Removes this card's clip before the next card.
                    g.Restore(gs);
                }
            }
        }
        private void RenderRest(Graphics g, StringFormat center) {
            // The percentage is multiplied by 4 and cut to an int, so the bar redraws in
            // quarter-percent steps (37.3 → 149, 37.5 → 150). The same key serves both the bar and
            // the orb, so a change in any part redraws both.
            string key = (int)(BarPercent() * 4) + "|" + btnPlay.Enabled + (btnPlay.Hover || btnPlay.Pressed) + "|" + lblStatus.Text
                         + "|" + serverOnline;
            Rectangle barArea = Rectangle.Ceiling(BarChannel); barArea.Inflate(4, 3);
            // The news is copied first so the top layer, bar and orb paint over it.
            if (newsCache != null) g.DrawImageUnscaled(newsCache, newsAt);
            RenderTop(g, center);
            Layer(ref barLayer, ref barKey, key, barArea, g, gg => DrawStatusBar(gg, center));
            Rectangle orbArea = Rectangle.Ceiling(PlayRect); orbArea.Inflate(4, 4);
            // Clipped to the window so the orb bitmap never extends past the client area.
            orbArea.Intersect(new Rectangle(Point.Empty, WindowSize));
            Layer(ref orbLayer, ref orbKey, key, orbArea, g, gg => DrawOrb(gg, center));
        }
        private float BarPercent() {
            float pv;
            // A numeric pctTest overrides the real value and is not clamped; otherwise dispTotal
            // is held to 0–100.
            if (pctTest != null && float.TryParse(pctTest, out pv)) return pv;
            return Math.Max(0f, Math.Min(100f, dispTotal));
        }
        /// <summary>
        /// Builds a capsule from two half-ellipse arcs (left from 90° sweeping 180, right from 270
        /// sweeping 180); CloseFigure adds the straight top and bottom edges. rx equal to half the
        /// height gives round ends.
        /// </summary>
        private static GraphicsPath Pill(RectangleF r, float rx) {
            GraphicsPath gp = new GraphicsPath();
            gp.AddArc(r.X, r.Y, 2 * rx, r.Height, 90, 180);
            gp.AddArc(r.Right - 2 * rx, r.Y, 2 * rx, r.Height, 270, 180);
            gp.CloseFigure();
            return gp;
        }
        private void DrawStatusBar(Graphics g, StringFormat center) {
            RectangleF ch = BarChannel;
            float pct = BarPercent();
            // At 0.2% or below, only the text is drawn.
            if (pct > 0.2f) {
                RectangleF ins = RectangleF.Inflate(ch, -4, -4);
                // The fill is never narrower than it is tall, so small values still show a full
                // round cap; e.g. a 400×16 inner area at 2% gives 8, which becomes 16.
                float barW = Math.Max(ins.Height, ins.Width * Math.Min(100f, pct) / 100f);
                RectangleF fill = new RectangleF(ins.X, ins.Y, barW, ins.Height);
                // A translucent glow capsule 2 px larger than the fill, drawn underneath it.
                using (GraphicsPath gl = Pill(RectangleF.Inflate(fill, 2, 2), (fill.Height + 4) / 2f))
                using (SolidBrush sg = new SolidBrush(Color.FromArgb(70, 95, 212, 255)))
                    g.FillPath(sg, gl);
                using (GraphicsPath gp = Pill(fill, fill.Height / 2f))
                using (LinearGradientBrush fbr = new LinearGradientBrush(fill, Color.Black, Color.Black, 90f)) {
                    fbr.InterpolationColors = new ColorBlend {
                        Positions = new[] { 0f, 0.45f, 1f },
                        Colors = new[] { Color.FromArgb(170, 238, 255), Color.FromArgb(58, 186, 240), Color.FromArgb(18, 104, 180) }
                    };
                    g.FillPath(fbr, gp);
                    GraphicsState gs = g.Save(); g.SetClip(gp, CombineMode.Intersect);
                    // A glossy highlight across the top 38% of the fill, inset by 0.3×height at
                    // each end; it is skipped when narrower than 4 px.
                    RectangleF sh = new RectangleF(fill.X + fill.Height * 0.3f, fill.Y + 1.5f,
                                                   fill.Width - fill.Height * 0.6f, fill.Height * 0.38f);
                    if (sh.Width > 4)
                        using (GraphicsPath shp = Pill(sh, sh.Height / 2f))
                        using (LinearGradientBrush shB = new LinearGradientBrush(sh,
                                Color.FromArgb(150, 255, 255, 255), Color.FromArgb(10, 255, 255, 255), 90f))
                            g.FillPath(shB, shp);
                    // A 14 px brightening at the leading edge, fading in toward the right; it is
                    // left out once the bar is essentially full.
                    if (pct < 99.9f) {
                        RectangleF head = new RectangleF(fill.Right - 14f, fill.Y, 14f, fill.Height);
                        using (LinearGradientBrush hb = new LinearGradientBrush(head,
                            Color.FromArgb(0, 230, 250, 255), Color.FromArgb(170, 230, 250, 255), 0f))
                            g.FillRectangle(hb, head);
                    }
                    g.Restore(gs);
                    using (Pen ep = new Pen(Color.FromArgb(150, 10, 50, 100), 1f)) g.DrawPath(ep, gp);
                }
            }
            // status / pct text
            string s = (lblStatus.Text ?? "");
            string pctStr = serverOnline ? "Server online" : "Server offline";
            int li = s.LastIndexOf(" (", StringComparison.Ordinal);
            // A status ending in " (… MB/s)" is split: the bracketed speed replaces the server
            // text on the right; e.g. "Downloading (3.2 MB/s)" gives li = 11, left "Downloading",
            // right "3.2 MB/s".
            if (li > 0 && s.EndsWith("MB/s)")) { pctStr = s.Substring(li + 2, s.Length - li - 3); s = s.Substring(0, li).TrimEnd(); }
            // both texts trim with an ellipsis, never wrap
            using (StringFormat sfL = new StringFormat { LineAlignment = StringAlignment.Center,
                                                         Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (StringFormat sfR = new StringFormat(sfL) { Alignment = StringAlignment.Far })
            using (Font fTx = ArtFont(ffNunitoBold, 9.5f, "Segoe UI Semibold")) {
                // The left text ends WindowRadius short of the orb's left edge, so it never runs
                // under the orb.
                Outlined(g, s, fTx, Color.White, Color.FromArgb(200, 6, 20, OutlineCap), 2.5f,
                    new RectangleF(ch.X + 10, ch.Y, OrbCenter.X - OrbRadius - ch.X - WindowRadius, ch.Height), sfL);
                // The right text starts 8 px past the orb's right edge and stops 12 px before the
                // channel end; it turns pink only when the server is offline and no speed is
                // shown.
                Outlined(g, pctStr, fTx, (serverOnline || pctStr.EndsWith("MB/s")) ? Color.White : Color.FromArgb(255, 255, 190, 190),
                    Color.FromArgb(200, 6, 20, OutlineCap), 2.5f,
                    new RectangleF(OrbCenter.X + OrbRadius + 8, ch.Y, ch.Right - (OrbCenter.X + OrbRadius + 8) - 12, ch.Height), sfR);
            }
        }
    }
}
