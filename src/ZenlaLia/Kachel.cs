/*
 * A card for one on/off setting. It hosts a Kippschalter child on the right and paints the title,
 * optional state line, pictogram and shield itself. A left click on the card outside the switch
 * calls Schalter.Umschalten, and the switch's Geschaltet event is re-raised with the card as
 * sender. Hover is tracked across card and switch, because moving onto the child fires MouseLeave
 * on the card. Angleichen copies the resulting face colour into BackColor and repaints the switch.
 * Title and state text become the switch's accessible name and description, because the card
 * itself is not selectable.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>Kachel für Schalter: Titel, optionaler Zustand, Kippschalter rechts.
    /// Linksklick toggelt.</summary>
    public class Kachel : Control
    {
        /// <summary>
        /// Public so callers can reach the switch directly. The card positions it in OnLayout and
        /// mirrors Enabled onto it.
        /// </summary>
        public readonly Kippschalter Schalter = new Kippschalter();
        private string titel = "", zustand = "", bild = "", schild = "";
        private bool ueber;
        public event EventHandler Geschaltet;

        public string Bild
        {
            get { return bild; }
            set { bild = value ?? ""; Invalidate(); }
        }

        public string Titel
        {
            get { return titel; }
            set { titel = value ?? ""; Schalter.AccessibleName = titel; Invalidate(); }
        }

        public string Zustand
        {
            get { return zustand; }
            set { zustand = value ?? ""; Beschreiben(); Invalidate(); }
        }

        public string Schild
        {
            get { return schild; }
            set { schild = value ?? ""; Beschreiben(); Invalidate(); }
        }

        private void Beschreiben()
        {
            // State and shield text are joined with " · " only when both are set: "A" and "B" give
            // "A · B", and an empty state gives just "B".
            Schalter.AccessibleDescription = zustand + (schild.Length > 0
                ? (zustand.Length > 0 ? " · " : "") + schild : "");
        }

        public Kachel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // The card never takes focus; keyboard users reach the embedded switch, which is why
            // Titel and Beschreiben write the switch's accessible properties.
            SetStyle(ControlStyles.Selectable, false);
            Cursor = Cursors.Hand;

            Controls.Add(Schalter);
            Schalter.Geschaltet += (q, e) => { if (Geschaltet != null) Geschaltet(this, e); };
            Schalter.MouseEnter += (q, e) => { ueber = true; Angleichen(); Invalidate(); };
            // Leaving the switch may land back on the card or outside it, so hover is recomputed
            // from the cursor position instead of being cleared.
            Schalter.MouseLeave += (q, e) => { ueber = ClientRectangle.Contains(PointToClient(Cursor.Position)); Angleichen(); Invalidate(); };
        }

        private Color Grund
        {
            // The face uses the hover or normal field colour when enabled, and otherwise the field
            // colour faded toward the page background.
            get { return Enabled ? (ueber ? Thema.FeldHover : Thema.Feld) : Sperre.Flaeche(Thema.Feld, Thema.Grund(this)); }
        }

        private void Angleichen()
        {
            Color g = Grund;
            // BackColor is written only when it changes, and the switch is then repainted.
            if (BackColor != g) { BackColor = g; Schalter.Invalidate(); }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int b = Thema.S(46), h = Thema.S(26);
            // The switch is S(46) by S(26), S(10) from the right edge and centred vertically.
            Schalter.SetBounds(Width - b - Thema.S(10), (Height - h) / 2, b, h);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Angleichen();
        }

        protected override void OnParentBackColorChanged(EventArgs e)
        {
            base.OnParentBackColorChanged(e);
            Angleichen();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Schalter.Enabled = Enabled;
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Angleichen();
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            ueber = true;
            Angleichen();
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Moving from the card onto the switch fires this, so hover stays on while the cursor
            // is over the switch.
            ueber = Schalter.ClientRectangle.Contains(Schalter.PointToClient(Cursor.Position));
            Angleichen();
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Clicks on the switch itself go to the switch, so this covers only the rest of the
            // card.
            if (e.Button == MouseButtons.Left)
                Schalter.Umschalten();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = Width, h = Height;

            using (var fuellung = new SolidBrush(Thema.Grund(this)))
                g.FillRectangle(fuellung, 0, 0, w, h);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rahmen = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Color grund = Grund;
            Thema.Fuelle(g, rahmen, Thema.F(6), grund);
            Thema.Umriss(g, rahmen, Thema.F(6),
                         !Enabled ? Sperre.Flaeche(Thema.FeldRand, Thema.Grund(this))
                         : ueber ? Thema.FeldRandStark : Thema.FeldRand);
            g.SmoothingMode = SmoothingMode.None;

            // Text stops S(60) before the right edge, leaving room for the switch.
            int inhaltbreite = w - Thema.S(60);
            int links = Thema.S(12);
            var titelSchrift = Thema.Schriftart(13);
            var zustandSchrift = Thema.Schriftart(11.5f);
            Color titelfarbe = Enabled ? Thema.Text : Sperre.Schrift(Thema.Text, grund);
            Color zustandfarbe = Enabled ? Thema.Text2 : Thema.Text3;

            // Optionales Piktogramm links
            if (bild.Length > 0 && w >= Thema.S(300))
            {
                // The pictogram is drawn only on cards at least S(300) wide, and it shifts the
                // text S(30) to the right.
                float psz = Thema.F(22);
                Piktogramm.Male(g, bild,
                    new RectangleF(links, (h - psz) / 2f, psz, psz), titelfarbe, Math.Max(1.3f, Thema.F(1.6f)));
                links += Thema.S(30);
            }
            if (schild.Length > 0)
            {
                int gross = Thema.S(16);
                // With a state line, the shield is centred on the title row: the top of the S(34)
                // block plus half the gap between S(18) and its size. Otherwise it is centred on
                // the whole height.
                int sy = zustand.Length > 0 ? (h - Thema.S(34)) / 2 + (Thema.S(18) - gross) / 2 : (h - gross) / 2;
                UacSchild.Male(g, new Rectangle(links, sy, gross, gross));
                links += gross + Thema.S(6);
            }

            if (zustand.Length > 0)
            {
                // The title row S(18) and the state row S(16) form an S(34) block centred
                // vertically. For example, with unscaled sizes, height 60 gives y = 13.
                int y = (h - Thema.S(34)) / 2;
                Thema.Schreibe(g, titel, titelSchrift, new Rectangle(links, y, inhaltbreite - links, Thema.S(18)),
                               titelfarbe);
                Thema.Schreibe(g, zustand, zustandSchrift,
                               new Rectangle(links, y + Thema.S(18), inhaltbreite - links, Thema.S(16)), zustandfarbe);
            }
            else
            {
                Thema.Schreibe(g, titel, titelSchrift, new Rectangle(links, 0, inhaltbreite - links, h), titelfarbe);
            }
        }
    }
}
