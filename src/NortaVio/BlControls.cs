/*
 * Provides custom-drawn WinForms controls built on BlControl and painted with BlStyle helpers: a
 * combo box with its own popup list, a grouped pill toggle, a checkbox, a slider with a value
 * badge, and a text field that wraps a borderless TextBox. The combo, toggle, checkbox and slider
 * each keep their state in a private field behind a property. That property's setter returns early
 * when nothing changes, queues a repaint, then raises a change event. Mouse and key handlers go
 * through those same setters, so clamping and event rules apply to user input and to code alike.
 * The combo opens a ToolStripDropDown hosting a nested list control, which reports a chosen row
 * through Picked; that closes the popup and writes the owner's SelectedIndex.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NortaVio
{
    /// <summary>Wildfire combo box: gold-bordered well, items in a custom dropdown panel.</summary>
    internal class BlCombo : BlControl
    {
        /// <summary>
        /// Callers edit Items directly; SelectedItem checks sel against the current count rather
        /// than trusting it.
        /// </summary>
        public readonly System.Collections.Generic.List<object> Items = new System.Collections.Generic.List<object>();
        /// <summary>
        /// -1 means no selection.
        /// </summary>
        private int sel = -1;

        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get { return sel; }
            set
            {
                // Clamps into [-1, Count-1]: with 3 items, 7 becomes 2 and -5 becomes -1, and an
                // empty list always yields -1.
                int v = Items.Count == 0 ? -1 : Math.Max(-1, Math.Min(Items.Count - 1, value));
                // Returning on an unchanged index means SelectedIndexChanged fires only on real
                // changes.
                if (v == sel) return;
                sel = v;
                Invalidate();
                // Raised after sel is stored, so handlers reading SelectedItem see the new value.
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public object SelectedItem
        {
            get { return (sel < 0 || sel >= Items.Count) ? null : Items[sel]; }
            // IndexOf gives -1 for an object not in Items, so assigning an unknown item clears the
            // selection.
            set { SelectedIndex = value == null ? -1 : Items.IndexOf(value); }
        }

        public BlCombo()
        {
            // Selectable plus TabStop let the control take focus, which the keyboard handlers and
            // the focused border colour depend on.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BlStyle.Hq(g);
            // The half-pixel inset puts the 1-pixel border on pixel centres so its antialiased
            // edge stays inside the bounds.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = BlStyle.Round(r, 7))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(r, BlStyle.FieldTop, BlStyle.FieldBot, 90f)) g.FillPath(b, p);
                // The border turns bright gold when hovered or focused, and is thicker only on
                // hover.
                using (Pen pen = new Pen(hover || Focused ? BlStyle.Gold : BlStyle.GoldMid, hover ? 1.6f : 1.2f)) g.DrawPath(pen, p);
            }
            string txt = SelectedItem != null ? SelectedItem.ToString() : "";
            // Text starts 10 px in and stops 24 px before the right edge, leaving room for the
            // arrow centred 15 px from the right.
            using (Font f = BlStyle.Body(9.75f))
            using (SolidBrush b = new SolidBrush(Color.White))
                g.DrawString(txt, f, b, new RectangleF(10, 0, Width - 34, Height), BlStyle.Left);
            // arrow
            float ax = Width - 15, ay = Height / 2f;
            // Three round-capped points form a chevron 9 px wide centred at (ax, ay).
            using (Pen pen = new Pen(BlStyle.Gold, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(ax - 4.5f, ay - 2), new PointF(ax, ay + 2.5f), new PointF(ax + 4.5f, ay - 2) });
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Focus();
            // Drop does nothing when Items is empty.
            Drop();
        }
        protected override bool IsInputKey(Keys k)
        {
            // Claiming Up and Down routes them to OnKeyDown instead of focus navigation.
            if (k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // From no selection (-1), both Up (Max(0, -2)) and Down (Min(Count-1, 0)) land on
            // index 0; with an empty list the setter's clamp gives -1.
            if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, sel - 1);
            else if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(Items.Count - 1, sel + 1);
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.F4) Drop();
            base.OnKeyDown(e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the sign of Delta is used, so each wheel event moves one item, stopping at the
            // ends.
            SelectedIndex = e.Delta > 0 ? Math.Max(0, sel - 1) : Math.Min(Items.Count - 1, sel + 1);
            base.OnMouseWheel(e);
        }
        /// <summary>
        /// Repaint so the border switches between focused and unfocused colours.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>The dropdown's list from the last open, kept after it closes.</summary>
        private Control lastList;

        /// <summary>Opens the dropdown and posts a left click at its second row. For tests/automation.</summary>
        internal void TestDrop()
        {
            // When Items is non-empty, Drop assigns lastList to the list it has just opened.
            Drop();
            if (lastList == null)
            {
                return;
            }
            // Posted messages are handled asynchronously on the UI thread.
            IntPtr pos = (IntPtr)(2490388); // client (20, 38): item index 1
            // Button-down then button-up at one packed client position; the list turns the pair
            // into OnMouseClick, which maps the Y coordinate to a row and fires Picked.
            PostMessage(lastList.Handle, 0x0201 /*WM_LBUTTONDOWN*/, (IntPtr)1 /*MK_LBUTTON*/, pos);
            PostMessage(lastList.Handle, 0x0202 /*WM_LBUTTONUP*/, IntPtr.Zero, pos);
        }

        /// <summary>
        /// PostMessage queues the message and returns at once, so TestDrop returns before the click
        /// is processed.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private void Drop()
        {
            if (Items.Count == 0) return;
            // A fresh list and popup are built on every open; none are reused.
            BlList list = new BlList(this);
            lastList = list;
            // AutoSize off and the list's own size stop the host from resizing the list the
            // constructor measured.
            ToolStripControlHost host = new ToolStripControlHost(list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size };
            ToolStripDropDown dd = new ToolStripDropDown { Padding = Padding.Empty, Margin = Padding.Empty, DropShadowEnabled = true, BackColor = BlStyle.FieldBot };
            dd.Items.Add(host);
            // The popup closes before the index is set, so SelectedIndexChanged handlers run with
            // it already closed.
            list.Picked += delegate(int i) { dd.Close(); SelectedIndex = i; };
            // Dispose after the current message has been handled.
            dd.Closed += delegate { ReleaseKeyboard(dd); if (IsHandleCreated) BeginInvoke(new Action(dd.Dispose)); };
            // Placed in the combo's coordinates, 2 px below its bottom edge.
            dd.Show(this, new Point(0, Height + 2));
            ReleaseKeyboard(dd);
            // Focus moves to the list so its arrow and Return handling receive keys while it is
            // open.
            list.Focus();
        }

        /// <summary>
        /// Draws a window of at most MaxRows rows starting at item top; hot is the highlighted row,
        /// separate from the owner's selection until a row is picked.
        /// </summary>
        private class BlList : Control
        {
            private readonly BlCombo owner;
            /// <summary>
            /// Index of the first visible item, held in [0, Count - MaxRows], which is 0 when there
            /// are MaxRows items or fewer.
            /// </summary>
            private int top;
            private int hot;
            private const int RowH = 26;
            private const int MaxRows = 9;
            public event Action<int> Picked;

            public BlList(BlCombo owner)
            {
                this.owner = owner;
                // Double-buffered user painting keeps the frequent hover repaints from flickering.
                SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Width never below 120; height fits the visible rows plus 4 px, so 12 items give
                // 9 * 26 + 4 = 238 px.
                Size = new Size(Math.Max(owner.Width, 120), Math.Min(MaxRows, owner.Items.Count) * RowH + 4);
                // Highlighting starts at the current selection, or row 0 when nothing is selected.
                hot = Math.Max(0, owner.sel);
                // Scrolls so the highlight sits about four rows down: 12 items with sel 10 give
                // top = min(3, 6) = 3, showing items 3 to 11; with 5 items the negative bound
                // clamps top to 0.
                top = Math.Max(0, Math.Min(owner.Items.Count - MaxRows, hot - 4));
                Cursor = Cursors.Hand;
            }

            private int Rows { get { return Math.Min(MaxRows, owner.Items.Count); } }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                BlStyle.Hq(g);
                using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, BlStyle.FieldTop, BlStyle.FieldBot, 90f))
                    g.FillRectangle(b, ClientRectangle);
                using (Font f = BlStyle.Body(9.75f))
                {
                    for (int i = 0; i < Rows; i++)
                    {
                        int idx = top + i;
                        // Rows start 2 px down with 2 px gaps, and lose 6 px of width when the
                        // scrollbar is drawn.
                        RectangleF r = new RectangleF(3, 2 + i * RowH, Width - 6 - (owner.Items.Count > MaxRows ? 6 : 0), RowH - 2);
                        bool sel = idx == owner.sel, hotRow = idx == hot;
                        // The selected row gets the gold fill and a hot, unselected row a
                        // translucent blue; selection wins when both apply.
                        if (sel || hotRow)
                        {
                            using (GraphicsPath p = BlStyle.Round(r, 6))
                            {
                                if (sel) BlStyle.GoldFill(g, p, r);
                                else using (SolidBrush h = new SolidBrush(Color.FromArgb(70, 120, 190, 255))) g.FillPath(h, p);
                            }
                        }
                        // Dark ink on the gold selected row, white elsewhere.
                        using (SolidBrush b = new SolidBrush(sel ? BlStyle.Ink : Color.White))
                            g.DrawString(owner.Items[idx].ToString(), f, b, new RectangleF(r.X + 8, r.Y, r.Width - 10, r.Height), BlStyle.Left);
                    }
                }
                if (owner.Items.Count > MaxRows)
                {
                    // scrollbar
                    float trackH = Height - 8, thumbH = trackH * MaxRows / owner.Items.Count;
                    // Thumb size follows the visible share and its offset follows top: with 12
                    // items, trackH is 230, thumbH is 172.5, and top 3 of a maximum of 3 puts
                    // thumbY at 4 + 57.5 = 61.5, the bottom of the track. Count - MaxRows is at
                    // least 1 inside this block.
                    float thumbY = 4 + (trackH - thumbH) * top / (owner.Items.Count - MaxRows);
                    using (GraphicsPath p = BlStyle.Round(new RectangleF(Width - 7, thumbY, 4, thumbH), 2))
                    using (SolidBrush b = new SolidBrush(BlStyle.GoldMid)) g.FillPath(b, p);
                }
                // The border is drawn last so it lies over the row highlights and the thumb.
                using (Pen pen = new Pen(BlStyle.GoldMid, 1.5f)) g.DrawRectangle(pen, 0.75f, 0.75f, Width - 1.5f, Height - 1.5f);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Removes the 2 px top padding, divides by RowH and adds top: Y 60 with top 3
                // gives 3 + 58 / 26 = 5.
                int row = top + (e.Y - 2) / RowH;
                // Repaints only when the hot row actually changes.
                if (row != hot && row >= 0 && row < owner.Items.Count) { hot = row; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                int row = top + (e.Y - 2) / RowH;
                // Picked is the owner's handler, which closes the popup and applies the index.
                if (row >= 0 && row < owner.Items.Count && Picked != null) Picked(row);
                base.OnMouseClick(e);
            }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // One row per wheel event, clamped to [0, Count - MaxRows]; with 9 items or fewer
                // that upper bound is at most 0, so top stays 0.
                top = Math.Max(0, Math.Min(owner.Items.Count - MaxRows, top + (e.Delta > 0 ? -1 : 1)));
                Invalidate();
                base.OnMouseWheel(e);
            }
            protected override bool IsInputKey(Keys k)
            {
                // Return is claimed too, so Enter reaches OnKeyDown instead of being handled as a
                // dialog key.
                if (k == Keys.Up || k == Keys.Down || k == Keys.Return) return true;
                return base.IsInputKey(k);
            }
            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Up and Down move only the highlight, within [0, Count-1]; Return picks the
                // highlighted row and returns early, skipping the scroll adjustment and the base
                // handler.
                if (e.KeyCode == Keys.Up) hot = Math.Max(0, hot - 1);
                else if (e.KeyCode == Keys.Down) hot = Math.Min(owner.Items.Count - 1, hot + 1);
                else if (e.KeyCode == Keys.Return && Picked != null) { Picked(hot); return; }
                // keep scrolled into view
                if (hot < top) top = hot;
                // Scrolls just enough to make hot the last visible row: hot 9 with top 0 gives top
                // 1.
                if (hot >= top + MaxRows) top = hot - MaxRows + 1;
                Invalidate();
                base.OnKeyDown(e);
            }
        }
    }

    /// <summary>Blue-jelly pill switch; items with the same Group flip together (radio).</summary>
    internal class BlToggle : BlControl
    {
        /// <summary>
        /// Toggles with equal Group values under the same parent are mutually exclusive; a null
        /// Group matches other null Groups.
        /// </summary>
        public string Group;
        private bool chk;

        public event EventHandler CheckedChanged;
        public bool Checked
        {
            get { return chk; }
            set
            {
                if (chk == value) return;
                chk = value;
                Invalidate();
                // Only a toggle turning on clears its siblings, and only those directly in
                // Parent.Controls. Each sibling's setter raises its own CheckedChanged before this
                // toggle's event fires.
                if (chk && Parent != null)
                    foreach (BlToggle o in Parent.Controls.OfType<BlToggle>())
                        if (o != this && o.Group == Group) o.Checked = false;
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// A click only ever sets true, so clicking never turns a toggle off, and clicking one that
        /// is already checked raises nothing.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BlStyle.Hq(g);
            RectangleF r = new RectangleF(1f, 1f, Width - 2, Height - 2);
            // A radius of half the height minus 1 makes the pill ends fully round.
            using (GraphicsPath p = BlStyle.Round(r, Height / 2f - 1f))
            {
                if (chk) BlStyle.GoldFill(g, p, r);
                else BlStyle.BlueFill(g, p, r, hover);
                // The shine is stronger when checked (alpha 100 against 60).
                BlStyle.TopShine(g, r, Height / 2f - 1f, chk ? 100 : 60);
                using (Pen pen = new Pen(chk ? BlStyle.GoldLo : BlStyle.GoldMid, 1.2f)) g.DrawPath(pen, p);
            }
            // Checked text is dark ink with a thin light halo; unchecked text is white with a
            // thicker dark outline.
            using (Font f = BlStyle.HeadB(9.5f))
                BlStyle.Outlined(g, Text, f, chk ? BlStyle.Ink : Color.White,
                    chk ? Color.FromArgb(110, 255, 248, 223) : Color.FromArgb(140, 8, 28, 70),
                    chk ? 1.2f : 2.2f, r, BlStyle.Center);
        }
    }

    /// <summary>Square checkbox with a white tick.</summary>
    internal class BlCheck : BlControl
    {
        private bool chk;

        public event EventHandler CheckedChanged;
        public bool Checked
        {
            get { return chk; }
            set
            {
                if (chk == value) return;
                chk = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        public BlCheck()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        /// <summary>
        /// Every click flips the state, and each flip goes through the setter, so CheckedChanged
        /// fires each time.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Space toggles on key-up rather than key-down.
            if (e.KeyCode == Keys.Space) Checked = !Checked;
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BlStyle.Hq(g);
            float box = 18;
            // The fixed 18 px box is centred vertically: a height of 24 gives y = 3.
            float y = (Height - box) / 2f;
            RectangleF r = new RectangleF(1, y, box, box);
            using (GraphicsPath p = BlStyle.Round(r, 5))
            {
                if (chk) BlStyle.GoldFill(g, p, r);
                else using (LinearGradientBrush b = new LinearGradientBrush(r, BlStyle.FieldTop, BlStyle.FieldBot, 90f)) g.FillPath(b, p);
                using (Pen pen = new Pen(hover ? BlStyle.Gold : BlStyle.GoldMid, 1.4f)) g.DrawPath(pen, p);
            }
            if (chk)
            {
                using (Pen pen = new Pen(Color.White, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (Pen sh = new Pen(Color.FromArgb(150, 90, 60, 10), 3.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    // Tick points are offsets from the box's top-left corner, so the tick moves
                    // with the box.
                    PointF[] pts = { new PointF(r.X + 4.5f, r.Y + 9.5f), new PointF(r.X + 8f, r.Y + 13f), new PointF(r.X + 14f, r.Y + 5.5f) };
                    // The wider translucent brown stroke goes first and the white one over it,
                    // giving the tick a shadowed edge.
                    g.DrawLines(sh, pts);
                    g.DrawLines(pen, pts);
                }
            }
            using (Font f = BlStyle.Body(9.75f))
            using (SolidBrush b = new SolidBrush(Color.White))
                g.DrawString(Text, f, b, new RectangleF(box + 9, 0, Width - box - 9, Height), BlStyle.Left);
        }
    }

    /// <summary>Wildfire slider: gold-rimmed ice track, glowing blue thumb, a gold value badge. Keyboard-aware.</summary>
    internal class BlSlider : BlControl
    {
        private int min;
        private int max = 100;
        private int val;
        private bool drag;
        /// <summary>
        /// Optional formatter for the badge text; when it is null the plain integer is shown.
        /// </summary>
        public Func<int, string> Format;

        public event EventHandler ValueChanged;

        public BlSlider()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        /// <summary>
        /// Re-assigning val through Value re-clamps it to the new range and raises ValueChanged
        /// only if the clamp moved it.
        /// </summary>
        public int Minimum { get { return min; } set { min = value; Value = val; } }
        public int Maximum { get { return max; } set { max = value; Value = val; } }
        public int Value
        {
            get { return val; }
            set
            {
                // For the range 0..100, 130 becomes 100 and -4 becomes 0.
                int v = Math.Max(min, Math.Min(max, value));
                if (v == val) return;
                val = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        private const int ValueW = 54;
        /// <summary>
        /// An 8 px tall track, centred vertically, from x 11 to 11 px short of the badge area; at
        /// Width 300 it is 224 px wide.
        /// </summary>
        private RectangleF Track { get { return new RectangleF(11, Height / 2f - 4, Width - ValueW - 22, 8); } }

        private void SetFromX(int x)
        {
            RectangleF t = Track;
            // Skips a zero-width track and an empty or inverted range, which would otherwise be
            // divided by.
            if (t.Width <= 0 || max <= min) return;
            // Width 300 gives track X 11 and width 224, so mouse x 123 gives f = 0.5 and, over
            // 0..100, Value 50; positions past either end clamp to 0 or 1.
            float f = Math.Max(0, Math.Min(1, (x - t.X) / t.Width));
            Value = min + (int)Math.Round(f * (max - min));
        }
        /// <summary>
        /// One twentieth of the range, never less than 1: 0..100 steps by 5 and 0..10 by 1.
        /// </summary>
        private int Step { get { return Math.Max(1, (max - min) / 20); } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button starts a drag, and the value jumps to the press position at
            // once.
            if (e.Button == MouseButtons.Left) { Focus(); drag = true; SetFromX(e.X); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetFromX(e.X); base.OnMouseMove(e); }
        /// <summary>
        /// Any button release ends the drag.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { drag = false; base.OnMouseUp(e); }
        /// <summary>
        /// Wheel up adds Step and wheel down subtracts it; the Value setter keeps the result in
        /// range.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { Value = Value + (e.Delta > 0 ? Step : -Step); base.OnMouseWheel(e); }
        protected override bool IsInputKey(Keys k)
        {
            if (k == Keys.Left || k == Keys.Right) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The compound assignment writes through the clamping setter, so repeated presses stop
            // at the limits.
            if (e.KeyCode == Keys.Left) Value -= Step;
            else if (e.KeyCode == Keys.Right) Value += Step;
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BlStyle.Hq(g);
            RectangleF t = Track;
            // An empty range gives 0 instead of dividing by zero.
            float frac = max > min ? (float)(val - min) / (max - min) : 0;
            float tx = t.X + t.Width * frac;
            // track: gold-bordered well
            using (GraphicsPath p = BlStyle.Round(t, 4))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(t, Color.FromArgb(6, 9, 13), Color.FromArgb(30, 40, 52), 90f)) g.FillPath(b, p);
                using (Pen pen = new Pen(Color.FromArgb(200, BlStyle.GoldMid), 1f)) g.DrawPath(pen, p);
            }
            // filled ice portion
            if (tx - t.X > 1f)
            {
                // The fill runs from the track start to the thumb centre, drawn only once the
                // thumb is more than 1 px along, and is never narrower than 8 px.
                RectangleF fill = new RectangleF(t.X, t.Y, Math.Max(8, tx - t.X), t.Height);
                using (GraphicsPath p = BlStyle.Round(fill, 4))
                using (LinearGradientBrush b = new LinearGradientBrush(fill, BlStyle.IceHi, BlStyle.IceLo, 90f))
                { g.FillPath(b, p); BlStyle.TopShine(g, fill, 4, 90); }
            }
            // thumb
            float rr = drag || hover ? 10 : 9;
            // The thumb radius grows from 9 to 10 while dragging or hovered, centred on tx.
            RectangleF th = new RectangleF(tx - rr, Height / 2f - rr, 2 * rr, 2 * rr);
            // The shadow is the same ellipse shifted 1.5 px down.
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sh, th.X, th.Y + 1.5f, th.Width, th.Height);
            using (GraphicsPath p = new GraphicsPath()) { p.AddEllipse(th); BlStyle.GoldFill(g, p, th); }
            // The blue core sits 3 px inside the gold ring, with its highlight centre shifted up
            // and left.
            RectangleF inner = RectangleF.Inflate(th, -3, -3);
            using (GraphicsPath p = new GraphicsPath()) { p.AddEllipse(inner);
                using (PathGradientBrush pg = new PathGradientBrush(p) { CenterPoint = new PointF(inner.X + inner.Width * .38f, inner.Y + inner.Height * .32f), CenterColor = Color.FromArgb(150, 220, 255), SurroundColors = new[] { Color.FromArgb(20, 80, 190) } })
                    g.FillPath(pg, p); }
            // The focus ring is drawn 2 px outside the thumb.
            if (Focused) using (Pen pen = new Pen(Color.FromArgb(160, 255, 255, 255), 1f)) g.DrawEllipse(pen, RectangleF.Inflate(th, 2, 2));
            // value badge
            string txt = Format != null ? Format(val) : val.ToString();
            // Badge text is right-aligned within the last ValueW px.
            using (Font f = BlStyle.BodyX(10f))
            using (SolidBrush b = new SolidBrush(Color.White))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                g.DrawString(txt, f, b, new RectangleF(Width - ValueW, 0, ValueW, Height), sf);
        }
    }

    /// <summary>Single-line wildfire text field with a fake inset border.</summary>
    internal class BlTextField : BlControl
    {
        /// <summary>
        /// Editing is done by a borderless child TextBox; this control paints only the frame around
        /// it.
        /// </summary>
        public readonly TextBox Box;
        public BlTextField()
        {
            Cursor = Cursors.IBeam;
            Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(16, 22, 30), ForeColor = Color.White, Font = BlStyle.Body(9.75f) };
            Controls.Add(Box);
            // Child focus changes trigger a repaint so the border colour follows Box.Focused.
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Box is null if a layout pass runs before the constructor assigns it. Once set, it
            // sits 10 px in from each side at its preferred height, centred and 1 px lower.
            if (Box != null) Box.SetBounds(10, (Height - Box.PreferredHeight) / 2 + 1, Width - 20, Box.PreferredHeight);
        }
        /// <summary>
        /// Clicks on the frame outside the TextBox pass focus to it.
        /// </summary>
        protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BlStyle.Hq(g);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = BlStyle.Round(r, 7))
            {
                // The fill matches the TextBox BackColor so the child blends into the frame.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(16, 22, 30))) g.FillPath(b, p);
                using (Pen pen = new Pen(Box.Focused || hover ? BlStyle.Gold : BlStyle.GoldMid, 1.3f)) g.DrawPath(pen, p);
            }
        }
    }
}
