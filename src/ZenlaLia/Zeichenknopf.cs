/*
 * A small square focusable button that paints an icon, either a system glyph or a vector
 * pictogram, plus an optional shield at the icon's lower right. Like Aktionskachel, it keeps a
 * lock flag separate from Enabled. Clicks and Space/Enter go through OnClick, which raises Click
 * only while active and otherwise raises Abgewiesen. Tipp serves both as the tooltip on the shared
 * Zeile.Helfer and as the accessible name. The accessible object reports Unavailable while the
 * button is inactive. Hover and focus only set flags and invalidate, and OnPaint computes all
 * colours from them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>Quadratischer Werkzeugknopf (Dienstmenü oben rechts): Vektorpiktogramm,
    /// Schild für UAC-Knöpfe, Tipptext. Tastatur per Leer/Enter.</summary>
    public class Zeichenknopf : Control
    {
        private string bild = "", tipp = "";
        private bool ueber, gesperrt;
        /// <summary>
        /// When true, a shield is drawn overlapping the lower-right corner of the icon.
        /// </summary>
        private bool schild;
        /// <summary>
        /// The value '\0' means no glyph, so the vector pictogram from Bild is drawn.
        /// </summary>
        private char glyphe;
        public event EventHandler Abgewiesen;

        public string Bild
        {
            get { return bild; }
            set { bild = value ?? ""; Invalidate(); }
        }

        // Systemzeichen statt Vektorbild; fehlt die Systemschrift,
        // bleibt das Vektorbild des Piktogramms stehen.
        public char Glyphe
        {
            get { return glyphe; }
            set { glyphe = value; Invalidate(); }
        }

        public bool Schild
        {
            get { return schild; }
            set { schild = value; Invalidate(); }
        }

        // Der Tipptext dient zugleich als AccessibleName.
        public string Tipp
        {
            get { return tipp; }
            set
            {
                tipp = value ?? "";
                AccessibleName = tipp;
                // Before the handle exists, OnHandleCreated applies the tip. An empty tip clears
                // it by passing null.
                if (Zeile.Helfer != null && IsHandleCreated)
                    try { Zeile.Helfer.SetToolTip(this, tipp.Length == 0 ? null : tipp); } catch { }
            }
        }

        // Siehe Aktionskachel.Gesperrt: "Enabled=false" raubt Fokus und Überblendungstipp.
        public bool Gesperrt
        {
            get { return gesperrt; }
            set
            {
                if (gesperrt == value) return;
                gesperrt = value;
                // The cursor follows Aktiv, so a locked button shows the default arrow while
                // staying enabled and focusable.
                Cursor = Aktiv ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        private bool Aktiv { get { return Enabled && !gesperrt; } }

        public Zeichenknopf()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.Selectable, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        // Bedienungshilfen: Schaltfläche mit Begründung statt gekennzeichneter Leere.
        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Zugang(this);
        }

        private class Zugang : ControlAccessibleObject
        {
            private readonly Zeichenknopf k;
            public Zugang(Zeichenknopf k) : base(k) { this.k = k; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override AccessibleStates State
            {
                get { return base.State | (k.Aktiv ? 0 : AccessibleStates.Unavailable); }
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Zeile.Helfer != null && tipp.Length > 0)
                try { Zeile.Helfer.SetToolTip(this, tipp); } catch { }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            ueber = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ueber = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken on a left press even when locked, so the focus ring appears on the
            // button that rejects the click.
            if (e.Button == MouseButtons.Left) Focus();
        }

        protected override void OnClick(EventArgs e)
        {
            // Rejected clicks raise Abgewiesen and never reach base, so Click handlers do not run.
            if (!Aktiv) { if (Abgewiesen != null) Abgewiesen(this, EventArgs.Empty); return; }
            base.OnClick(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Leer/Enter müssen als Eingabetasten gelten, sonst frisst der Dialog sie als
            // Annahme (Enter).
            return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Key up triggers OnClick, so Space and Enter follow the same lock rule as the mouse.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)
                OnClick(EventArgs.Empty);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Aktiv ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this); // Kachelhintergrund
            using (var fuellung = new SolidBrush(grund))
                g.FillRectangle(fuellung, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The hover face is drawn only when active, so a locked button stays flat.
            if (ueber && Aktiv)
            {
                Thema.Fuelle(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1),
                             Thema.F(4), Thema.FeldHover);
            }
            if (Focused && ShowFocusCues)
                Sperre.Fokus(g, new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f), Thema.F(4));
            float psz = Thema.F(18);
            // The icon is the faded text colour when inactive, the accent colour on hover, and the
            // secondary text colour otherwise.
            Color f = !Aktiv ? Sperre.Schrift(Thema.Text, grund) : ueber ? Thema.Akzent : Thema.Text2;

            // The glyph is used only when one is set and Systemzeichen.Da is true; otherwise Bild
            // is drawn.
            if (glyphe != '\0' && Systemzeichen.Da)
            {
                // Antialiasing is switched off before the glyph is drawn.
                g.SmoothingMode = SmoothingMode.None;
                Systemzeichen.Male(g, glyphe, new Rectangle(0, 0, Width, Height), f, Thema.S(16));
            }
            else
            {
                Piktogramm.Male(g, bild, new RectangleF((Width - psz) / 2f, (Height - psz) / 2f, psz, psz), f,
                                Math.Max(1.2f, Thema.F(1.4f)));
            }
            if (schild)
            {
                int gross = Thema.S(12);
                // The shield's lower-right corner sits S(3) beyond the icon's lower-right corner.
                // For example, with unscaled sizes, a 32-pixel button has psz 18 and gross 12, so
                // x = (32 + 18) / 2 - 12 + 3 = 16.
                UacSchild.Male(g, new Rectangle((int)((Width + psz) / 2f) - gross + Thema.S(3),
                                                (int)((Height + psz) / 2f) - gross + Thema.S(3), gross, gross));
            }
        }
    }
}
