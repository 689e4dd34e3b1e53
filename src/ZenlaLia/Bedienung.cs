/*
 * Custom-drawn WinForms controls and drawing helpers that share the Thema colours and size
 * functions, plus the shared tooltip Zeile.Helfer. Sperre gives one disabled look and one focus
 * ring, which Kippschalter and Infozeile use. Marke draws a six-cell grid mark and turns it into a
 * window icon. Systemzeichen looks up a Windows symbol font once, and Schlosszeichen falls back to
 * a drawn pictogram when that font is absent. The controls repaint through Invalidate after each
 * state change and report state to screen readers through accessible names, roles and
 * notifications. Tooltips are only set once a handle exists, so OnHandleCreated repeats the step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Die gesperrte Optik. Die Farben werden auf den Grund abgemischt, damit alle
    /// gesperrten Elemente gleich aussehen.
    /// </summary>
    public static class Sperre
    {
        /// <summary>Hintergrund einer gesperrten Fläche.</summary>
        public static Color Flaeche(Color flaeche, Color grund)
        {
            // Every surface is mixed with its background at the same fixed weight of 0.55,
            // whatever its own colour.
            return Thema.Misch(flaeche, grund, 0.55f);
        }

        /// <summary>
        /// Schrift und Zeichen gesperrter Flächen, abgeblendet auf ihren Hintergrund.
        /// Im dunklen Thema wird etwas stärker abgemischt.
        /// </summary>
        public static Color Schrift(Color schrift, Color flaeche)
        {
            // The text is mixed against the surface it sits on, so callers pass the surface after
            // it has already been disabled, as Kippschalter does. The weight is 0.55 in the dark
            // theme and 0.5 otherwise.
            return Thema.Misch(schrift, flaeche, Thema.Dunkel ? 0.55f : 0.5f);
        }

        /// <summary>Fokusringbreite, an der Anzeigeskala, immer klar über dem Rand.</summary>
        public static float Ring
        {
            // Whatever Thema.F returns for 1.5, the ring is never thinner than 2: a result of 1.5
            // gives 2, and a result of 3 stays 3.
            get { return Math.Max(2f, Thema.F(1.5f)); }
        }

        /// <summary>Fokusring um die zu bedienende Stelle.</summary>
        public static void Fokus(Graphics g, RectangleF r, float radius)
        {
            // The ring is drawn on the rectangle as given, so callers enlarge it themselves to sit
            // outside the shape.
            Thema.Umriss(g, r, radius, Thema.Text, Ring);
        }
    }

    /// <summary>Das rasterförmige Zeichen, einmal für alle Ansichten gezeichnet.</summary>
    public static class Marke
    {
        /// <summary>Der Raster in der Bildpunktskala des Ursprungsbildes.</summary>
        public static readonly int[,] ZELLEN =
        {
            {1,0}, {0,1}, {1,1}, {2,1}, {1,2}, {2,2},
        };

        /// <summary>
        /// This is the reference box of the mark; only its width sets the scale factor in Raster.
        /// </summary>
        public const double BOX_B = 224.0, BOX_H = 172.0;
        /// <summary>
        /// B and H are the width and height of one cell, in the same units as the box.
        /// </summary>
        public const double B = 54.0, H = 38.0;
        /// <summary>
        /// SP and ZE are the column and row pitch, measured from one cell's start to the next.
        /// </summary>
        public const double SP = 85.5, ZE = 66.5;

        /// <summary>
        /// This frees the HICON that Bitmap.GetHicon creates, since the wrapping Icon does not.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);
        /// <summary>
        /// Rounds halves away from zero, so 4.5 becomes 5 rather than the banker's rounding result
        /// of 4.
        /// </summary>
        private static int Rund(double v)
        {
            return (int)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>Das Zeichen als Raster, Größen und Abstände im selben Verhältnis wie am Original.</summary>
        public static void Raster(Graphics g, int x0, int y0, int n, Color c)
        {
            // Worked example for n = 32: fak is about 0.1429, so b = round(7.71) = 8, h =
            // round(5.43) = 5, sp = round(12.21) = 12 and ze = round(9.5) = 10. The width 2·12+8 =
            // 32 fits exactly, ox = 0 and oy = (32−25)/2 = 3.
            double fak = n / BOX_B;
            int b = Math.Max(1, Rund(B * fak));
            int h = Math.Max(1, Rund(H * fak));
            int sp = Rund(SP * fak), ze = Rund(ZE * fak);                 // Pixelraster, keine Hälften
            // Only the pitch shrinks, one pixel at a time, while the cells keep their rounded size
            // until three columns and three rows fit inside n.
            while (2 * sp + b > n) { sp--; }                              // gerundet darf es nicht überstehen
            while (2 * ze + h > n) { ze--; }

            // Integer division, so an odd leftover pixel ends up on the right or bottom side.
            int ox = (n - (2 * sp + b)) / 2;                              // in die Mitte des Feldes
            int oy = (n - (2 * ze + h)) / 2;
            // Smoothing is switched off so the rectangles land on whole pixels without blurred
            // edges, and the caller's mode is put back afterwards.
            SmoothingMode alt = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (var p = new SolidBrush(c))
                for (int i = 0; i < ZELLEN.GetLength(0); i++)
                    g.FillRectangle(p, x0 + ox + ZELLEN[i, 0] * sp, y0 + oy + ZELLEN[i, 1] * ze, b, h);
            g.SmoothingMode = alt;
        }

        /// <summary>Das Symbol als Fenstersymbol (Taskleiste, Alt-Tab, Titel).</summary>
        public static Icon Symbol(int px, Color c)
        {
            // A 32-bit ARGB bitmap, so the transparent clear survives into the icon's alpha
            // channel.
            using (var bild = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bild))
                {
                    g.Clear(Color.Transparent);
                    Raster(g, 0, 0, px, c);
                }
                IntPtr h = bild.GetHicon();                  // FromHandle gibt das Handle nicht frei
                // The borrowed icon is disposed and only its clone is returned; the finally block
                // destroys the GDI handle even if Clone throws.
                try { using (Icon geliehen = Icon.FromHandle(h)) return (Icon)geliehen.Clone(); }
                finally { DestroyIcon(h); }
            }
        }
    }

    /// <summary>
    /// Ein An/Aus-Schalter, selbst gezeichnet und für Schirmleser als Kontrollkästchen gemeldet.
    /// </summary>
    public class Kippschalter : Control
    {
        /// <summary>Der Zustand. Gesetzt wird er über Setze oder Umschalten.</summary>
        public bool An { get; private set; }
        /// <summary>Meldet ein Umlegen durch die Bedienung.</summary>
        public event EventHandler Geschaltet;

        /// <summary>
        /// True while the mouse is over the control; it selects the hover colours in OnPaint.
        /// </summary>
        private bool ueber;
        /// <summary>
        /// Set by a left press and cleared on release or leave; it enlarges the knob and gates the
        /// toggle in OnMouseUp.
        /// </summary>
        private bool gedrueckt;

        public Kippschalter()
        {
            // Selectable and TabStop make the switch reachable by keyboard, and the
            // double-buffered user painting avoids flicker on each Invalidate.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        /// <summary>Eigenes Zugangsobjekt, damit Schirmleser den Schaltzustand erfahren.</summary>
        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Zugang(this);
        }

        /// <summary>
        /// The notification is sent only once a window handle exists; −1 refers to the control
        /// itself rather than a child.
        /// </summary>
        private void Gemeldet()
        {
            Invalidate();
            if (IsHandleCreated)
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }

        /// <summary>Zustand setzen, ohne dass Geschaltet ausgelöst wird.</summary>
        public void Setze(bool wert)
        {
            // Setting the same value does nothing, and Geschaltet is never raised here, so code
            // can sync the switch without triggering its own handlers.
            if (An != wert) { An = wert; Gemeldet(); }
        }

        /// <summary>Umlegen und Geschaltet melden.</summary>
        public void Umschalten()
        {
            // State and repaint come before the event, so handlers of Geschaltet already read the
            // new value of An.
            if (!Enabled) return;            // ein gesperrter Schalter wird nicht umgelegt
            An = !An; Gemeldet();
            if (Geschaltet != null) Geschaltet(this, EventArgs.Empty);
        }

        /// <summary>Schirmleser legen über die eine Aktion des Schalters um.</summary>
        private class Zugang : Control.ControlAccessibleObject
        {
            private readonly Kippschalter k;
            public Zugang(Kippschalter k) : base(k) { this.k = k; }
            public override AccessibleRole Role { get { return AccessibleRole.CheckButton; } }
            /// <summary>
            /// Adds Checked to the base state while the switch is on, so screen readers announce
            /// the state.
            /// </summary>
            public override AccessibleStates State { get { return base.State | (k.An ? AccessibleStates.Checked : AccessibleStates.None); } }
            public override string DefaultAction { get { return "Toggle"; } }
            /// <summary>
            /// The screen-reader action goes through Umschalten, so it is ignored while disabled
            /// and raises Geschaltet like a click.
            /// </summary>
            public override void DoDefaultAction() { k.Umschalten(); }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ueber = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = false; gedrueckt = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { gedrueckt = true; Focus(); Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left release that follows a left press on this control counts.
            if (!gedrueckt || e.Button != MouseButtons.Left) return;
            gedrueckt = false;
            // A release outside the bounds cancels the toggle and only repaints to drop the
            // pressed look.
            if (ClientRectangle.Contains(e.Location)) Umschalten(); else Invalidate();
        }

        protected override bool IsInputKey(Keys k)
        {
            // Space is declared an input key so it reaches OnKeyUp instead of being consumed as a
            // dialog key.
            return k == Keys.Space ? true : base.IsInputKey(k);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // The switch toggles on key up, so holding Space with key repeat toggles it only once.
            if (e.KeyCode == Keys.Space) Umschalten();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int bw = Width, bh = Height;
            Color grund = Thema.Grund(this);

            using (var p = new SolidBrush(grund)) g.FillRectangle(p, 0, 0, bw, bh);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The track is Thema.F(20) high and twice as wide, each capped to the control size
            // minus 2. For a 60×30 control where F(20) is 20, this gives r = (10, 5, 40, 20).
            float th = Math.Min(bh - 2f, Thema.F(20f));
            float tw = Math.Min(bw - 2f, th * 2f);
            RectangleF r = new RectangleF((bw - tw) / 2f, (bh - th) / 2f, tw, th);

            Color flaeche, rand, schrift;
            if (An)
            {
                flaeche = Thema.Akzent; rand = Thema.Akzent; schrift = Thema.AufAkzent;
                // While hovered and enabled, the on state mixes fill and border with white at
                // 0.12.
                if (ueber && Enabled) flaeche = rand = Thema.Misch(flaeche, Color.White, 0.12f);
            }
            else
            {
                // The off state has no fill unless hovered; its border and knob use Text2.
                flaeche = ueber && Enabled ? Thema.FeldHover : Color.Transparent;
                rand = Thema.Text2; schrift = Thema.Text2;
            }

            if (!Enabled)
            {
                // A transparent fill is replaced by the background first, so Sperre mixes a real
                // colour and the knob colour is mixed against that result.
                Color f = flaeche.A == 0 ? grund : flaeche;   // die Fläche unter dem Kern, wirklich deckend
                flaeche = Sperre.Flaeche(f, grund);
                rand = Sperre.Flaeche(rand, grund);
                schrift = Sperre.Schrift(schrift, flaeche);
            }

            if (flaeche.A > 0) Thema.Fuelle(g, r, th / 2f, flaeche);
            // The border is 1 wide when on and at least 1 otherwise.
            Thema.Umriss(g, r, th / 2f, rand, An ? 1f : Math.Max(1f, Thema.F(1f)));

            // der Kern: größer und näher am Rand, wenn gedrückt; An legt ihn nach rechts
            float d = th - Thema.F(8f);
            float rand2 = Thema.F(4f);
            if (gedrueckt) { d += Thema.F(1f); rand2 -= Thema.F(0.5f); }
            float kx = An ? (r.Right - rand2 - d) : (r.X + rand2);
            using (var p = new SolidBrush(schrift)) g.FillEllipse(p, kx, r.Y + (th - d) / 2f, d, d);

            // The ring grows by s on each side and its radius grows by s too, so its corners stay
            // parallel to the track.
            if (Focused && ShowFocusCues)
            {
                float s = Thema.F(2f);
                Sperre.Fokus(g, new RectangleF(r.X - s, r.Y - s, r.Width + 2 * s, r.Height + 2 * s), th / 2f + s);
            }
        }
    }

    /// <summary>
    /// Eine Zeile der Anzeige: Schrift links, Wert rechts, optional mit Symbol, Warnpunkt und
    /// Anteilsbalken. Wird der Wert gekürzt, steht er voll im Tipp. Kopierbare Zeilen melden
    /// einen Klick, Enter oder Strg+C über Kopiert.
    /// </summary>
    public class Infozeile : Control
    {
        private string wert = "";
        private string bild = "";
        /// <summary>
        /// −1 means no bar; otherwise the value is 0 to 100.
        /// </summary>
        private int anteil = -1;
        private bool warn;
        private bool kopierbar = true;

        public Infozeile()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.StaticText;
        }

        /// <summary>
        /// Bild names a Piktogramm drawn before the label; an empty name draws nothing and reserves
        /// no space.
        /// </summary>
        public string Bild { get { return bild; } set { bild = value ?? ""; Invalidate(); } }                 // Piktogramm vor der Schrift
        /// <summary>
        /// The left edge of the label: S(10), plus S(26) when a pictogram is shown.
        /// </summary>
        private int Links { get { return Thema.S(10f) + (bild.Length > 0 ? Thema.S(26f) : 0); } }
        /// <summary>Der angezeigte Wert.</summary>
        public string Wert { get { return wert; }
            // The accessible name becomes "label: value", and the tooltip is recomputed because
            // the new value may no longer fit.
            set { wert = value ?? ""; AccessibleName = (Text ?? "") + ": " + wert; Invalidate(); Tippstand(); } }

        /// <summary>Der Wert für die Zwischenablage; ohne eigenen gilt der angezeigte.</summary>
        private string kopie;
        /// <summary>
        /// Setting null falls back to the displayed value again.
        /// </summary>
        public string Kopie { get { return kopie ?? wert; } set { kopie = value; } }

        /// <summary>Anteil in Prozent für den Balken unter der Zeile; -1 blendet ihn aus.</summary>
        public int Anteil
        {
            get { return anteil; }
            // Clamped to −1 through 100, so −5 hides the bar and 150 shows it full.
            set { anteil = Math.Max(-1, Math.Min(100, value)); Invalidate(); }
        }

        /// <summary>Zeigt den Warnpunkt vor dem Wert.</summary>
        public bool Warn
        {
            get { return warn; }
            set { warn = value; Invalidate(); Tippstand(); }
        }

        public bool Kopierbar
        {
            get { return kopierbar; }
            set
            {
                kopierbar = value;
                // The row stays in the tab order while it has a tooltip, so keyboard users can
                // still reach that text.
                TabStop = value || tipp.Length > 0;
                Cursor = value ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>Meldet, dass der Wert kopiert werden soll.</summary>
        public event EventHandler Kopiert;

        /// <summary>Breite der Beschriftungsspalte.</summary>
        public float Beschriftungsbreite = 100f;
        public string Tipp { get { return tipp; }
            set { tipp = value ?? ""; AccessibleDescription = tipp;
                TabStop = kopierbar || tipp.Length > 0;
                Tippstand(); } }
        private string tipp = "";

        private int Wertlinks
        {
            // The value column starts after the label column, plus S(14) reserved for the warning
            // dot.
            get { return Links + Thema.S(Beschriftungsbreite) + (warn ? Thema.S(14f) : 0); }
        }

        private int Wertbreite
        {
            // The right side keeps S(24) free for the copy glyph when copyable and S(10)
            // otherwise, with at least 1.
            get { return Math.Max(1, Width - Wertlinks - Thema.S(kopierbar ? 24 : 10)); }
        }

        // Der Wert kommt nur in den Tipp, wenn die Spalte ihn kürzt.
        private void Tippstand()
        {
            // Without a handle this returns early; OnHandleCreated calls it again.
            if (Zeile.Helfer == null || !IsHandleCreated || IsDisposed) return;
            bool kuerzt = wert.Length > 0 && Thema.Breite(wert, Font) > Wertbreite;
            // If there is a tooltip and the value is cut off, the tooltip shows the value, a
            // newline, then the tooltip. If there is a tooltip and the value fits, it shows only
            // the tooltip. If there is no tooltip, it shows the value when cut off and nothing
            // otherwise.
            string neu = tipp.Length > 0
                ? (kuerzt ? wert + "\n" + tipp : tipp) : (kuerzt ? wert : "");
            // gesetzt caches the last text, so unchanged results skip SetToolTip; an empty result
            // removes the tooltip by passing null.
            if (neu == gesetzt) return;
            gesetzt = neu;
            try { Zeile.Helfer.SetToolTip(this, neu.Length == 0 ? null : neu); }
            catch { }
        }

        /// <summary>
        /// This cached text is also what TippZeigen shows and what Dispose checks.
        /// </summary>
        private string gesetzt = "";

        private void Melde()
        {
            // Only raises the event; copying is up to the subscriber. Nothing happens when the row
            // isn't copyable, Kopie is empty or nobody listens.
            if (kopierbar && Kopie.Length > 0 && Kopiert != null) Kopiert(this, EventArgs.Empty);
        }

        // Nur im Tastaturfokus zeigen; die Maus bekommt den Tipp vom Helfer selbst.
        private void TippZeigen()
        {
            // Shown below the row at the label's left edge, for 20000 ms.
            if (Focused && ShowFocusCues && gesetzt.Length > 0 && Zeile.Helfer != null)
                try { Zeile.Helfer.Show(gesetzt, this, Links, Height + Thema.S(4f), 20000); }
                catch { }
        }

        private void TippAus()
        {
            if (Zeile.Helfer != null) try { Zeile.Helfer.Hide(this); }
                catch { }
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Tippstand(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Tippstand(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = (Text ?? "") + ": " + wert; Invalidate(); }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ueber = true; Invalidate(); }

        private bool ueber = false;

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only copyable rows take focus on a click.
            if (e.Button == MouseButtons.Left && kopierbar) Focus();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Every left click calls Melde, which itself checks whether the row is copyable.
            if (e.Button == MouseButtons.Left) Melde();
        }

        protected override bool IsInputKey(Keys k)
        {
            // Enter is declared an input key so OnKeyDown sees it instead of a form's default
            // button.
            return k == Keys.Enter ? true : base.IsInputKey(k);
        }

        /// <summary>Enter und Strg+C wirken wie der Klick.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Enter || (e.Control && e.KeyCode == Keys.C))
            {
                Melde();
                e.Handled = true;
            }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); TippZeigen(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); TippAus(); }

        /// <summary>Nimmt den Tipp vom Helfer, solange das Fenster noch lebt.</summary>
        protected override void Dispose(bool disposing)
        {
            // The tooltip is only touched while the form is alive and has a handle; gesetzt is
            // cleared on disposing either way.
            Form f = disposing ? FindForm() : null;
            bool lebt = f != null && !f.Disposing && !f.IsDisposed && f.IsHandleCreated;
            if (disposing && lebt && gesetzt.Length > 0 && Zeile.Helfer != null)
                try { Zeile.Helfer.Hide(this); Zeile.Helfer.SetToolTip(this, null); } catch { }
            if (disposing) gesetzt = "";
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int bw = Width, bh = Height;
            Color grund = Thema.Grund(this);
            using (var p = new SolidBrush(grund)) g.FillRectangle(p, 0, 0, bw, bh);

            bool fokus = Focused && ShowFocusCues;
            // The highlight and copy glyph need a copyable row, but the focus ring is drawn for
            // any focused row.
            bool hervor = (ueber || fokus) && kopierbar;
            if (hervor || fokus)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (hervor) Thema.Fuelle(g, new RectangleF(0.5f, 0.5f, bw - 1, bh - 1), Thema.F(4f), Thema.Misch(grund, Thema.Trenner, 0.6f));
                if (fokus) Sperre.Fokus(g, new RectangleF(1.5f, 1.5f, bw - 3, bh - 3), Thema.F(4f));
                g.SmoothingMode = SmoothingMode.None;
            }

            bool mitBalken = anteil >= 0;
            // With a bar, the text sits in an S(20) strip starting at S(3), and the bar lies F(1)
            // below that strip.
            int hoehe = mitBalken ? Thema.S(20f) : bh;
            int oben = mitBalken ? Thema.S(3f) : 0;                                 // mit Balken steht die Schrift oben
            if (bild.Length > 0)
            { float s = Thema.F(16f); Piktogramm.Male(g, bild, new RectangleF(Thema.F(9f), oben + (hoehe - s) / 2f, s, s), Thema.Text2, Math.Max(1.2f, Thema.F(1.4f))); }
            Thema.Schreibe(g, Text ?? "", Font, new Rectangle(Links, oben, Thema.S(Beschriftungsbreite) - Thema.S(4f), hoehe), Thema.Text2, false, false);

            if (warn)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float w = Thema.F(8f);
                using (var p = new SolidBrush(Thema.Warn))
                    g.FillEllipse(p, Wertlinks - Thema.F(14f), oben + (hoehe - w) / 2f, w, w);
                g.SmoothingMode = SmoothingMode.None;
            }
            Thema.Schreibe(g, wert, Font, new Rectangle(Wertlinks, oben, Wertbreite, hoehe), Thema.Text, false, false);

            if (mitBalken)                                              // Anteilsbalken unter der Zeile
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float bh2 = Thema.F(4f);
                float by = oben + hoehe + Thema.F(1f);
                // The bar starts at the end of the label column, before the warning-dot slot, and
                // ends with the same right margin as the value.
                int bx = Links + Thema.S(Beschriftungsbreite), bwid = Math.Max(1, Width - bx - Thema.S(kopierbar ? 24 : 10));
                Thema.Fuelle(g, new RectangleF(bx, by, bwid, bh2), bh2 / 2f, Thema.Balken);
                // For example, bwid 200 at 37 % gives 74. Fills of 0.5 or less are skipped, so 0 %
                // shows only the track.
                float f = bwid * anteil / 100f;
                if (f > 0.5f) Thema.Fuelle(g, new RectangleF(bx, by, f, bh2), bh2 / 2f, warn ? Thema.Warn : Thema.Akzent);
                g.SmoothingMode = SmoothingMode.None;
            }

            if (hervor)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float d = Thema.F(16f);
                // The copy glyph sits F(10) from the right edge and is vertically centred.
                Zeichner.Kopie(g, new RectangleF(bw - Thema.F(10f) - d, (bh - d) / 2f, d, d), Thema.Akzent, Math.Max(1.2f, Thema.F(1.4f)));
                g.SmoothingMode = SmoothingMode.None;
            }
        }
    }

    /// <summary>Ein farbiger Statuspunkt mit Leuchten; der Kern sitzt immer mittig.</summary>
    public class Leuchtpunkt : Control
    {
        /// <summary>
        /// Farbe is the dot colour; Kern is an unscaled core diameter passed through Thema.F when
        /// painting.
        /// </summary>
        public Color Farbe = Color.FromArgb(255, 43, 43);
        public float Kern = 8f;

        public Leuchtpunkt()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw, true);
            // The dot is display only and never takes focus.
            SetStyle(ControlStyles.Selectable, false);
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float bw = Width, bh = Height;
            // The glow fills the largest centred circle, fading from alpha 190 in the dark theme
            // or 150 in the light theme at the centre to alpha 0 at the edge.
            float d = Math.Min(bw, bh);
            RectangleF r = new RectangleF((bw - d) / 2f, (bh - d) / 2f, d, d);
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(r);
                using (var pgb = new PathGradientBrush(gp))
                {
                    pgb.CenterColor = Color.FromArgb(Thema.Dunkel ? 190 : 150, Farbe);
                    pgb.SurroundColors = new[] { Color.FromArgb(0, Farbe) };
                    g.FillEllipse(pgb, r);
                }
            }

            float kd = Thema.F(Kern);
            RectangleF kr = new RectangleF((bw - kd) / 2f, (bh - kd) / 2f, kd, kd);
            using (var p = new SolidBrush(Farbe)) g.FillEllipse(p, kr);
            // The highlight is 0.55 of the core diameter, near-white at its centre and fading to
            // transparent.
            float gd = kd * 0.55f;
            RectangleF gr = new RectangleF((bw - gd) / 2f, (bh - gd) / 2f, gd, gd);
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(gr);
                using (var pgb = new PathGradientBrush(gp))
                {
                    pgb.CenterColor = Color.FromArgb(230, 255, 236, 236);
                    pgb.SurroundColors = new[] { Color.FromArgb(0, Farbe) };
                    g.FillEllipse(pgb, gr);
                }
            }
        }
    }

    /// <summary>
    /// Das UAC-Schild von Windows für Stellen, die Administratorrechte brauchen.
    /// </summary>
    public static class UacSchild
    {
        /// <summary>Zeichnet das Schild in der Größe des Rechtecks.</summary>
        public static void Male(Graphics g, Rectangle r)
        {
            // The Icon constructor picks the shield image closest to the requested size; a failure
            // is swallowed and nothing is drawn.
            try { using (Icon s = new Icon(SystemIcons.Shield, r.Width, r.Height)) g.DrawIcon(s, r); }
            catch { }
        }
    }

    /// <summary>
    /// Ein Zeichen aus der Symbolschrift von Windows. Fehlt die Schrift, zeichnet Male nichts.
    /// </summary>
    public static class Systemzeichen
    {
        /// <summary>
        /// An empty result is cached as well, because the ?? in Familie only checks for null, so
        /// the font lookup runs once per process.
        /// </summary>
        private static string familie;
        /// <summary>Erster vorhandener Name der Symbolschrift, sonst leer.</summary>
        public static string Familie { get { return familie ?? (familie = Suche()); } }
        /// <summary>False, wenn keine der erwarteten Familien vorhanden ist.</summary>
        public static bool Da { get { return Familie.Length > 0; } }

        /// <summary>Das Zahnrad aus der Symbolschrift.</summary>
        public const char EINSTELLUNGEN = '\uE713';

        private static string Suche()
        {
            // The first name that exists wins.
            string[] namen = { "Segoe Fluent Icons", "Segoe MDL2 Assets" };   // Windows 11 zuerst
            foreach (string n in namen)
                try { using (var f = new System.Drawing.FontFamily(n)) return n; }
                catch (ArgumentException) { }
            return "";
        }

        // Zeichnet das Zeichen mittig im Rechteck.
        public static void Male(Graphics g, char zeichen, Rectangle r, Color c, int px)
        {
            if (!Da) return;
            // Pixel units make the glyph px pixels high regardless of DPI; NoPrefix keeps & from
            // being treated as a mnemonic.
            using (var schrift = new Font(Familie, px, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, zeichen.ToString(), schrift, r, c,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Das Schlosszeichen, aus der Symbolschrift oder selbst gezeichnet.</summary>
    public static class Schlosszeichen
    {
        public const char ZEICHEN = '\uE72E';

        /// <summary>Zeichnet das Schloss; ohne Symbolschrift als Piktogramm.</summary>
        public static void Male(Graphics g, Rectangle r, Color c)
        {
            // The font glyph is sized to the rectangle's height.
            if (Systemzeichen.Da) { Systemzeichen.Male(g, ZEICHEN, r, c, r.Height); return; }
            // ohne Symbolschrift das eigene Piktogramm, geglättet, danach den Zustand wiederherstellen
            SmoothingMode alt = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Piktogramm.Male(g, "schloss", r, c, Math.Max(1.2f, Thema.F(1.4f)));
            g.SmoothingMode = alt;
        }
    }

    /// <summary>
    /// Das Schlosszeichen an einem gesperrten Abschnitt. Der Grund der Sperre steht im Tipp
    /// und wird Schirmlesern als Name und Beschreibung gemeldet.
    /// </summary>
    public class Schlossmarke : Control
    {
        public Schlossmarke()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor, true);
            // This mark is never focused by keyboard.
            TabStop = false;                                         // nicht bedienbar, nur Anzeige
            AccessibleRole = AccessibleRole.Graphic;
        }

        private string grund = "";
        public string Grund
        {
            get { return grund; }
            // The same text serves as accessible name, description and tooltip.
            set { grund = value ?? ""; AccessibleName = grund; AccessibleDescription = grund; Tipp(); Invalidate(); }
        }

        private void Tipp()
        {
            // Before a handle exists nothing is set; OnHandleCreated repeats the call.
            if (Zeile.Helfer != null && IsHandleCreated)
                try { Zeile.Helfer.SetToolTip(this, grund); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Tipp(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            // An S(16) square at the left edge, vertically centred; any area to its right stays
            // background.
            int s = Thema.S(16f);
            Schlosszeichen.Male(g, new Rectangle(0, (Height - s) / 2, s, s), Thema.Text2);
        }
    }
}
