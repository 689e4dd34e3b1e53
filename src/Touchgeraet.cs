/*
 * Plain data for one touch device: active and disabled flags, plus an identifier and a name that
 * default to empty.
 */
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace WinTorravo
{
    /// <summary>
    /// Ein angeschlossenes Touch-Gerät.
    /// </summary>
    public class Touchgeraet
    {
        public bool Aktiv;
        public string Kennung = "";
        public string Name = "";
        public bool Deaktiviert;
    }
}
