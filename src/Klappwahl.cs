/*
 * A custom-painted single-selection drop-down field built on ZenlaLia.Segmente, plus a small data
 * class. Clicking or pressing an opening key builds a fresh ContextMenuStrip with one row per
 * entry and an optional action row. The strip is sized and placed so the selected row's text lies
 * over the field's own text. The flag offen is set while the list is open, and it drives the hover
 * fill, the focus outline and the Expanded state that the accessibility object reports. Arrow
 * keys, Home, End and typed letters change SelectedIndex directly, without opening the list.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WinTorravo {
    // Ein klappbares Einzelauswahl-Feld nach Thema und Skalierung.
    class Klappwahl : ZenlaLia.Segmente {

        const char WINKEL = '\uE70D'; // Liste öffnen, eine Ebene tiefer
        /// <summary>
        /// Left text inset in unscaled units: used for the text start, the preview position, the
        /// list's indent and, halved, the list's top and bottom margin.
        /// </summary>
        const int TEXT = 8;
        const char HINZUFUEGEN = '\uE710';

        /// <summary>
        /// ueber holds from the first mouse move until the mouse leaves; offen holds from opening
        /// until the strip's Closed event.
        /// </summary>
        bool ueber, offen;

        // Zeichnet das Vorschaubild zu einer Zeile (Index, Größe in Pixeln).
        public Func<int, int, Image> Vorschau;

        // Am Ende der Liste: ein kurzer Weg zu einem Befehl, der nichts
        // auswählt.
        public string Aktion = "";
        /// <summary>
        /// When non-empty, the action row gets the lock glyph instead of the add glyph, and this
        /// text as tooltip and accessible description.
        /// </summary>
        public string AktionGesperrt = "";
        public event EventHandler AktionGewaehlt;

        // Neben dem Text gehört Platz für die Bilder — nicht nur, wenn es
        // welche gibt: so verspringen die Zeilen nicht, wenn einzelne davon
        // brechen.
        int Bildspalte {
            // Unscaled: 8 + 22 = 30 when Vorschau is set, otherwise 0; callers pass it through S
            // together with TEXT.
            get { return Vorschau == null ? 0 : TEXT + 22; }
        }

        /// <summary>
        /// Rebuilt on every opening; the previous strip and its preview images are disposed first.
        /// </summary>
        ContextMenuStrip menue;

        public Klappwahl() {
            Tipp = null;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && menue != null) { Verwerfen(menue); menue = null; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The preview images in the Menueeintrag tags came from Vorschau for this strip only, so
        /// they are disposed with it; tags without an image are skipped.
        /// </summary>
        static void Verwerfen(ContextMenuStrip m) {
            foreach (ToolStripItem e in m.Items) {
                Menueeintrag t = e.Tag as Menueeintrag;
                if (t != null && t.Bild != null) t.Bild.Dispose();
            }
            m.Dispose();
        }

        // Die Breite nach dem Text, dem Windungszeichen und den Bildern
        // neben dem gewählten Eintrag
        public double Breite {
            get {
                int b = 0;
                foreach (object i in Items)
                    b = Math.Max(b, ZenlaLia.Thema.Breite(Convert.ToString(i), Font));
                // Text widths are measured in scaled pixels and divided by Faktor to get unscaled
                // units. For example, a widest text of 120 px at factor 2 without preview gives 60
                // + 8 + 0 + 36 = 104.
                return b / ZenlaLia.Thema.Faktor + TEXT + Bildspalte + 36;
            }
        }

        // Die ausgeklappte Liste (null, bevor sie geöffnet wurde).
        public ContextMenuStrip Liste { get { return menue; } }

        // Hilfstechniken melden den neuen Zustand
        void Melde() {
            // The notification needs a window handle, so it is skipped before one exists.
            if (IsHandleCreated)
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }

        public void Schliessen() {
            if (menue != null && menue.Visible) menue.Close();
        }

        /// <summary>
        /// Public calls and the opening keys pass true as Tastatur; only a mouse press passes
        /// false.
        /// </summary>
        public void Oeffnen() { Oeffnen(true); }

        void Oeffnen(bool tastatur) {
            // Disabled or empty: nothing opens and offen stays as it was.
            if (!Enabled || Items.Count == 0) return;
            // A new strip each time keeps rows, checks and previews in step with the current
            // Items, SelectedIndex and Vorschau.
            if (menue != null) Verwerfen(menue);
            Klappliste l = new Klappliste { Tastatur = tastatur };
            l.Renderer = new Menuezeichner();
            l.Font = Font;
            l.ShowImageMargin = false;
            l.ShowCheckMargin = false;
            l.Padding = new Padding(1, 0, 1, 0);
            l.DropShadowEnabled = true;
            l.AccessibleName = AccessibleName;
            l.HandleCreated += (s, e) =>
                Win32.RundeEcken(l.Handle, ColorTranslator.ToWin32(ZenlaLia.Thema.FeldRand));
            l.Opened += (s, e) => Menuezeichner.Runde(l);
            // Closing, by choice or by dismissal, resets offen, repaints the field and reports the
            // collapsed state.
            l.Closed += (s, e) => { offen = false; Invalidate(); Melde(); };
            // So liegt der Text des gewählten Eintrags über dem Text des Feldes
            int einzug = ZenlaLia.Thema.S(TEXT) - ZenlaLia.Thema.S(14);
            // Starting at Width - einzug keeps the strip at least as wide as the field plus the
            // indent, so its right edge reaches the field's right edge.
            int breite = Width - einzug;
            for (int i = 0; i < Items.Count; i++) {
                ToolStripMenuItem e = new ToolStripMenuItem(
                    Convert.ToString(Items[i]).Replace("&", "&&"));
                // A per-row copy of i, so each click handler selects its own row rather than the
                // loop's final value.
                int zeile = i;
                e.Click += (s, a) => { SelectedIndex = zeile; Focus(); };
                Menueeintrag k = new Menueeintrag();
                k.Liste = true;
                k.Gewaehlt = i == SelectedIndex;
                e.Tag = k;
                if (Vorschau != null)
                    k.Bild = Vorschau(i, ZenlaLia.Thema.S(16));
                e.Checked = k.Gewaehlt;
                e.AccessibleRole = AccessibleRole.MenuItem;
                e.BackColor = ZenlaLia.Thema.Feld;
                e.ForeColor = ZenlaLia.Thema.Text;
                e.Padding = new Padding(ZenlaLia.Thema.S(14),
                    ZenlaLia.Thema.S(6), ZenlaLia.Thema.S(14), ZenlaLia.Thema.S(6));
                e.TextAlign = ContentAlignment.MiddleLeft;
                l.Items.Add(e);
                // The width grows to fit the widest row text plus S(36 + Bildspalte) for padding
                // and the picture column.
                breite = Math.Max(breite,
                    ZenlaLia.Thema.Breite(e.Text, Font) + ZenlaLia.Thema.S(36 + Bildspalte));
            }
            // The action row is added only for a non-empty Aktion, below a separator; it selects
            // nothing.
            if (Aktion.Length > 0) {
                ToolStripSeparator s = new ToolStripSeparator();
                s.BackColor = ZenlaLia.Thema.Feld;
                l.Items.Add(s);
                ToolStripMenuItem a = new ToolStripMenuItem(Aktion.Replace("&", "&&"));
                // Focus returns to the field before AktionGewaehlt is raised.
                a.Click += (q, r) => { Focus(); if (AktionGewaehlt != null) AktionGewaehlt(this, EventArgs.Empty); };
                Menueeintrag k = new Menueeintrag();
                k.Liste = true;
                k.Zeichen = AktionGesperrt.Length > 0 ? ZenlaLia.Schlosszeichen.ZEICHEN : HINZUFUEGEN;
                a.Tag = k;
                if (AktionGesperrt.Length > 0) {
                    a.ToolTipText = AktionGesperrt;
                    a.AccessibleDescription = AktionGesperrt;
                }
                a.BackColor = ZenlaLia.Thema.Feld;
                a.ForeColor = ZenlaLia.Thema.Text;
                a.Padding = new Padding(ZenlaLia.Thema.S(14), ZenlaLia.Thema.S(6),
                    ZenlaLia.Thema.S(14), ZenlaLia.Thema.S(6));
                a.TextAlign = ContentAlignment.MiddleLeft;
                l.Items.Add(a);
                breite = Math.Max(breite,
                    ZenlaLia.Thema.Breite(a.Text, Font) + ZenlaLia.Thema.S(32 + 34));
            }
            l.BackColor = ZenlaLia.Thema.Feld;
            l.ForeColor = ZenlaLia.Thema.Text;
            // oben is S(4) at 100 %. With a single row, the first and last row are the same item,
            // so the second assignment replaces the first.
            int oben = ZenlaLia.Thema.S(TEXT / 2);
            l.Items[0].Margin = new Padding(0, oben, 0, 0);
            l.Items[l.Items.Count - 1].Margin = new Padding(0, 0, 0, oben);
            // Turning off AutoSize fixes rows at S(32) and separators at S(9) plus S(3) above and
            // below. Widths are breite - 2 to leave the strip's one-pixel side padding. Example at
            // 100 % with three entries and no action: 2 + 4 + 96 + 4 = 106.
            int hoehe = 2;
            foreach (ToolStripItem e in l.Items) {
                e.AutoSize = false;
                if (e is ToolStripSeparator) {
                    e.Margin = new Padding(0, ZenlaLia.Thema.S(3), 0, ZenlaLia.Thema.S(3));
                    e.Size = new Size(breite - 2, ZenlaLia.Thema.S(9));
                } else {
                    e.Size = new Size(breite - 2, ZenlaLia.Thema.S(32));
                }
                hoehe += e.Height + e.Margin.Vertical;
            }
            l.AutoSize = false;
            l.Size = new Size(breite, hoehe);
            menue = l;
            offen = true;
            Invalidate();
            Melde();
            // With no selection, the first row is placed over the field.
            int gewaehlt = Math.Max(0, SelectedIndex);
            // The y offset puts the selected row's centre on the field's centre. For example, with
            // Height 32, row 2 at 100 %: y = 16 - (2 + 4 + 64 + 16) = -70, so that row spans 0 to
            // 32 relative to the field.
            l.Show(this, new Point(einzug,
                Height / 2 - (2 + oben + gewaehlt * ZenlaLia.Thema.S(32) + ZenlaLia.Thema.S(16))));
            // Highlights the current row so the keyboard starts from it; the bounds check covers
            // no selection.
            if (SelectedIndex >= 0 && SelectedIndex < l.Items.Count)
                l.Items[SelectedIndex].Select();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            // Other buttons are ignored, and the list opens on press, not release.
            if (!Enabled || e.Button != MouseButtons.Left) return;
            Focus();
            Oeffnen(false);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            // Repaints only on the first move, not on every move.
            if (!ueber) { ueber = true; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) {
            ueber = false;
            Invalidate();
        }

        /// <summary>
        /// Without this, arrows, Home, End and Enter would move focus instead of reaching
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys k) {
            switch (k & Keys.KeyCode) {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                case Keys.Home: case Keys.End: case Keys.Enter:
                    return true;
            }
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.F4 || e.KeyCode == Keys.Enter ||
                    e.KeyCode == Keys.Space || (e.Alt && e.KeyCode == Keys.Down)) {
                Oeffnen();
                e.Handled = true;
                return;
            }
            // Arrows step by one and stop at the ends; with no selection (d = -1), Down selects 0
            // and Up does nothing. Keys not listed return unhandled.
            int n = Items.Count, d = SelectedIndex;
            if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) && d > 0) d--;
            else if ((e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) && d < n - 1) d++;
            else if (e.KeyCode == Keys.Home) d = 0;
            else if (e.KeyCode == Keys.End) d = n - 1;
            else return;
            SelectedIndex = d;
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e) {
            // Space is left out because OnKeyDown already uses it to open the list.
            if (char.IsControl(e.KeyChar) || e.KeyChar == ' ') return;
            string z = e.KeyChar.ToString();
            for (int i = 1; i <= Items.Count; i++) {
                // The search starts after the current entry and wraps around; i runs up to Count,
                // so the current entry is tested last. For example, with 4 items and 2 selected,
                // it checks 3, 0, 1, 2. Only the first character is compared, ignoring case in the
                // current culture. With no items the loop does not run.
                int k = (Math.Max(0, SelectedIndex) + i) % Items.Count;
                if (Convert.ToString(Items[k]).StartsWith(z,
                        StringComparison.CurrentCultureIgnoreCase)) {
                    SelectedIndex = k;
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Reports the field as a combo box: its value is the selected text or empty, its state
        /// adds Expanded or Collapsed from offen, and the default action toggles the list.
        /// </summary>
        class Zugang : Control.ControlAccessibleObject {
            readonly Klappwahl k;
            public Zugang(Klappwahl k) : base(k) { this.k = k; }
            public override AccessibleRole Role { get { return AccessibleRole.ComboBox; } }
            public override string Value {
                get {
                    return k.SelectedItem == null ? "" : Convert.ToString(k.SelectedItem);
                }
                // The value can only be read; assignments are ignored.
                set { }
            }
            public override AccessibleStates State {
                get {
                    return base.State |
                        (k.offen ? AccessibleStates.Expanded : AccessibleStates.Collapsed);
                }
            }
            public override string DefaultAction {
                get { return k.offen ? Sprache.T("Schließen") : Sprache.T("Öffnen"); }
            }
            public override void DoDefaultAction() {
                if (k.offen) k.Schliessen(); else k.Oeffnen();
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance() {
            return new Zugang(this);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The whole area is filled with the surrounding background first, so it shows behind
            // the rounded corners.
            Color grund = ZenlaLia.Thema.Grund(this);
            using (SolidBrush pinsel = new SolidBrush(grund))
                g.FillRectangle(pinsel, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by half a pixel so a 1 px stroke covers whole device pixels.
            RectangleF f = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // Disabled blends the field colour with the background; hover or an open list uses
            // FeldHover.
            Color flaeche = !Enabled ? ZenlaLia.Sperre.Flaeche(ZenlaLia.Thema.Feld, grund)
                : (ueber || offen ? ZenlaLia.Thema.FeldHover : ZenlaLia.Thema.Feld);
            ZenlaLia.Thema.Fuelle(g, f, ZenlaLia.Thema.F(4), flaeche);
            // The outline also shows while the list is open, even without keyboard focus cues, but
            // never when disabled.
            bool fokus = (Focused && ShowFocusCues || offen) && Enabled;
            if (fokus) {
                // At least 2 px thick; the rectangle is inset by half the thickness so the stroke
                // stays inside the control.
                var u = Math.Max(2f, ZenlaLia.Thema.F(1.5f));
                g.PixelOffsetMode = PixelOffsetMode.Half;
                ZenlaLia.Thema.Umriss(g,
                    new RectangleF(u / 2f, u / 2f, Width - u, Height - u),
                    ZenlaLia.Thema.F(4), ZenlaLia.Thema.Akzent, u);
                g.PixelOffsetMode = PixelOffsetMode.None;
            } else {
                // Die Randdicke 1.0 hat die Geräteeinheit, mit Hälbchen
                // zerreißt die Linie sonst in zwei Zeilen
                ZenlaLia.Thema.Umriss(g, f, ZenlaLia.Thema.F(4), Enabled
                    ? ZenlaLia.Thema.FeldRandStark
                    : ZenlaLia.Sperre.Flaeche(ZenlaLia.Thema.FeldRand, grund), 1f);
            }

            Color text = Enabled ? ZenlaLia.Thema.Text
                : ZenlaLia.Sperre.Schrift(ZenlaLia.Thema.Text, flaeche);
            Color pfeil = Enabled ? ZenlaLia.Thema.Text2
                : ZenlaLia.Sperre.Schrift(ZenlaLia.Thema.Text2, flaeche);
            int bereich = ZenlaLia.Thema.S(36);
            // The arrow slot is the rightmost S(36), less S(4) at the right edge.
            Rectangle schacht = new Rectangle(Width - bereich, 0, bereich - ZenlaLia.Thema.S(4), Height);
            if (ZenlaLia.Systemzeichen.Da) {
                // Das Zeichen hat seine eigene Kante und gehört nicht in
                // die geglättete Darstellung.
                g.SmoothingMode = SmoothingMode.None;
                ZenlaLia.Systemzeichen.Male(g, WINKEL, schacht,
                    pfeil, ZenlaLia.Thema.S(12));
            } else {
                float maass = ZenlaLia.Thema.F(12f);
                ZenlaLia.Zeichner.Winkel(g, new RectangleF(
                    schacht.X + (schacht.Width - maass) / 2f, (Height - maass) / 2f,
                    maass, maass), pfeil, ZenlaLia.Thema.F(1.5f), false);
            }

            g.SmoothingMode = SmoothingMode.None;
            string w = SelectedItem == null ? "" : Convert.ToString(SelectedItem);
            // The text starts after the picture column: S(38) with a preview, S(8) without.
            int links = ZenlaLia.Thema.S(TEXT + Bildspalte);
            if (Vorschau != null && SelectedIndex >= 0) {
                int groesse = ZenlaLia.Thema.S(16);
                // A new preview is requested on each paint and disposed afterwards; a null result
                // draws nothing.
                using (Image bild = Vorschau(SelectedIndex, groesse)) {
                    if (bild != null) {
                        // An image of the exact display size is drawn as is; any other size is
                        // scaled bicubically into the S(16) square.
                        if (bild.Width == groesse && bild.Height == groesse) {
                            // Schon in der Anzeigegröße: ohne Skalierung zeichnen
                            g.DrawImageUnscaled(bild,
                                ZenlaLia.Thema.S(TEXT), (Height - groesse) / 2);
                        } else {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(bild, new Rectangle(
                                ZenlaLia.Thema.S(TEXT), (Height - groesse) / 2, groesse, groesse));
                        }
                    }
                }
            }
            // The width is kept at least 1, even when the control is narrower than the arrow slot
            // plus the text start.
            ZenlaLia.Thema.Schreibe(g, w, Font,
                new Rectangle(links, 0, Math.Max(1, Width - bereich - links), Height), text, false, false);
        }
    }

    // Eine Überwachung: der Dienst, sein Titel, die Adresse und wann sie
    // erscheint
    public class Ueberwachung {
        /// <summary>
        /// Strings default to empty rather than null, and Zeigen defaults to Schalter.Auto.
        /// </summary>
        public string Dienst = "";
        public string Titel = "";
        public string Adresse = "";
        public Schalter Zeigen = Schalter.Auto;
    }
}
