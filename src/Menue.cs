/*
 * Gives menus and drop-down lists a look that follows the program's theme (Thema). Each menu item
 * may carry a Menueeintrag in its Tag with its own settings: a symbol image or glyph, a UAC
 * shield, and a list-style selection. Menuezeichner reads that Tag while painting backgrounds,
 * highlights, separators, text and icons, and passes Menuefarben to its base class for the parts
 * the base still paints. Runde clips the drop-down window to the same corner radius that the
 * border uses, and works only once the window has a handle and a size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    // Was an diesen Menüeinträgen besonders ist. Hängt am Eintrag als Tag.
    internal class Menueeintrag
    {
        /// <summary>
        /// A value of 0 means no glyph. A glyph is painted only when Bild is null, and MitZeichen
        /// counts it only when Systemzeichen.Da is true.
        /// </summary>
        public char Zeichen;       // Segoe-Fluent-Zeichen, 0 ohne
        public bool Schild;        // zeichnet das UAC-Schild am rechten Rand des Eintrags
        public bool Liste;         // Auswahl im Stil der Tasterspalte: Farbstrich links
        /// <summary>
        /// Read only when Liste is set. It then keeps the highlight and the coloured bar visible
        /// even when the item is not hovered.
        /// </summary>
        public bool Gewaehlt;
        // Symbolbild des Eintrags; hat Vorrang vor dem Zeichen.
        public Image Bild;
    }

    // Klappmenü und Liste im Stil der Programmoberfläche.
    internal class Menuezeichner : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Unscaled corner radius, put through Thema.F for both the painted border and the window
        /// region in Runde so that the two curves match.
        /// </summary>
        public const float ECKE = 8f;
        /// <summary>
        /// Unscaled width of the icon column. It is added to the text indent of every item when any
        /// item in the strip has a visible icon.
        /// </summary>
        public const int SPALTE = 30;
        public Menuezeichner() : base(new Menuefarben())
        {
            // Die eigene Umrandung bleibt gerade; die Rundung macht Runde.
            RoundedEdges = false;
        }

        /// <summary>
        /// Fills the whole area with the flat field colour instead of the base renderer's gradient.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush f = new SolidBrush(Thema.Feld))
            {
                e.Graphics.FillRectangle(f, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset with size minus one keeps the 1px antialiased stroke inside the
            // strip's pixels. Smoothing is switched off again afterwards because the Graphics
            // object is reused for the items.
            Thema.Umriss(e.Graphics, new RectangleF(0.5f, 0.5f, e.ToolStrip.Width - 1f, e.ToolStrip.Height - 1f),
                Thema.F(Menuezeichner.ECKE), Thema.FeldRandStark, 1f);
            e.Graphics.SmoothingMode = SmoothingMode.None;
        }

        // Menüfenster bekommt eine gerundete Außenkante
        public static void Runde(ToolStripDropDown m)
        {
            // Without a handle or with an empty size nothing changes, so the call has to be
            // repeated once the window exists and has been sized.
            if (!m.IsHandleCreated || m.Width <= 0 || m.Height <= 0) { return; }
            using (GraphicsPath p = Thema.Rund(new RectangleF(0, 0, m.Width, m.Height), Thema.F(Menuezeichner.ECKE)))
            {
                // The previous region is held and disposed only after the new one is assigned, so
                // the window never refers to a disposed region.
                Region r = m.Region;
                m.Region = new Region(p);
                if (r != null) { r.Dispose(); }
            }
        }

        // Der Bildrand links wird nicht eigens gemalt.
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The item is filled with the field colour first so that nothing from the base
            // renderer shows through the rounded highlight.
            Graphics g = e.Graphics;
            using (SolidBrush pinsel = new SolidBrush(Thema.Feld))
            {
                g.FillRectangle(pinsel, 0, 0, e.Item.Width, e.Item.Height);
            }
            Menueeintrag mt = e.Item.Tag as Menueeintrag;
            bool liste = mt != null && mt.Liste;
            // hervor decides the hover fill and belegt decides the bar. A hovered list item that
            // is not chosen gets the fill without a bar, a hovered plain menu item gets both, and
            // a chosen list item gets both even without hover.
            bool hervor = e.Item.Selected || (liste && mt.Gewaehlt);
            bool belegt = liste ? mt.Gewaehlt : e.Item.Selected;
            if (!hervor) { return; }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Liste: halber Pixelversatz
            if (liste) { g.PixelOffsetMode = PixelOffsetMode.Half; }
            // The highlight is inset by 4 scaled pixels left and right and by 1 pixel at the top
            // and bottom, with rounded corners.
            Thema.Fuelle(g, new RectangleF(Thema.F(4f), 1f, e.Item.Width - Thema.F(8f), e.Item.Height - 2f),
                Thema.F(4f), Thema.FeldHover);
            if (belegt)
            {
                // Farbstrich links
                float s = Thema.F(16f), y = (e.Item.Height - s) / 2f;
                // The bar is 3 wide and 16 high (scaled) and vertically centred: at scale 1 with
                // an item height of 32, y is (32-16)/2 = 8. Disabled items get Text3 instead of
                // the accent colour.
                Thema.Fuelle(g, new RectangleF(Thema.F(6f), y, Thema.F(3f), s), Thema.F(1.5f),
                    e.Item.Enabled ? Thema.Akzent : Thema.Text3);
            }
            // Tastaturfokus in der Klappliste: Rand des Eintrags in Textfarbe.
            Klappliste klappliste = e.ToolStrip as Klappliste;
            // The keyboard focus ring is drawn only for the hovered list item of a Klappliste
            // whose Tastatur flag is set.
            if (liste && e.Item.Selected && klappliste != null && klappliste.Tastatur)
            {
                // The 2px ring sits 1px in from the highlight's edges so that the centred stroke
                // stays inside the item.
                const float dick = 2f, halb = 1f, versatz = 1f;
                Thema.Umriss(g, new RectangleF(Thema.F(2f) + versatz, halb,
                    e.Item.Width - 2f * Thema.F(2f) - 2 * versatz, e.Item.Height - 2f * halb),
                    Thema.F(5f), Thema.Text, dick);
            }
            // Both modes are reset because the next item is painted on the same Graphics.
            g.PixelOffsetMode = PixelOffsetMode.None;
            g.SmoothingMode = SmoothingMode.None;
        }

        // Liste: CheckBoxen entfallen, Farbstrich übernimmt
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (SolidBrush p = new SolidBrush(Thema.Feld))
            {
                e.Graphics.FillRectangle(p, 0, 0, e.Item.Width, e.Item.Height);
            }
            // The separator line is centred vertically and runs from 14 scaled pixels minus 2 up
            // to 14 scaled pixels before the right edge, over a field-coloured fill.
            int y = e.Item.Height / 2;
            using (Pen s = new Pen(Thema.Trenner))
            {
                e.Graphics.DrawLine(s, Thema.S(14f) - 2, y, e.Item.Width - Thema.S(14f), y);
            }
        }

        // true, wenn ein Eintrag ein Bild oder ein darstellbares Zeichen trägt
        public static bool MitZeichen(ToolStrip m)
        {
            // Stops at the first item with an image, or with a glyph that can be shown. The result
            // holds for the whole strip, so all texts share one indent.
            foreach (ToolStripItem e in m.Items)
            {
                Menueeintrag mt = e.Tag as Menueeintrag;
                if (mt != null && (mt.Bild != null || (mt.Zeichen != 0 && Systemzeichen.Da))) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Text and icons are painted here, not in OnRenderItemImage, so that the indent and the
        /// icon column stay under this renderer's control.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Menütitelzeile: kleiner als die Textebene, in Textebenenfarben.
            bool titel = (e.TextFormat & TextFormatFlags.Right) != 0;
            // Title rows are recognised by the Right format flag and never indented for icons. At
            // scale 1 with icons present, the text starts at 14 + 30 = 44.
            int links = Thema.S(14f) + (!titel && e.ToolStrip != null && MitZeichen(e.ToolStrip) ? Thema.S(SPALTE) : 0);
            // The width is kept at 1 or more so that narrow items still produce a valid rectangle.
            Rectangle r = new Rectangle(links, 0, Math.Max(1, e.Item.Width - Thema.S(14f) - links), e.Item.Height);
            Font schrift = titel ? Thema.Schriftart(11.5f, false, false) : e.TextFont;
            // Disabled text gets its colour from Sperre.Schrift, based on the background that is
            // actually showing, hover or plain.
            Color farbe = titel ? Thema.Text3 :
                !e.Item.Enabled ? Sperre.Schrift(Thema.Text, e.Item.Selected ? Thema.FeldHover : Thema.Feld) :
                Thema.Text;
            TextRenderer.DrawText(e.Graphics, e.Text, schrift, r, farbe,
                (titel ? TextFormatFlags.Right : TextFormatFlags.Default)
                | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix);
            // Bild oder Zeichen links, Schild rechts
            Menueeintrag mt = e.Item.Tag as Menueeintrag;
            // Title rows and items without a Menueeintrag get no icon and no shield.
            if (titel || mt == null) { return; }
            if (mt.Bild != null)
            {
                // Passende Größe unverändert zeichnen, sonst skalieren
                int s = Thema.S(16f);
                // An image that already has the scaled 16px size is drawn pixel for pixel; any
                // other size is resampled into that square.
                if (mt.Bild.Width == s && mt.Bild.Height == s)
                {
                    e.Graphics.DrawImageUnscaled(mt.Bild, Thema.S(14f), (e.Item.Height - s) / 2);
                }
                else
                {
                    e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    e.Graphics.DrawImage(mt.Bild, new Rectangle(Thema.S(14f), (e.Item.Height - s) / 2, s, s));
                }
            }
            else if (mt.Zeichen != 0)
            {
                // The glyph uses the same colour as the text, so it looks disabled together with
                // it.
                Systemzeichen.Male(e.Graphics, mt.Zeichen, new Rectangle(Thema.S(14f), 0, Thema.S(16f), e.Item.Height),
                    farbe, Thema.S(16f));
            }
            if (mt.Schild)
            {
                int s = Thema.S(16f);
                // The shield is right-aligned with the same 14-unit margin as the text and
                // vertically centred.
                UacSchild.Male(e.Graphics, new Rectangle(e.Item.Width - Thema.S(14f) - s, (e.Item.Height - s) / 2, s, s));
            }
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            if (e.Image == null) { return; }
            // Menübild senkrecht mittig zeichnen
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The image keeps its own size. Only its X comes from ImageRectangle; Y is centred on
            // the item height.
            e.Graphics.DrawImage(
                e.Image,
                new Rectangle(
                    e.ImageRectangle.X,
                    (e.Item.Height - e.Image.Height) / 2,
                    e.Image.Width,
                    e.Image.Height));
        }

        /// <summary>
        /// A thin pass-through to Piktogramm.Bild with the same arguments.
        /// </summary>
        public static Bitmap Zeichen(string art, Color c, int px)
        {
            return Piktogramm.Bild(art, c, px);
        }

    }
    // Menüfarben im Stil der Programmoberfläche.
    internal class Menuefarben : ProfessionalColorTable
    {
        /// <summary>
        /// These colours reach only what the base renderer still paints itself; the overridden
        /// methods above read Thema directly.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Thema.Feld; } }
        public override Color MenuBorder { get { return Thema.FeldRand; } }
        public override Color MenuItemBorder { get { return Thema.FeldRand; } }
        public override Color MenuItemSelected { get { return Thema.FeldHover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Thema.FeldHover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Thema.FeldHover; } }
        public override Color ImageMarginGradientBegin { get { return Thema.Feld; } }
        public override Color ImageMarginGradientMiddle { get { return Thema.Feld; } }
        public override Color ImageMarginGradientEnd { get { return Thema.Feld; } }
        public override Color SeparatorDark { get { return Thema.Trenner; } }
        public override Color SeparatorLight { get { return Thema.Feld; } }
    }
}
