/*
 * Draws named line icons into any rectangle. Every coordinate is a fraction of that rectangle,
 * turned into pixels by P and R, so one set of numbers serves every size. Male picks the drawing
 * by name, turns antialiasing on for it and restores the caller's mode afterwards; a few cases use
 * Thema.Rund for rounded outlines or pass the work on to Zeichner. Bild wraps Male to make a
 * square transparent bitmap whose line width grows with its size. A null, empty or unknown name
 * draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenlaLia
{
    // Piktogramme als Linienzeichnung, skalierbar. Gezeichnet auf das Rechteck
    // r, damit sie in jeder Pixelgröße scharf bleiben.
    public static class Piktogramm
    {
        /// <summary>
        /// Maps fractional coordinates to pixels: with r = (10, 20, 40, 40), x = 0.5 and y = 0.25
        /// give (30, 30). Values outside 0..1 land outside r.
        /// </summary>
        static PointF P(RectangleF r, float x, float y) { return new PointF(r.X + r.Width * x, r.Y + r.Height * y); }
        /// <summary>
        /// Same mapping for a rectangle; position and size both scale with r.
        /// </summary>
        static RectangleF R(RectangleF r, float x, float y, float w, float h) { return new RectangleF(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h); }
        /// <summary>
        /// Round caps and joins make a segment only 0.01 long show up as a dot, which is how the
        /// dots of "warnung" and "info" are drawn.
        /// </summary>
        static Pen Stift(Color c, float breite) { return new Pen(c, breite) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }; }
        /// <summary>
        /// Draws the two barbs of an arrow whose tip is at the fractional point (x, y) and which
        /// points along (dx, dy). Each barb runs back along the direction by l and sideways by
        /// 0.6·l.
        /// </summary>
        static void Pfeilspitze(Graphics g, Pen s, RectangleF r, float x, float y, float dx, float dy, float l)
        {
            float n = (float)Math.Sqrt(dx * dx + dy * dy);
            // A zero direction has no length to normalise, so nothing is drawn.
            if (n == 0) return; dx /= n; dy /= n;
            PointF spitze = P(r, x, y);
            // The sideways part uses the perpendicular (-dy, dx). For "ruhezustand" (dx 0, dy 1, l
            // 0.14), this end is +0.084 of the width and -0.14 of the height from the tip, and the
            // next line mirrors it, giving a down-pointing head.
            g.DrawLine(s, spitze, new PointF(spitze.X - (dx * l - dy * l * 0.6f) * r.Width, spitze.Y - (dy * l + dx * l * 0.6f) * r.Height));
            g.DrawLine(s, spitze, new PointF(spitze.X - (dx * l + dy * l * 0.6f) * r.Width, spitze.Y - (dy * l - dx * l * 0.6f) * r.Height));
        }
        public static void Male(Graphics g, string name, RectangleF r, Color c, float breite)
        {
            if (string.IsNullOrEmpty(name)) return;
            var alt = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Both the pen and the brush are disposed once the switch is done; fills use the same
            // colour as the strokes.
            using (var stift = Stift(c, breite)) using (var fuellung = new SolidBrush(c))
            {
                switch (name)
                {
                    case "benutzer": g.DrawEllipse(stift, R(r, 0.33f, 0.14f, 0.34f, 0.34f)); g.DrawArc(stift, R(r, 0.15f, 0.55f, 0.7f, 0.7f), 180, 180); break;
                    case "domaene": g.DrawEllipse(stift, R(r, 0.12f, 0.12f, 0.76f, 0.76f)); g.DrawLine(stift, P(r, 0.12f, 0.5f), P(r, 0.88f, 0.5f)); g.DrawEllipse(stift, R(r, 0.35f, 0.12f, 0.3f, 0.76f)); break;
                    case "entra": g.DrawArc(stift, R(r, 0.14f, 0.42f, 0.36f, 0.36f), 90, 180); g.DrawArc(stift, R(r, 0.30f, 0.26f, 0.44f, 0.44f), 180, 180); g.DrawArc(stift, R(r, 0.54f, 0.44f, 0.32f, 0.32f), 270, 180); g.DrawLine(stift, P(r, 0.32f, 0.78f), P(r, 0.70f, 0.78f)); break;
                    // The radius of the rounded rectangle follows r.Width, and the path is
                    // disposed right after it is drawn.
                    case "modell": using (var p = Thema.Rund(R(r, 0.20f, 0.22f, 0.60f, 0.40f), r.Width * 0.06f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.10f, 0.74f), P(r, 0.90f, 0.74f)); break;
                    // Four upright strokes at x = 0.26, 0.42, 0.58 and 0.74.
                    case "serie": using (var p = Thema.Rund(R(r, 0.12f, 0.30f, 0.76f, 0.40f), r.Width * 0.06f)) g.DrawPath(stift, p); for (int i = 0; i < 4; i++) { g.DrawLine(stift, P(r, 0.26f + i * 0.16f, 0.40f), P(r, 0.26f + i * 0.16f, 0.60f)); } break;
                    // Three pins on each side at 0.36, 0.50 and 0.64, running from the edge margin
                    // at 0.12 or 0.88 to the body edge at 0.27 or 0.73.
                    case "cpu": g.DrawRectangle(stift, r.X + r.Width * 0.27f, r.Y + r.Height * 0.27f, r.Width * 0.46f, r.Height * 0.46f); g.DrawRectangle(stift, r.X + r.Width * 0.40f, r.Y + r.Height * 0.40f, r.Width * 0.20f, r.Height * 0.20f); for (int i = 0; i < 3; i++) { float o = 0.36f + i * 0.14f; g.DrawLine(stift, P(r, o, 0.12f), P(r, o, 0.27f)); g.DrawLine(stift, P(r, o, 0.73f), P(r, o, 0.88f)); g.DrawLine(stift, P(r, 0.12f, o), P(r, 0.27f, o)); g.DrawLine(stift, P(r, 0.73f, o), P(r, 0.88f, o)); } break;
                    case "ram": using (var p = Thema.Rund(R(r, 0.10f, 0.30f, 0.80f, 0.36f), r.Width * 0.05f)) g.DrawPath(stift, p); for (int i = 0; i < 3; i++) { g.DrawLine(stift, P(r, 0.30f + i * 0.20f, 0.40f), P(r, 0.30f + i * 0.20f, 0.56f)); } g.DrawLine(stift, P(r, 0.22f, 0.66f), P(r, 0.22f, 0.76f)); g.DrawLine(stift, P(r, 0.78f, 0.66f), P(r, 0.78f, 0.76f)); break;
                    case "datentraeger": g.DrawEllipse(stift, R(r, 0.18f, 0.12f, 0.64f, 0.24f)); g.DrawLine(stift, P(r, 0.18f, 0.24f), P(r, 0.18f, 0.76f)); g.DrawLine(stift, P(r, 0.82f, 0.24f), P(r, 0.82f, 0.76f)); g.DrawArc(stift, R(r, 0.18f, 0.64f, 0.64f, 0.24f), 0, 180); g.DrawArc(stift, R(r, 0.18f, 0.40f, 0.64f, 0.24f), 0, 180); break;
                    case "netz": using (var p = Thema.Rund(R(r, 0.14f, 0.18f, 0.72f, 0.46f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.50f, 0.64f), P(r, 0.50f, 0.82f)); g.DrawLine(stift, P(r, 0.30f, 0.82f), P(r, 0.70f, 0.82f)); break;
                    // GDI+ measures angles clockwise from the positive x axis with y pointing
                    // down, so a 110° sweep from 215° covers the upper part of each circle.
                    case "wlan": g.DrawArc(stift, R(r, 0.08f, 0.20f, 0.84f, 0.84f), 215, 110); g.DrawArc(stift, R(r, 0.26f, 0.38f, 0.48f, 0.48f), 215, 110); g.FillEllipse(fuellung, R(r, 0.44f, 0.70f, 0.12f, 0.12f)); break;
                    // The larger arcs use a box that starts at y = -0.02, so they reach slightly
                    // above r.
                    case "wwan": g.DrawLine(stift, P(r, 0.50f, 0.34f), P(r, 0.50f, 0.86f)); g.DrawArc(stift, R(r, 0.30f, 0.14f, 0.40f, 0.40f), 135, 90); g.DrawArc(stift, R(r, 0.30f, 0.14f, 0.40f, 0.40f), 315, 90); g.DrawArc(stift, R(r, 0.14f, -0.02f, 0.72f, 0.72f), 140, 80); g.DrawArc(stift, R(r, 0.14f, -0.02f, 0.72f, 0.72f), 320, 80); break;
                    case "vpn": case "schloss": using (var p = Thema.Rund(R(r, 0.22f, 0.46f, 0.56f, 0.40f), r.Width * 0.06f)) g.DrawPath(stift, p); g.DrawArc(stift, R(r, 0.32f, 0.16f, 0.36f, 0.50f), 180, 180); g.FillEllipse(fuellung, R(r, 0.45f, 0.60f, 0.10f, 0.10f)); break;
                    case "uhr": g.DrawEllipse(stift, R(r, 0.12f, 0.12f, 0.76f, 0.76f)); g.DrawLine(stift, P(r, 0.5f, 0.28f), P(r, 0.5f, 0.52f)); g.DrawLine(stift, P(r, 0.5f, 0.52f), P(r, 0.66f, 0.62f)); break;
                    case "windows": g.DrawRectangle(stift, r.X + r.Width * 0.14f, r.Y + r.Height * 0.14f, r.Width * 0.72f, r.Height * 0.72f); g.DrawLine(stift, P(r, 0.14f, 0.5f), P(r, 0.86f, 0.5f)); g.DrawLine(stift, P(r, 0.5f, 0.14f), P(r, 0.5f, 0.86f)); break;
                    // Two opposite 130° arcs, each followed by a barb pointing the opposite way to
                    // the other, form a circular pair of arrows.
                    case "intune": case "sync": g.DrawArc(stift, R(r, 0.16f, 0.16f, 0.68f, 0.68f), 200, 130); Pfeilspitze(g, stift, r, 0.77f, 0.30f, 0.5f, 1, 0.16f); g.DrawArc(stift, R(r, 0.16f, 0.16f, 0.68f, 0.68f), 20, 130); Pfeilspitze(g, stift, r, 0.23f, 0.70f, -0.5f, -1, 0.16f); break;
                    case "akku": using (var p = Thema.Rund(R(r, 0.10f, 0.30f, 0.68f, 0.40f), r.Width * 0.06f)) g.DrawPath(stift, p); g.FillRectangle(fuellung, R(r, 0.80f, 0.42f, 0.08f, 0.16f)); g.FillRectangle(fuellung, R(r, 0.18f, 0.38f, 0.30f, 0.24f)); break;
                    case "deckel": using (var p = Thema.Rund(R(r, 0.20f, 0.20f, 0.60f, 0.42f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.08f, 0.74f), P(r, 0.92f, 0.74f)); break;
                    case "touch":
                        // The negative 180° sweep goes from the right side over the top to the
                        // left, drawing the rounded fingertip between x 0.57 and 0.43; CloseFigure
                        // joins the last point back to the first.
                        using (var p = new GraphicsPath()) { p.AddLine(P(r, 0.30f, 0.60f), P(r, 0.30f, 0.84f)); p.AddLine(P(r, 0.30f, 0.84f), P(r, 0.76f, 0.84f)); p.AddLine(P(r, 0.76f, 0.84f), P(r, 0.76f, 0.58f)); p.AddLine(P(r, 0.76f, 0.58f), P(r, 0.57f, 0.58f)); p.AddLine(P(r, 0.57f, 0.58f), P(r, 0.57f, 0.39f)); p.AddArc(R(r, 0.43f, 0.32f, 0.14f, 0.14f), 0, -180); p.AddLine(P(r, 0.43f, 0.39f), P(r, 0.43f, 0.58f)); p.AddLine(P(r, 0.43f, 0.58f), P(r, 0.30f, 0.58f)); p.CloseFigure(); g.DrawPath(stift, p); }
                        g.DrawLine(stift, P(r, 0.64f, 0.58f), P(r, 0.64f, 0.68f)); g.DrawArc(stift, R(r, 0.36f, 0.20f, 0.28f, 0.28f), 200, 140); g.DrawArc(stift, R(r, 0.24f, 0.08f, 0.52f, 0.52f), 205, 130);
                        break;
                    case "praesentation":
                        // Same screen and stand as "gpupdate", with a play triangle in place of
                        // the text lines.
                        using (var p = Thema.Rund(R(r, 0.10f, 0.16f, 0.80f, 0.50f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.5f, 0.66f), P(r, 0.5f, 0.84f)); g.DrawLine(stift, P(r, 0.32f, 0.84f), P(r, 0.68f, 0.84f)); g.DrawPolygon(stift, new[] { P(r, 0.42f, 0.30f), P(r, 0.62f, 0.41f), P(r, 0.42f, 0.52f) });
                        break;
                    case "kopie":
                        // Zeichner receives the colour and width rather than this pen.
                        ZenlaLia.Zeichner.Kopie(g, r, c, breite);
                        break;
                    case "schild": case "mecm": g.DrawPolygon(stift, new[] { P(r, 0.5f, 0.1f), P(r, 0.82f, 0.24f), P(r, 0.78f, 0.56f), P(r, 0.5f, 0.9f), P(r, 0.22f, 0.56f), P(r, 0.18f, 0.24f) }); g.DrawLines(stift, new[] { P(r, 0.36f, 0.50f), P(r, 0.46f, 0.60f), P(r, 0.64f, 0.38f) }); break;
                    case "gpupdate":
                        using (var p = Thema.Rund(R(r, 0.10f, 0.16f, 0.80f, 0.50f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.5f, 0.66f), P(r, 0.5f, 0.84f)); g.DrawLine(stift, P(r, 0.32f, 0.84f), P(r, 0.68f, 0.84f)); g.DrawLine(stift, P(r, 0.28f, 0.32f), P(r, 0.72f, 0.32f)); g.DrawLine(stift, P(r, 0.28f, 0.44f), P(r, 0.58f, 0.44f));
                        break;
                    // Both names share one case and then branch on the name.
                    case "haus": case "telefon":
                        if (name == "haus") { g.DrawLines(stift, new[] { P(r, 0.12f, 0.50f), P(r, 0.50f, 0.16f), P(r, 0.88f, 0.50f) }); g.DrawLines(stift, new[] { P(r, 0.24f, 0.44f), P(r, 0.24f, 0.86f), P(r, 0.76f, 0.86f), P(r, 0.76f, 0.44f) }); g.DrawLines(stift, new[] { P(r, 0.42f, 0.86f), P(r, 0.42f, 0.62f), P(r, 0.58f, 0.62f), P(r, 0.58f, 0.86f) }); }
                        else { g.DrawLines(stift, new[] { P(r, 0.30f, 0.14f), P(r, 0.42f, 0.18f), P(r, 0.48f, 0.36f), P(r, 0.38f, 0.46f), P(r, 0.54f, 0.62f), P(r, 0.64f, 0.52f), P(r, 0.82f, 0.58f), P(r, 0.86f, 0.70f), P(r, 0.76f, 0.84f) }); g.DrawArc(stift, R(r, 0.08f, 0.06f, 0.9f, 0.9f), 120, 95); }
                        break;
                    case "email": using (var p = Thema.Rund(R(r, 0.10f, 0.24f, 0.80f, 0.52f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLines(stift, new[] { P(r, 0.12f, 0.28f), P(r, 0.5f, 0.56f), P(r, 0.88f, 0.28f) }); break;
                    case "ticket": using (var p = Thema.Rund(R(r, 0.12f, 0.20f, 0.76f, 0.62f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.12f, 0.38f), P(r, 0.88f, 0.38f)); g.DrawLine(stift, P(r, 0.32f, 0.10f), P(r, 0.32f, 0.26f)); g.DrawLine(stift, P(r, 0.68f, 0.10f), P(r, 0.68f, 0.26f)); break;
                    // The stroke from 0.72 to 0.73 shows as a dot because of the round caps.
                    case "warnung": g.DrawPolygon(stift, new[] { P(r, 0.5f, 0.12f), P(r, 0.90f, 0.84f), P(r, 0.10f, 0.84f) }); g.DrawLine(stift, P(r, 0.5f, 0.38f), P(r, 0.5f, 0.60f)); g.DrawLine(stift, P(r, 0.5f, 0.72f), P(r, 0.5f, 0.73f)); break;
                    case "mond":
                        ZenlaLia.Zeichner.Mond(g, r, c, breite);
                        break;
                    // The arrow tip sits at 0.42, where the vertical line ends, and points down
                    // (dx 0, dy 1).
                    case "ruhezustand": using (var p = Thema.Rund(R(r, 0.16f, 0.46f, 0.68f, 0.40f), r.Width * 0.05f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.5f, 0.10f), P(r, 0.5f, 0.42f)); Pfeilspitze(g, stift, r, 0.5f, 0.42f, 0, 1, 0.14f); g.DrawLine(stift, P(r, 0.30f, 0.66f), P(r, 0.50f, 0.66f)); break;
                    case "oeffnen": using (var p = Thema.Rund(R(r, 0.12f, 0.18f, 0.76f, 0.64f), r.Width * 0.10f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.12f, 0.36f), P(r, 0.88f, 0.36f)); break;
                    // The arc runs from 30° to 330°, leaving a gap on the right where the corner
                    // made by the two lines sits.
                    case "aktualisieren": g.DrawArc(stift, R(r, 0.17f, 0.17f, 0.66f, 0.66f), 30, 300); g.DrawLine(stift, P(r, 0.78f, 0.18f), P(r, 0.78f, 0.42f)); g.DrawLine(stift, P(r, 0.78f, 0.42f), P(r, 0.55f, 0.42f)); break;
                    case "diagnose": g.DrawEllipse(stift, R(r, 0.14f, 0.14f, 0.5f, 0.5f)); g.DrawLine(stift, P(r, 0.58f, 0.58f), P(r, 0.86f, 0.86f)); break;
                    case "protokoll": using (var p = Thema.Rund(R(r, 0.22f, 0.10f, 0.56f, 0.80f), r.Width * 0.08f)) g.DrawPath(stift, p); g.DrawLine(stift, P(r, 0.34f, 0.36f), P(r, 0.66f, 0.36f)); g.DrawLine(stift, P(r, 0.34f, 0.52f), P(r, 0.66f, 0.52f)); g.DrawLine(stift, P(r, 0.34f, 0.68f), P(r, 0.56f, 0.68f)); break;
                    // Eight spokes at 45° steps run from radius 0.30 to 0.44 around the centre.
                    // The locals are called c2 and s2 because c is already the colour parameter.
                    case "konfig": g.DrawEllipse(stift, R(r, 0.36f, 0.36f, 0.28f, 0.28f)); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; float c2 = (float)Math.Cos(a), s2 = (float)Math.Sin(a); g.DrawLine(stift, P(r, 0.5f + 0.30f * c2, 0.5f + 0.30f * s2), P(r, 0.5f + 0.44f * c2, 0.5f + 0.44f * s2)); } g.DrawEllipse(stift, R(r, 0.2f, 0.2f, 0.6f, 0.6f)); break;
                    case "info": g.DrawEllipse(stift, R(r, 0.12f, 0.12f, 0.76f, 0.76f)); g.DrawLine(stift, P(r, 0.5f, 0.45f), P(r, 0.5f, 0.70f)); g.DrawLine(stift, P(r, 0.5f, 0.30f), P(r, 0.5f, 0.31f)); break;
                    case "dienst": g.DrawEllipse(stift, R(r, 0.12f, 0.12f, 0.76f, 0.76f)); g.DrawLines(stift, new[] { P(r, 0.30f, 0.52f), P(r, 0.44f, 0.66f), P(r, 0.70f, 0.36f) }); break;
                    // Starting at -60° with a 300° sweep leaves a 60° gap at the top, centred on
                    // 270°, which the vertical line passes through.
                    case "beenden": g.DrawArc(stift, R(r, 0.17f, 0.20f, 0.66f, 0.66f), -60, 300); g.DrawLine(stift, P(r, 0.5f, 0.10f), P(r, 0.5f, 0.50f)); break;
                }
            }
            g.SmoothingMode = alt;
        }
        /// <summary>
        /// The caller owns the returned bitmap and has to dispose it.
        /// </summary>
        public static Bitmap Bild(string name, Color c, int px)
        {
            var b = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The line width is px/11 but at least 1.3: 16 px gives about 1.45, and 11 px would
            // give 1.0, so it is raised to 1.3.
            using (var g = Graphics.FromImage(b)) { g.Clear(Color.Transparent); Male(g, name, new RectangleF(0, 0, px, px), c, Math.Max(1.3f, px / 11f)); }
            return b;
        }
    }
}
