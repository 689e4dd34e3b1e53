using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenlaLia
{
    /// <summary>
    /// Zeichen, die mehrere Elemente teilen, als Linienzeichnung im Rechteck r, wie die
    /// Piktogramme: runde Enden, in jeder Größe scharf.
    /// </summary>
    public static class Zeichner
    {
        static PointF P(RectangleF r, float x, float y) { return new PointF(r.X + r.Width * x, r.Y + r.Height * y); }
        static RectangleF R(RectangleF r, float x, float y, float w, float h) { return new RectangleF(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h); }
        static Pen Stift(Color c, float breite) { return new Pen(c, breite) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }; }

        /// <summary>Kopieren: ein Blatt vorn, vom hinteren nur die obere und rechte Kante.</summary>
        public static void Kopie(Graphics g, RectangleF r, Color c, float breite)
        {
            using (Pen s = Stift(c, breite))
            {
                using (GraphicsPath p = Thema.Rund(R(r, 0.16f, 0.30f, 0.50f, 0.56f), r.Width * 0.08f)) g.DrawPath(s, p);
                g.DrawLines(s, new[] { P(r, 0.34f, 0.22f), P(r, 0.34f, 0.14f), P(r, 0.84f, 0.14f), P(r, 0.84f, 0.68f), P(r, 0.76f, 0.68f) });
            }
        }

        /// <summary>Die Mondsichel (Energie sparen): ein Kreis, aus dem ein kleinerer oben rechts ausgespart ist.</summary>
        public static void Mond(Graphics g, RectangleF r, Color c, float breite)
        {
            using (Pen s = Stift(c, breite))
            using (var p = new GraphicsPath())
            {
                // die Winkel sind die Schnittpunkte der beiden Kreise
                p.AddArc(R(r, 0.11f, 0.17f, 0.72f, 0.72f), 7.74f, 260.27f);
                p.AddArc(R(r, 0.40f, 0.06f, 0.56f, 0.56f), 217.33f, -158.94f);
                p.CloseFigure();
                g.DrawPath(s, p);
            }
        }

        /// <summary>Die Marke als Raster, quadratisch und mittig im Rechteck.</summary>
        public static void Marke(Graphics g, RectangleF r, Color c)
        {
            int n = (int)Math.Round(Math.Min(r.Width, r.Height));
            if (n <= 0) return;
            ZenlaLia.Marke.Raster(g, (int)Math.Round(r.X + (r.Width - n) / 2f),
                (int)Math.Round(r.Y + (r.Height - n) / 2f), n, c);
        }

        /// <summary>Der Winkel einer Klappliste, nach unten oder, mit hoch, nach oben.</summary>
        public static void Winkel(Graphics g, RectangleF r, Color c, float breite, bool hoch)
        {
            float a = hoch ? 0.66f : 0.34f, b = hoch ? 0.34f : 0.66f;
            using (Pen s = Stift(c, breite))
                g.DrawLines(s, new[] { P(r, 0.18f, a), P(r, 0.5f, b), P(r, 0.82f, a) });
        }
    }
}
