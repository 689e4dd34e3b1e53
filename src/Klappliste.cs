using System.Drawing;
using System.Windows.Forms;

namespace WinTorravo
{
    // Merkt sich, ob die Liste per Tastatur bedient wird; bei Mausbewegung gilt wieder
    // das Mausverhalten.
    internal class Klappliste : ContextMenuStrip
    {
        public bool Tastatur;
        /// <summary>
        /// int.MinValue means no position seen yet, so the first mouse event only records a
        /// position.
        /// </summary>
        private Point zuletzt = new Point(int.MinValue, 0);

        protected override bool ProcessDialogKey(Keys k)     // liefert auch die Pfeiltasten
        {
            if (!Tastatur) { Tastatur = true; Invalidate(); }
            return base.ProcessDialogKey(k);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Events without real movement are ignored so they don't end keyboard mode.
            if (e.Location != zuletzt)
            {
                if (zuletzt.X != int.MinValue && Tastatur) { Tastatur = false; Invalidate(); }
                zuletzt = e.Location;
            }
            base.OnMouseMove(e);
        }
    }
}
