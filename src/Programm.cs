using System;
using System.Globalization;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WinTorravo
{
    // Einstieg: dieselbe Exe ist Tray, Dienst, Installer und Update-Prüfer.
    public static class Programm
    {
        // Der Aufruf dieses Prozesses, für die Teile, die seine Schalter lesen.
        internal static Aufruf Aufruf = new Aufruf();

        public static string Version
        { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(4); } }

        public static string VersionKurz
        { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

        [STAThread]
        static int Main(string[] args)
        {
            Aufruf a = Aufruf = Aufruf.Lies(args);
            Protokoll.Ausfuehrlich = a.Ausfuehrlich;
            switch (a.Modus)
            {
                case "einstellungen-erhoeht":
                    return Einstellungen.Erhoeht();
                default:
                    return 0;
            }
        }
    }

    // Der Aufruf des Programms mit seinen Schaltern, an einer Stelle gelesen.
    public class Aufruf
    {
        public string Modus = "tray";
        public string Farbschema = "";
        public string Sprache = "";
        public string Bild = "";
        public int Reiter = -1;
        public string Bericht = "";
        public string Datei = "";
        public DateTime Zuletzt = DateTime.MinValue;
        public string Befehl = "";
        public bool Sofort = true;
        // Skalierung der Bedienoberfläche als Faktor auf die Ursprungsgröße,
        // höchstens GROESSTE_SKALIERUNG; ein echter Bruch verkleinert.
        public const double GROESSTE_SKALIERUNG = 5;
        public double Skalierung;
        public bool Still;
        public bool Ausfuehrlich;
        public bool Menue;
        public bool EinstellungenBild;
        public bool InfoBild;
        public bool DiagnoseBild;
        public bool Klappwahl;
        public int Meldung;
        public int Ring;

        public static Aufruf Lies(string[] args)
        {
            Aufruf a = new Aufruf();
            for (int i = 0; i < args.Length; i++)
            {
                string s = args[i].ToLowerInvariant().TrimStart('/');
                bool mw = i + 1 < args.Length;
                if (s == "-dienst" || s == "-konsole" || s == "-einrichten" || s == "-entfernen"
                    || s == "-beenden" || s == "-autostart" || s == "-autostart-weg" || s == "-starten")
                    a.Modus = s.Substring(1);
                // -sofort 0/1
                else if (s == "-sofort" && mw) { a.Sofort = args[++i].Trim() == "1"; }
                else if (s == "-still") a.Still = true;
                else if (s == "-menue") a.Menue = true;
                else if (s == "-einstellungen") a.EinstellungenBild = true;
                else if (s == "-klappwahl") a.Klappwahl = true;
                else if (s == "-info") a.InfoBild = true;
                else if (s == "-diagnose") a.DiagnoseBild = true;
                else if (s == "-ausfuehrlich") a.Ausfuehrlich = true;
                else if (s == "-bild" && mw) a.Bild = args[++i];
                else if (s == "-bericht" && mw) a.Bericht = args[++i];
                else if (s == "-update-pruefen" && mw) { a.Modus = "update-pruefen"; a.Datei = args[++i]; }
                else if (s == "-erhoeht" && mw) { a.Modus = "erhoeht"; a.Befehl = args[++i]; }
                else if (s == "-einstellungen-erhoeht") { a.Modus = "einstellungen-erhoeht"; }
                else if (s == "-zuletzt" && mw) { DateTime zv; if (DateTime.TryParseExact(args[++i], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out zv)) a.Zuletzt = zv; }
                else if (s == "-ring" && mw) { int rv; if (int.TryParse(args[++i], out rv)) a.Ring = Math.Max(1, Math.Min(100, rv)); }
                else if (s == "-reiter" && mw) { int rv; if (int.TryParse(args[++i], out rv)) a.Reiter = rv; }
                else if (s == "-meldung" && mw) { int mv; if (int.TryParse(args[++i], out mv)) a.Meldung = Math.Max(0, Math.Min(4, mv)); }
                else if (s == "-sprache" && mw) a.Sprache = args[++i].ToLowerInvariant();
                else if (s == "-farbschema" && mw) a.Farbschema = args[++i].ToLowerInvariant();
                else if (s == "-skalierung" && mw) { double sv; if (double.TryParse(args[++i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out sv) && sv > 0 && !double.IsInfinity(sv)) a.Skalierung = Math.Min(sv, GROESSTE_SKALIERUNG); }
            }
            return a;
        }
    }
}
