/*
 * Paints a bar filled with Thema.Leiste and draws the mark in white on it, centred horizontally.
 * The bar cannot take focus.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Die Leiste mit der Marke. Die Marke zeichnet Zeichner.Marke.
    /// </summary>
    public class Leiste : Control
    {
        public float MarkeOben   = 20f;
        public float MarkeGroesse = 22f;

        public Leiste()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            // Not selectable, so tabbing skips the bar.
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var pinsel = new SolidBrush(Thema.Leiste))
                e.Graphics.FillRectangle(pinsel, 0, 0, Width, Height);

            // The mark is a square whose side and top offset are scaled through Thema.F.
            float m = Thema.F(MarkeGroesse);
            Zeichner.Marke(e.Graphics,
                new RectangleF((Width - m) / 2f, Thema.F(MarkeOben), m, m),
                System.Drawing.Color.White);
        }
    }
}
