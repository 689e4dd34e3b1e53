using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Eine Karte: abgerundete Fläche in der Kartenfarbe, wahlweise mit Überschrift.
    /// Art 1 ist der Fuß eines Dialogs: über die ganze Breite, oben ein Trennstrich.
    /// </summary>
    public class Karte : Panel
    {
        private string titel = "";
        private int titelzeile = 8, art;
        private float titelgrad = 14f;

        public Karte()
        {
            // AllPaintingInWmPaint with OptimizedDoubleBuffer draws the background and the content
            // into one buffer, which prevents flicker. ResizeRedraw is needed because the rounded
            // outline depends on Width and Height.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            AccessibleRole = AccessibleRole.Grouping;
        }

        /// <summary>
        /// Null becomes "" so the Length check in OnPaint never sees null.
        /// </summary>
        public string Titel { get { return titel; } set { titel = value ?? ""; AccessibleName = titel; Invalidate(); } }
        /// <summary>Oberkante der Überschrift in logischen Punkten.</summary>
        public int Titelzeile { get { return titelzeile; } set { titelzeile = value; Invalidate(); } }
        public float Titelgrad { get { return titelgrad; } set { titelgrad = value; Invalidate(); } }
        public int Art { get { return art; } set { art = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Art 1 fills the whole client area with no rounded corners and draws only the top
            // divider. Every other value gets the rounded card.
            if (art == 1)
            {
                using (var p = new SolidBrush(Thema.Karte)) g.FillRectangle(p, ClientRectangle);
                using (var p = new Pen(Thema.Trenner)) g.DrawLine(p, 0, 0, Width, 0);
                return;
            }
            // The parent's ground colour is painted first so the pixels outside the rounded
            // corners are not left stale.
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the one-pixel anti-aliased outline on pixel centres.
            // Subtracting 1 keeps the right and bottom edges inside the client area.
            var r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Thema.Fuelle(g, r, Thema.F(8), Thema.Karte);
            Thema.Umriss(g, r, Thema.F(8), Thema.Trenner);
            g.SmoothingMode = SmoothingMode.None;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (titel.Length == 0) return;
            Font f = Thema.Schriftart(titelgrad, true);
            // The width has a floor of 1 so a very narrow card never yields an empty or negative
            // text rectangle. The 32 is the 16-point margin on each side.
            Thema.Schreibe(e.Graphics, titel, f, new Rectangle(Thema.S(16), Thema.S(titelzeile),
                Math.Max(1, Width - Thema.S(32)), f.Height + Thema.S(2)), Thema.Text);
        }
    }

    /// <summary>
    /// Der Kopf von Flyout und Info: die Marke, der Titel, darunter der Untertitel und
    /// rechts die Version. Rechts bleibt Platz für den Dienststand frei. Mit Rahmen
    /// zeichnet er den Fensterrand mit, Oben mit den runden Ecken.
    /// </summary>
    public class Kopfzeile : Control
    {
        private string titel = "", untertitel = "", version = "";
        private int rechts;
        private bool oben = true, rahmen = true;

        public Kopfzeile()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // The header never takes focus and is skipped by Tab.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        public string Titel { get { return titel; } set { titel = value ?? ""; Invalidate(); } }
        public string Untertitel { get { return untertitel; } set { untertitel = value ?? ""; Invalidate(); } }
        public string Version { get { return version; } set { version = value ?? ""; Invalidate(); } }
        /// <summary>Freier Platz am rechten Rand in Bildpunkten.</summary>
        public int Rechts { get { return rechts; } set { rechts = Math.Max(0, value); Invalidate(); } }
        public bool Oben { get { return oben; } set { oben = value; Invalidate(); } }
        public bool Rahmen { get { return rahmen; } set { rahmen = value; Invalidate(); } }

        /// <summary>Das Stück Fensterrand, das ein Block über die ganze Breite verdeckt.</summary>
        internal static void Fensterrand(Graphics g, Control c, bool oben)
        {
            // The caller's Graphics is still in use, so its smoothing mode is restored afterwards.
            SmoothingMode alt = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float ecke = Thema.F(8);
            // Unless Oben is set, the rectangle starts 3 corner radii above the control and runs 6
            // radii taller, so all rounded corners fall outside and only the straight sides show.
            // With a radius of 8, it runs from -24 to Height+24. With Oben, only the bottom
            // corners are pushed out.
            Thema.Umriss(g, new RectangleF(0.5f, oben ? 0.5f : -3 * ecke, c.Width - 1f, c.Height + 6 * ecke),
                ecke, Thema.FeldRandStark, 1f);
            g.SmoothingMode = alt;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            if (rahmen) Fensterrand(g, this, oben);

            float m = Thema.F(32);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Zeichner.Marke(g, new RectangleF(Thema.F(12), (Height - m) / 2f, m, m), Thema.Akzent);
            g.SmoothingMode = SmoothingMode.None;

            int links = Thema.S(56), mitte = Height / 2, zeile = Thema.S(20);
            Thema.Schreibe(g, titel, Thema.Schriftart(15f, true),
                new Rectangle(links, mitte - zeile, Math.Max(1, Width - links - rechts - Thema.S(12)), zeile), Thema.Text);
            int vb = 0;
            if (version.Length > 0)
            {
                Font vf = Thema.Schriftart(11f);
                string v = "v" + version;
                vb = Thema.Breite(v, vf) + Thema.S(8);
                Thema.Schreibe(g, v, vf, new Rectangle(Width - vb - Thema.S(12), mitte, vb, zeile), Thema.Text3, true);
            }
            Thema.Schreibe(g, untertitel, Thema.Schriftart(12f),
                new Rectangle(links, mitte, Math.Max(1, Width - links - vb - Thema.S(12)), zeile), Thema.Text2);
        }
    }

    /// <summary>
    /// Das Banner über dem Kopf des Flyouts: Logo und Text in den Farben der Konfiguration,
    /// ohne eigene Farben in der Akzentfarbe.
    /// </summary>
    public class Bannerzeile : Control
    {
        private Color grund = Color.Empty, schrift = Color.Empty;
        private Image logo;

        public Bannerzeile()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        public Color Grund { get { return grund; } set { grund = value; Invalidate(); } }
        public Color Schrift { get { return schrift; } set { schrift = value; Invalidate(); } }
        /// <summary>Das Logo; es gehört danach dem Banner.</summary>
        public Image Logo { get { return logo; } set { if (logo != null && logo != value) logo.Dispose(); logo = value; Invalidate(); } }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && logo != null) { logo.Dispose(); logo = null; }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color hg = grund.IsEmpty ? Thema.Akzent : grund;
            // An explicit Schrift colour always wins. On the accent ground, AufAkzent is used. On
            // an own ground, black is used above brightness 0.6, otherwise white.
            Color vg = !schrift.IsEmpty ? schrift : grund.IsEmpty ? Thema.AufAkzent
                : hg.GetBrightness() > 0.6f ? Color.Black : Color.White;
            using (var p = new SolidBrush(hg)) g.FillRectangle(p, ClientRectangle);
            // The banner sits at the top of the window, so it draws the rounded top edge itself.
            Kopfzeile.Fensterrand(g, this, true);

            int x = Thema.S(12);
            // The Height check keeps the aspect-ratio division from dividing by zero. At scale 1
            // with a 200×50 logo and a 40-pixel banner: h=28, b=112.
            if (logo != null && logo.Height > 0)
            {
                int h = Height - Thema.S(12);
                int b = (int)(h * (double)logo.Width / logo.Height);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, new Rectangle(x, (Height - h) / 2, b, h));
                x += b + Thema.S(10);
            }
            Thema.Schreibe(g, Text ?? "", Thema.Schriftart(12.5f, true),
                new Rectangle(x, 0, Math.Max(1, Width - x - Thema.S(12)), Height), vg);
        }
    }
}
