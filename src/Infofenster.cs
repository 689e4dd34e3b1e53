using System;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    /// <summary>„Info" für das Programm: Name, Version, Firmenlogo, die Zeile über die
    /// Schalter, der Urhebervermerk und die Bezugsadresse.</summary>
    internal class Infofenster : Dialogfenster
    {
        public Infofenster()
            : base(Sprache.T("Info") + " – Win-TorraVo", 440)
        {
            double y = R - 4;

            // Kopfzeile und Firmenlogo nebeneinander
            var kopf = new Kopfzeile();
            kopf.Rahmen = false;
            kopf.Titel      = "Win-TorraVo";
            kopf.Untertitel = Sprache.T("Version {0}", Programm.VersionKurz);
            kopf.AccessibleName = kopf.Titel + ", " + kopf.Untertitel;
            var firma = new Firmenlogo();
            // The height is fixed at 40 and the width follows the image. With the fallback ratio
            // 2.57, the width is 102.8.
            double bLogo = Firmenlogo.HOEHE * firma.Seitenverhaeltnis;      // breit nach dem Logo, hoch fest
            Bau.Platz(firma, B - R - bLogo, y + 8, bLogo, Firmenlogo.HOEHE);
            Controls.Add(firma);
            // The header starts 12 left of the margin and fills the width up to 12 short of the
            // logo.
            Bau.Platz(kopf, R - 12, y, B - 2 * R + 12 - bLogo - 12, 56);
            Controls.Add(kopf);
            y += 64;

            var schalter = (Zeile)Bau.NeuText(Sprache.T("Geräteinfos und Schnellschalter in der Taskleiste"),
                "text", 12.5);
            Bau.Platz(schalter, R, y, B - 2 * R, 22);
            Controls.Add(schalter);
            y += 24;

            // The year is read when the dialog is built.
            var vermerk = (Zeile)Bau.NeuText("© " + DateTime.Now.Year + " IxreTor GmbH, Musterstadt",
                "leise", 11.5);
            Bau.Platz(vermerk, R, y, B - 2 * R, 20);
            Controls.Add(vermerk);
            // The step is larger than the line height, which leaves space before the footer.
            y += 40;

            // der Verweis links im Fuß
            var verweis = Bau.NeuVerweis("www.ixretor.example", "akzent", 12.5);
            verweis.Click += (q, a) => Oeffne("https://www.ixretor.example");
            Bau.Platz(verweis, R, (FUSS - 22) / 2, 200, 22);
            fuss.Controls.Add(verweis);

            Fertig(y, Fussknopf(Sprache.T("Schließen"), "normal", "", 0, 110,
                (q, a) => Close()));
        }
    }

    /// <summary>Das Firmenlogo aus den eingebetteten Ressourcen. Im Dunkeln werden die
    /// blauen Pixel in #5AB4FF gefärbt, im Hellen bleibt es wie es ist.</summary>
    internal class Firmenlogo : Control
    {
        public const double HOEHE = 40;                 // feste Höhe
        /// <summary>
        /// Static, so all logo controls share both bitmaps. They are built together on the first
        /// successful load.
        /// </summary>
        private static Bitmap hell, dunkel;

        public Firmenlogo()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.SupportsTransparentBackColor, true);
            TabStop = false;
            AccessibleRole = System.Windows.Forms.AccessibleRole.Graphic;
            AccessibleName = "IxreTor GmbH – we focus you";
        }

        public double Seitenverhaeltnis
        {
            // The ratio is taken from the light bitmap, or 2.57 when no image could be read.
            get { Bitmap b = Bild(false); return b != null && b.Height > 0 ? (double)b.Width / b.Height : 2.57; }
        }

        private static Bitmap Bild(bool imDunkeln)
        {
            // hell stays null when loading fails, so the load is tried again on each later call.
            if (hell == null)
            {
                try
                {
                    using (var raw = System.Reflection.Assembly.GetExecutingAssembly()
                                            .GetManifestResourceStream("WinTorravo.logo.png"))
                    {
                        // Image.FromStream needs its stream for the image's lifetime, so a Bitmap
                        // copy is kept and the stream can be closed.
                        if (raw != null) using (Image img = Image.FromStream(raw)) hell = new Bitmap(img);
                    }
                }
                catch (Exception ex) { Protokoll.Warn("Firmenlogo nicht lesbar: " + ex.Message); }
                if (hell == null) return null;

                dunkel = new Bitmap(hell);
                // nur deutlich blaue Pixel werden aufgehellt; Grau und Weiß bleiben
                Color akzent = ColorTranslator.FromHtml("#5AB4FF");
                for (int x = 0; x < dunkel.Width; x++)
                    for (int y = 0; y < dunkel.Height; y++)
                    {
                        Color px = dunkel.GetPixel(x, y);
                        // Transparent pixels are skipped. A pixel is recoloured only if blue
                        // exceeds red by more than 60: (0,94,163) is changed, (128,128,128) is
                        // not. Green is not tested.
                        if (px.A == 0 || px.B <= px.R + 60) continue;
                        // Keeps the pixel's alpha, so edge smoothing survives.
                        dunkel.SetPixel(x, y, Color.FromArgb(px.A, akzent));
                    }
            }
            return imDunkeln ? dunkel : hell;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is filled in the theme's ground colour first, because the control
            // paints itself entirely.
            using (var hg = new SolidBrush(Thema.Grund(this))) e.Graphics.FillRectangle(hg, ClientRectangle);
            Bitmap b = Bild(Thema.Dunkel);
            if (b == null) return;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // The bitmap is stretched to the whole client area, so the control's shape sets the
            // logo's shape.
            e.Graphics.DrawImage(b, ClientRectangle);
        }
    }
}
