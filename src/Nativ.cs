using System;
using System.Drawing;

namespace WinTorravo
{
    /// <summary>Was Fenster von Windows selbst übernehmen.</summary>
    internal static class Nativ
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;

        /// <summary>Die Titelleiste hell oder dunkel, in der Farbe der Fläche, mit dem Rand
        /// des Themas. Ältere Windows kennen die Attribute nicht: dann bleibt sie, wie sie ist.</summary>
        public static void Titelleiste(IntPtr hwnd, bool dunkel, Color grund, Color rand)
        {
            try
            {
                int an = dunkel ? 1 : 0;
                Win32.DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref an, 4);
                int titel = ColorTranslator.ToWin32(grund);
                Win32.DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref titel, 4);
                int rahmen = ColorTranslator.ToWin32(rand);
                Win32.DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref rahmen, 4);
            }
            catch { /* ältere Systeme: ignorieren */ }
        }
    }
}
