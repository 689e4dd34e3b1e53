/*
 * A focusable card control that draws everything itself: a pictogram centred near the top, wrapped
 * text below it, and an optional shield in the top-right corner. Mouse, focus, enable and lock
 * changes only update the flags ueber, gedrueckt and gesperrt and then call Invalidate. OnPaint
 * derives every colour from those flags plus Art. Clicks and Space/Enter both go through OnClick,
 * which raises Click only while the card is active and otherwise raises Abgewiesen. The tooltip
 * and AccessibleDescription come from Grund, falling back to Schild, and reach the shared
 * Zeile.Helfer once a handle exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>Aktionskachel (Dienstmenü-Design): breite Karte mit Piktogramm oben und Text darunter,
    /// optionalem UAC-Schild rechts oben. Hover hebt hervor; Maustaste drücken = abdunkeln.
    /// Akzentkarten (Art 4) bleiben farbig, Gefahrenkarten (Art 3) rot.
    /// Tastatur: Leertaste/Enter; Rolle Button; Tipptext = Grund, sonst Schild-Hinweis.</summary>
    public class Aktionskachel : Control
    {
        /// <summary>
        /// The setters turn null into an empty string, so OnPaint and Tipptext can test Length
        /// without null checks.
        /// </summary>
        private string bild = "", grund = "", schild = "";
        /// <summary>
        /// Art selects the colour scheme in OnPaint. With 4 the pictogram uses the accent colour.
        /// With 3 it uses the error colour and the error hover tone. Any other value uses the
        /// normal text colour.
        /// </summary>
        private int art;
        /// <summary>
        /// ueber tracks hover. gedrueckt marks the left button held while active and is cleared on
        /// mouse up or leave. gesperrt is the lock state, kept apart from Enabled.
        /// </summary>
        private bool ueber, gedrueckt, gesperrt;

        /// <summary>
        /// Raised instead of Click when the card is clicked or triggered by key while Aktiv is
        /// false.
        /// </summary>
        public event EventHandler Abgewiesen;

        public string Bild
        {
            get { return bild; }
            set { bild = value ?? ""; Invalidate(); }
        }

        public int Art
        {
            get { return art; }
            set { art = value; Invalidate(); }
        }

        // Sperre ist ein Zustand, kein Stilbefehl: nicht "Enabled=false"
        public bool Gesperrt
        {
            get { return gesperrt; }
            set
            {
                // Returning on an unchanged value avoids a redraw and a redundant accessibility
                // StateChange notification.
                if (gesperrt == value) return;
                gesperrt = value;
                Cursor = Aktiv ? Cursors.Hand : Cursors.Default;
                Invalidate();
                // Screen readers then re-read State, which Zugang reports as Unavailable while
                // locked; the handle check skips this before the window exists.
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }

        public string Grund
        {
            get { return grund; }
            set { grund = value ?? ""; TippSetzen(); }
        }

        public string Schild
        {
            get { return schild; }
            set { schild = value ?? ""; TippSetzen(); Invalidate(); }
        }

        /// <summary>
        /// Grund wins over Schild. Grund "x" with Schild "y" gives "x". An empty Grund gives "y".
        /// Both empty give an empty tip.
        /// </summary>
        private string Tipptext { get { return grund.Length > 0 ? grund : schild; } }
        /// <summary>
        /// A card is clickable only when it is Enabled and not locked. Cursor, paint and click
        /// decisions all use this.
        /// </summary>
        private bool Aktiv { get { return Enabled && !gesperrt; } }

        private void TippSetzen()
        {
            AccessibleDescription = Tipptext;
            // Before the handle exists, OnHandleCreated applies the tip instead. An empty tip is
            // passed as null to remove it. Exceptions from the tooltip are swallowed.
            if (Zeile.Helfer != null && IsHandleCreated)
                try { Zeile.Helfer.SetToolTip(this, Tipptext.Length == 0 ? null : Tipptext); } catch { }
        }

        public Aktionskachel()
        {
            // Selectable lets the card take focus for the keyboard handling below. UserPaint with
            // double buffering means OnPaint draws everything. ResizeRedraw repaints on each
            // resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applies a tip set before the handle existed, because TippSetzen skipped the tooltip
            // in that case.
            if (Tipptext.Length > 0 && Zeile.Helfer != null)
                try { Zeile.Helfer.SetToolTip(this, Tipptext); } catch { }
        }

        // Bedienungshilfen: Schaltfläche mit Begründung — sonst unter Sperre verschwiegen.
        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Zugang(this);
        }

        /// <summary>
        /// Keeps the control announced as a button while locked, adding Unavailable to its state
        /// whenever Aktiv is false.
        /// </summary>
        private class Zugang : ControlAccessibleObject
        {
            private readonly Aktionskachel k;
            public Zugang(Aktionskachel k) : base(k) { this.k = k; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override AccessibleStates State
            {
                get { return base.State | (k.Aktiv ? 0 : AccessibleStates.Unavailable); }
            }
        }

        private void Abweisen()
        {
            if (Abgewiesen != null) Abgewiesen(this, EventArgs.Empty);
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
            // Leaving also drops the pressed look, so the card is not drawn darkened while the
            // pointer is elsewhere.
            gedrueckt = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // Focus is taken even when locked, so a locked card can still be reached and its
                // reason read. Only an active card shows the pressed shade.
                Focus();
                if (Aktiv) { gedrueckt = true; Invalidate(); }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            gedrueckt = false;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // An inactive card swallows the click and reports it through Abgewiesen, so Click
            // handlers never run.
            if (!Aktiv) { Abweisen(); return; }
            base.OnClick(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Marking Space and Enter as input keys keeps the form from handling them before they
            // reach OnKeyUp.
            return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Triggering on key up means a held key fires once. Because keys share OnClick, the
            // lock rule applies to them too.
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

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The caption also serves as the accessible name.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint order: clear to the parent background, draw the rounded card and focus ring,
            // then the pictogram and shield, and the text last with antialiasing off.
            Graphics g = e.Graphics;
            int w = Width, h = Height;
            Color hintergrund = Thema.Grund(this); // Kartenringe liegen auf Seitenhintergrund/Kachelreihe
            using (var fuellung = new SolidBrush(hintergrund))
                g.FillRectangle(fuellung, 0, 0, w, h);

            Color flaeche = Thema.Feld, rahmen = Thema.FeldRand, schrift = Thema.Text;
            Color bildfarbe = art == 4 ? Thema.Akzent : art == 3 ? Thema.Fehler : Thema.Text;

            if (Aktiv)
            {
                // Pressed darkens the face by mixing in 6% black. Hover uses the stronger border
                // and, for Art 3, the error tone as face.
                if (gedrueckt) flaeche = Thema.Misch(flaeche, Color.Black, 0.06f);
                else if (ueber) { flaeche = art == 3 ? Thema.FehlerTon : Thema.FeldHover; rahmen = Thema.FeldRandStark; }
            }
            else
            {
                // Sperre: Gesperrt, nicht abgestuerzt.
                flaeche = Sperre.Flaeche(flaeche, hintergrund);
                rahmen = Sperre.Flaeche(rahmen, hintergrund);
                // The locked text colour is derived from the already faded face, so it must be
                // computed after it. The pictogram then follows the text colour, losing its accent
                // or error colour.
                schrift = Sperre.Schrift(schrift, flaeche);
                bildfarbe = schrift;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset with width and height minus one puts the antialiased outline on
            // pixel centres inside the control.
            var rand = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Thema.Fuelle(g, rand, Thema.F(6), flaeche);
            Thema.Umriss(g, rand, Thema.F(6), rahmen);
            if (Focused && ShowFocusCues)
                Sperre.Fokus(g, new RectangleF(2.5f, 2.5f, w - 5, h - 5), Thema.F(4));

            string txt = Text ?? "";
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis
                      | TextFormatFlags.NoPadding;

            // The text column is the width minus S(12), at least 1, matching the S(6) left offset
            // used by DrawText.
            int textbreite = Math.Max(1, w - Thema.S(12));
            int unterkantePik = Thema.S(30);
            // The text area runs from S(30) below the top to S(4) above the bottom. For example,
            // with S returning its argument, a height of 80 leaves 80 - 30 - 4 = 46 pixels.
            int hoeheZeile = Math.Max(h - unterkantePik - Thema.S(4), 1);
            // The measured height is capped at that area; empty text gets height 0.
            int hoehe = txt.Length > 0 ? Math.Min(hoeheZeile,
                TextRenderer.MeasureText(g, txt, Font, new Size(textbreite, hoeheZeile), flags).Height) : 0;
            // Text no taller than one font line plus 2 pixels counts as single-line. The pictogram
            // then starts at F(12) instead of F(6).
            bool einzeilig = hoehe <= Font.Height + 2;

            float psz = Thema.F(22);
            if (bild.Length > 0)
                Piktogramm.Male(g, bild,
                    new RectangleF((w - psz) / 2f, Thema.F(einzeilig ? 12 : 6), psz, psz), bildfarbe, Math.Max(1.3f, Thema.F(1.6f)));

            if (schild.Length > 0)
            {
                int gross = Thema.S(14);
                // The shield sits S(6) in from the top and right edges.
                UacSchild.Male(g, new Rectangle(w - gross - Thema.S(6), Thema.S(6), gross, gross));
            }

            // Zum Schluss die Kantenglättung zurücknehmen, damit der GDI-Text klar bleibt.
            g.SmoothingMode = SmoothingMode.None;
            // The text is centred vertically in its area at S(30) + (hoeheZeile - hoehe) / 2. For
            // example, 30 + (46 - 16) / 2 = 45.
            if (txt.Length > 0)
                TextRenderer.DrawText(g, txt, Font, new Rectangle(Thema.S(6), unterkantePik + (hoeheZeile - hoehe) / 2, textbreite, hoehe), schrift, flags);
        }
    }
}
