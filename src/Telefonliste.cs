/*
 * Draws a focusable list of numbered rows, each with a field label and a word-wrapped value, and
 * supports hover, keyboard selection, copying and accessibility. Miss lays out every row into the
 * rectangles in lagen and records where the separator gap sits. Painting, hit testing, scrolling
 * and the accessible items all read those rectangles, so they are recomputed whenever the rows or
 * the width change. Setze replaces the rows. A click, Enter or Ctrl+C selects a row and raises
 * Kopiert with it. The selected index auswahl is shared by painting, key handling and the
 * accessibility objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using ZenlaLia;

namespace WinTorravo
{
    // ===================================================================
    // Telefonliste
    //
    // Nummerierte Zeilen aus Feld und Wert. Zeilen der Stufe 3 (Hinweis)
    // und 4 (Fehler) tragen ein farbiges Hinweispünktchen.
    // ===================================================================
    internal class Telefonliste : Control
    {
        /// <summary>
        /// Miss measures values with these same flags and OnPaint draws them with them, so the
        /// measured row heights match the drawn wrapped text.
        /// </summary>
        private const TextFormatFlags UMBRUCH = TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl
                                              | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
        /// <summary>
        /// Row numbers and field labels stay on one line and are cut off with an ellipsis rather
        /// than growing the row.
        /// </summary>
        private const TextFormatFlags EINZEILIG = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                                                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        private List<Telefonzeile> zeilen = new List<Telefonzeile>();
        /// <summary>
        /// Holds one rectangle per row in client coordinates, index-aligned with zeilen; OnPaint
        /// re-measures whenever the two counts differ.
        /// </summary>
        private readonly List<Rectangle> lagen = new List<Rectangle>();
        /// <summary>
        /// An unscaled width that every use passes through Thema.S.
        /// </summary>
        public float Feldbreite = 100f;
        /// <summary>
        /// A value of -1 means no row is selected; ueber is the hovered row index, or -1 when the
        /// mouse is not over a row.
        /// </summary>
        private int auswahl = -1;
        private int ueber = -1;
        /// <summary>
        /// Holds the top of the gap before a row numbered 11, or -1 when no such gap exists.
        /// </summary>
        private int trennerY = -1;

        public Telefonliste()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.List;
        }

        public List<Telefonzeile> Zeilen { get { return zeilen; } }

        public delegate void Zeilenkopie(Telefonzeile z);
        public event Zeilenkopie Kopiert;

        /// <summary>
        /// A null argument becomes an empty list. The list reference is stored, not copied. The
        /// selection is clamped: with auswahl 5 and three rows it becomes 2; with no rows it
        /// becomes -1.
        /// </summary>
        public void Setze(List<Telefonzeile> z)
        {
            zeilen = z ?? new List<Telefonzeile>();
            if (auswahl >= zeilen.Count)
                auswahl = zeilen.Count - 1;
            Miss(Width);
            Invalidate();
        }

        private Font Nummernschrift { get { return Thema.Schriftart(12f, true, true); } }
        private Font Feldschrift    { get { return Thema.Schriftart(12f, false, false); } }
        private Font Wertschrift    { get { return Thema.Schriftart(12.5f, false, true); } }

        private int Nummernbreite { get { return Thema.S(40f); } }
        private int Wertlinks     { get { return Nummernbreite + Thema.S(Feldbreite); } }

        // Höhe: der Wert bestimmt die Zeile, mehrzeilig umgebrochen.

        public int Hoehe(int breite) { return Miss(breite); }

        /// <summary>
        /// Lays out the rows from top to bottom and returns the total height, at least S(24). Only
        /// the value text sets a row's height: the wrapped text height plus S(7), at least S(24).
        /// </summary>
        private int Miss(int breite)
        {
            lagen.Clear();
            trennerY = -1;
            int y = 0;
            // The value column width is what remains after the value column start and an S(8)
            // margin, but never less than S(60).
            int wb = Math.Max(Thema.S(60f), breite - Wertlinks - Thema.S(8f));
            Font wf = Wertschrift;
            // A device context is used only once the handle exists; otherwise, or if creating one
            // throws, measuring falls back to the overload without Graphics.
            Graphics g = null; try { if (IsHandleCreated) g = CreateGraphics(); } catch { g = null; }
            try
            {
                for (int i = 0; i < zeilen.Count; i++)
                {
                    // A row numbered 11 that is not the first row gets an S(26) gap above it for
                    // the separator and its label.
                    if (zeilen[i].Nr == 11 && i > 0)
                    {
                        trennerY = y;
                        y += Thema.S(10f + 16f); // Platz für den Anlauf
                    }
                    // An empty value is measured as one space, so its row still gets one line of
                    // height.
                    Size s = g != null
                        ? TextRenderer.MeasureText(g, zeilen[i].Wert.Length > 0 ? zeilen[i].Wert : " ",
                              wf, new Size(wb, int.MaxValue), UMBRUCH)
                        : TextRenderer.MeasureText(zeilen[i].Wert.Length > 0 ? zeilen[i].Wert : " ", wf,
                              new Size(wb, int.MaxValue), UMBRUCH);
                    int h = Math.Max(Thema.S(24f), s.Height + Thema.S(7f));
                    lagen.Add(new Rectangle(0, y, breite, h));
                    y += h;
                }
            }
            finally { if (g != null) g.Dispose(); }
            return Math.Max(y, Thema.S(24f));
        }

        /// <summary>
        /// The wrap width depends on Width, so a size change must rebuild lagen before the next
        /// paint or hit test.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Miss(Width); }

        // ---------------------------------------------------------------
        // Zeichnen
        // ---------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this);
            using (SolidBrush gb = new SolidBrush(grund)) g.FillRectangle(gb, ClientRectangle);
            // Covers rows replaced or resized without a re-measure, since the loops below index
            // lagen by row.
            if (lagen.Count != zeilen.Count) Miss(Width);
            bool fokus = Focused && ShowFocusCues;
            int wl = Wertlinks; int ww = Math.Max(1, Width - wl - Thema.S(8f));
            // The separator line runs through the middle of the S(26) gap, at trennerY + S(13),
            // and the label box S(3) below the gap top straddles it.
            if (trennerY >= 0)
            {
                int ty = trennerY + Thema.S(13f);
                using (Pen p = new Pen(Thema.Trenner)) g.DrawLine(p, Thema.S(4f), ty, Width - Thema.S(4f), ty);
                // Der Anlauf steht auf einem ausfüllenden Grund: sonst läuft die
                // Trennlinie durch ihn hindurch.
                string an = Sprache.T("Auf Nachfrage");
                Font anf  = Thema.Schriftart(11f, false, false);
                int anw   = TextRenderer.MeasureText(an, anf).Width + Thema.S(12f);
                Rectangle anr = new Rectangle(Nummernbreite - Thema.S(6f), trennerY + Thema.S(3f), anw, Thema.S(20f));
                using (SolidBrush bg = new SolidBrush(grund)) g.FillRectangle(bg, anr);
                TextRenderer.DrawText(g, an, anf, anr, Thema.Text3,
                    TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            for (int i = 0; i < zeilen.Count && i < lagen.Count; i++)
            {
                Telefonzeile z = zeilen[i]; Rectangle r = lagen[i];
                // Rows outside the invalidated area are skipped.
                if (!r.IntersectsWith(e.ClipRectangle)) continue;
                // The hover row is always shaded; the selected row is shaded only while the
                // control has focus and shows focus cues.
                bool ausg = i == ueber || (fokus && i == auswahl);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (ausg) Thema.Fuelle(g, new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1f, r.Height - 1f),
                    Thema.F(4f), Thema.Misch(grund, Thema.Trenner, .6f));
                if (fokus && i == auswahl) ZenlaLia.Sperre.Fokus(g,
                    new RectangleF(r.X + 1.5f, r.Y + 1.5f, r.Width - 3f, r.Height - 3f), Thema.F(4f));
                // Das Hinweispünktchen, Farbe nach Stufe: Hinweis oder Fehler.
                if (z.Stufe >= 3)
                {
                    // An 8-unit dot at the left edge, centred 12 units below the row top, roughly
                    // level with the first text line.
                    float d = Thema.F(8f);
                    using (SolidBrush bp = new SolidBrush(z.Stufe == 4 ? Thema.Fehler : Thema.Warn))
                        g.FillEllipse(bp, Thema.F(4f), r.Y + Thema.F(12f) - d / 2f, d, d);
                }
                // Anti-aliasing applies only to the shapes above; it is switched off before text
                // is drawn.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // Number, field and value share the same top. The value box spans the row height
                // minus S(5) and uses the width Miss measured with, except that Miss floors it at
                // S(60).
                int ty = r.Y + Thema.S(3f); int th = Thema.S(18f);
                // Only row number 0 with level 3 or above gets the stronger text colour for its
                // number.
                TextRenderer.DrawText(g, z.Nr.ToString(CultureInfo.InvariantCulture),
                    Nummernschrift, new Rectangle(Thema.S(12f), ty, Nummernbreite - Thema.S(18f), th),
                    z.Nr == 0 && z.Stufe >= 3 ? Thema.Text : Thema.Text2, EINZEILIG | TextFormatFlags.Right);
                TextRenderer.DrawText(g, z.Feld, Feldschrift,
                    new Rectangle(Nummernbreite, ty, Thema.S(Feldbreite) - Thema.S(6f), th), Thema.Text2, EINZEILIG);
                TextRenderer.DrawText(g, z.Wert, Wertschrift,
                    new Rectangle(wl, ty, ww, r.Height - Thema.S(5f)), Thema.Text, UMBRUCH);
            }
        }

        /// <summary>
        /// Returns the first row containing the point, or -1, including for points in the separator
        /// gap.
        /// </summary>
        private int Treffer(Point p)
        {
            for (int i = 0; i < lagen.Count; i++) if (lagen[i].Contains(p)) return i;
            return -1;
        }
        /// <summary>
        /// Repaints only when the hovered row changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int t = Treffer(e.Location); if (t != ueber) { ueber = t; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = -1; Invalidate(); }
        /// <summary>
        /// Focusing here can run OnGotFocus, which selects row 0 if nothing is selected; the click
        /// handler then selects the clicked row.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Focus(); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int t = Treffer(e.Location);
            // Clicks with other buttons or outside any row do nothing.
            if (e.Button != MouseButtons.Left || t < 0) return;
            Waehle(t);
            Kopiere();
        }

        protected override bool IsInputKey(Keys k)
        {
            // Claiming these keys routes them to OnKeyDown instead of letting the form use them
            // for its own navigation.
            if (k == Keys.Up || k == Keys.Down || k == Keys.Home || k == Keys.End || k == Keys.Return) return true;
            return base.IsInputKey(k);
        }

        // Die Cursortasten wählen eine Zeile, Eingabe und Strg+C kopieren sie.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (zeilen.Count == 0) return;
            // With no selection (-1), Down gives min(last, 0) = 0 and Up gives max(0, -2) = 0, so
            // both start at the first row. At either end the selection stays put.
            if (e.KeyCode == Keys.Down)      { Waehle(Math.Min(zeilen.Count - 1, auswahl + 1)); e.Handled = true; }
            else if (e.KeyCode == Keys.Up)   { Waehle(Math.Max(0, auswahl - 1)); e.Handled = true; }
            else if (e.KeyCode == Keys.Home) { Waehle(0); e.Handled = true; }
            else if (e.KeyCode == Keys.End)  { Waehle(zeilen.Count - 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Return || (e.Control && e.KeyCode == Keys.C))
            {
                // Enter or Ctrl+C with no selection copies the first row.
                if (auswahl < 0) Waehle(0);
                Kopiere();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Entering the control by any route selects row 0 when nothing is selected and announces
        /// it to accessibility clients.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); if (auswahl < 0 && zeilen.Count > 0) auswahl = 0; Melden(); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        private void Waehle(int i)
        {
            // Out-of-range indexes are ignored.
            if (i < 0 || i >= zeilen.Count) return;
            auswahl = i; Invalidate();
            // in den sichtbaren Bereich ziehen: der Laufbereich liegt im
            // Vorfahren, nicht beim Kind.
            ScrollableControl sc = Parent as ScrollableControl;
            while (sc != null && !sc.AutoScroll) sc = sc.Parent as ScrollableControl;
            // Finds the nearest ancestor with AutoScroll and converts the row top into its client
            // coordinates. If the row starts above or ends below the visible area, the ancestor
            // scrolls so the row top lands S(8) below its top edge. AutoScrollPosition reads back
            // negative: when scrolled by 300 (Y = -300) with the row at p.Y 500, the new offset is
            // 300 + 500 - S(8).
            if (sc != null && i < lagen.Count)
            {
                Point p = sc.PointToClient(PointToScreen(new Point(0, lagen[i].Top)));
                if (p.Y < 0 || p.Y + lagen[i].Height > sc.ClientSize.Height)
                    sc.AutoScrollPosition = new Point(0, Math.Max(0, -sc.AutoScrollPosition.Y + p.Y - Thema.S(8f)));
            }
            Melden();
        }

        /// <summary>
        /// Raises a focus event for the child at auswahl; it does nothing before the handle exists
        /// or with no selection.
        /// </summary>
        private void Melden() { if (auswahl >= 0 && IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Focus, auswahl); }

        /// <summary>
        /// Raises Kopiert only for a valid selection with at least one subscriber.
        /// </summary>
        private void Kopiere() { if (auswahl >= 0 && auswahl < zeilen.Count && Kopiert != null) Kopiert(zeilen[auswahl]); }

        // ---------------------------------------------------------------
        // Zugänglichkeit
        // ---------------------------------------------------------------
        protected override AccessibleObject CreateAccessibilityInstance() { return new Zugang(this); }

        /// <summary>
        /// Exposes each row as a list item. GetChild builds a fresh Eintrag on every call, and the
        /// focused and selected child both follow auswahl.
        /// </summary>
        private class Zugang : ControlAccessibleObject
        {
            private readonly Telefonliste l;
            public Zugang(Telefonliste l) : base(l) { this.l = l; }
            public override AccessibleRole Role { get { return AccessibleRole.List; } }
            public override int GetChildCount() { return l.zeilen.Count; }
            public override AccessibleObject GetChild(int i) { return (i < 0 || i >= l.zeilen.Count) ? null : new Eintrag(l, this, i); }
            public override AccessibleObject GetFocused()
            { return l.Focused && l.auswahl >= 0 ? GetChild(l.auswahl) : base.GetFocused(); }
            public override AccessibleObject GetSelected() { return l.auswahl >= 0 ? GetChild(l.auswahl) : null; }
        }

        /// <summary>
        /// Reads its row live from the list by index. The Name setter is ignored. Description maps
        /// level 4 to error and level 3 to notice. Bounds converts the laid-out rectangle to screen
        /// coordinates, or returns empty before layout. The default action selects and copies, like
        /// a click.
        /// </summary>
        private class Eintrag : AccessibleObject
        {
            private readonly Telefonliste l; private readonly AccessibleObject eltern; private readonly int i;
            public Eintrag(Telefonliste l, AccessibleObject eltern, int i) { this.l = l; this.eltern = eltern; this.i = i; }
            public override string Name
            {
                get { return l.zeilen[i].Text; }
                set { }
            }
            public override string Description
            {
                get
                {
                    Telefonzeile z = l.zeilen[i];
                    return z.Stufe == 4 ? Sprache.T("Fehler") : z.Stufe == 3 ? Sprache.T("Hinweis") : "";
                }
            }
            public override AccessibleRole Role { get { return AccessibleRole.ListItem; } }
            public override AccessibleObject Parent { get { return eltern; } }
            public override string DefaultAction { get { return Sprache.T("Kopieren"); } }
            public override void DoDefaultAction() { l.Waehle(i); l.Kopiere(); }
            public override Rectangle Bounds
            {
                get { return i < l.lagen.Count ? l.RectangleToScreen(l.lagen[i]) : Rectangle.Empty; }
            }
            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates s = AccessibleStates.Selectable | AccessibleStates.Focusable;
                    if (i == l.auswahl) { s |= AccessibleStates.Selected; if (l.Focused) s |= AccessibleStates.Focused; }
                    return s;
                }
            }
        }
    }
}
