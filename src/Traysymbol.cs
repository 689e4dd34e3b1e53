/*
 * Builds the notification-area icon at a requested pixel size, as a brand mark, a custom picture
 * from the configuration or a drawn glyph. A custom picture needs the "traysymbol.eigen"
 * permission, and if it fails to load, the error is logged and the info glyph is used. Every
 * picture that is not an ICO file goes through Ico, which turns it into an in-memory icon file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ZenlaLia;

namespace WinTorravo
{
    // Das Symbol im Infobereich: eingebaut ("info", "ixretor", "frage", "headset") oder ein
    // eigenes (.ico oder .png bis 1 MB, als Datei oder base64 in der Konfiguration).
    public static class Traysymbol
    {
        public const int HOECHSTENS = 1024 * 1024;

        public static Icon Symbol(Konfig k, int groesse, bool dunkel)
        {
            // hell auf dunkler Taskleiste, dunkel auf heller
            Color c = dunkel ? Color.White : Color.FromArgb(0x1F, 0x1F, 0x1F);
            string art = k.TraySymbol;
            if (art == "ixretor") return Marke.Symbol(groesse, c);
            // Custom data counts only when the name is none of the built-in glyphs. An unknown
            // name with no file and no data falls through, and Zeichne draws the info sign for it.
            if (art != "info" && art != "frage" && art != "headset"
                && (k.TraySymbolDatei.Length > 0 || k.TraySymbolDaten.Length > 0))
            {
                if (k.Darf("traysymbol.eigen"))
                {
                    try { return Eigenes(k, groesse); }
                    catch (Exception e) { Protokoll.Warn("Tray-Symbol: " + e.Message); }
                }
                art = "info";
            }
            using (Bitmap b = Zeichne(art, groesse, c)) return Ico(b);
        }

        static Icon Eigenes(Konfig k, int groesse)
        {
            byte[] d;
            if (k.TraySymbolDaten.Length > 0) d = Convert.FromBase64String(k.TraySymbolDaten);
            else
            {
                string datei = Environment.ExpandEnvironmentVariables(k.TraySymbolDatei);
                // A file is measured before it is read, so an oversized one is never loaded.
                // Base64 data can only be checked after decoding, at the next test.
                if (new FileInfo(datei).Length > HOECHSTENS) throw new InvalidDataException("größer als 1 MB");
                d = File.ReadAllBytes(datei);
            }
            if (d.Length > HOECHSTENS) throw new InvalidDataException("größer als 1 MB");
            using (MemoryStream s = new MemoryStream(d))
            {
                // An ICO file starts with the bytes 0, 0, 1, 0. Such data goes to Icon, which
                // picks the entry nearest the requested size. Anything else is decoded as an image
                // and scaled to a square.
                if (d.Length > 4 && d[0] == 0 && d[1] == 0 && d[2] == 1 && d[3] == 0)
                    return new Icon(s, groesse, groesse);
                using (Image bild = Image.FromStream(s))
                using (Bitmap b = new Bitmap(groesse, groesse, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(bild, new Rectangle(0, 0, groesse, groesse));
                    }
                    return Ico(b);
                }
            }
        }

        // Kreis in der Farbe, das Zeichen darin ausgespart
        static Bitmap Zeichne(string art, int n, Color c)
        {
            Bitmap b = new Bitmap(n, n, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush f = new SolidBrush(c))
            using (Pen stift = new Pen(Color.Transparent, Math.Max(1.5f, n / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush frei = new SolidBrush(Color.Transparent))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(f, 0.5f, 0.5f, n - 1f, n - 1f);
                // SourceCopy makes the transparent pen and brush overwrite pixels instead of
                // blending. Blending would leave the circle unchanged, so this setting is what
                // cuts the sign out.
                g.CompositingMode = CompositingMode.SourceCopy;
                // p is half the stroke width, so the dots match the line thickness. For n = 32 the
                // pen is 32/9 ≈ 3.56 px and each dot has a radius of about 1.78.
                float m = n / 2f, p = stift.Width / 2f;
                if (art == "frage")
                {
                    g.DrawArc(stift, m - n * 0.17f, n * 0.2f, n * 0.34f, n * 0.3f, 180, 240);
                    g.DrawLine(stift, m, n * 0.5f, m, n * 0.58f);
                    g.FillEllipse(frei, m - p, n * 0.74f - p, 2 * p, 2 * p);
                }
                else if (art == "headset")
                {
                    g.DrawArc(stift, n * 0.25f, n * 0.22f, n * 0.5f, n * 0.5f, 180, 180);
                    g.FillRectangle(frei, n * 0.2f, n * 0.44f, n * 0.14f, n * 0.22f);
                    g.FillRectangle(frei, n * 0.66f, n * 0.44f, n * 0.14f, n * 0.22f);
                }
                else
                {
                    g.FillEllipse(frei, m - p, n * 0.27f - p, 2 * p, 2 * p);
                    g.DrawLine(stift, m, n * 0.45f, m, n * 0.74f);
                }
            }
            return b;
        }

        // Ein Symbol mit einem 32-Bit-Bild, ohne Windows-Griff, der freizugeben wäre.
        static Icon Ico(Bitmap b)
        {
            // Each AND-mask row is padded to a multiple of 32 bits. For n = 16 that is 4 bytes per
            // row, 64 bytes in all, next to 16·16·4 = 1024 pixel bytes.
            int n = b.Width, maske = (n + 31) / 32 * 4 * n;
            BitmapData daten = b.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pixel = new byte[n * n * 4];
            // LockBits rows can be longer than n·4 bytes, so each row is copied by Stride. Bitmap
            // data inside an icon is stored bottom row first.
            for (int y = 0; y < n; y++) // von unten nach oben
                Marshal.Copy(new IntPtr(daten.Scan0.ToInt64() + (long)y * daten.Stride), pixel, (n - 1 - y) * n * 4, n * 4);
            b.UnlockBits(daten);
            using (MemoryStream s = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(s))
            {
                // These are the icon directory and its single entry, 22 bytes in all, which is why
                // the image offset is 22. A size byte of 0 means 256.
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)(n >= 256 ? 0 : n)); w.Write((byte)(n >= 256 ? 0 : n)); w.Write((short)0);
                w.Write((short)1); w.Write((short)32); w.Write(40 + pixel.Length + maske); w.Write(22);
                // The bitmap header gives height 2n, because an icon bitmap counts the colour rows
                // and the mask rows together.
                w.Write(40); w.Write(n); w.Write(2 * n); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(pixel.Length + maske); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // The mask is all zero, so transparency is left to the alpha channel.
                w.Write(pixel); w.Write(new byte[maske]);
                w.Flush();
                s.Position = 0;
                return new Icon(s);
            }
        }
    }
}
