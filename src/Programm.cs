/*
 * Runs one executable in several roles: Main reads the arguments once into an Aufruf, keeps it in
 * the static Aufruf field for other code, sets verbose logging from it, and then hands control by
 * Modus to the service, setup, elevated-command, update-check or tray handler. Whatever the
 * handler returns becomes the process exit code. Aufruf.Lies walks the arguments from left to
 * right, so a later mode switch overrides an earlier one. Any mode not listed in the switch,
 * including the default "tray", starts the tray, which a session-wide mutex keeps to one ordinary
 * instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace WinTorravo
{
    // Einstieg: dieselbe Exe ist Tray, Dienst, Installer und Update-Prüfer.
    public static class Programm
    {
        // Der Aufruf dieses Prozesses, für die Teile, die seine Schalter lesen.
        internal static Aufruf Aufruf = new Aufruf();

        /// <summary>
        /// Full four-part assembly version, used in log lines such as the one Erhoeht writes.
        /// </summary>
        public static string Version
        { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(4); } }

        /// <summary>
        /// Same assembly version cut to three parts.
        /// </summary>
        public static string VersionKurz
        { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

        [STAThread]
        static int Main(string[] args)
        {
            // Parsing comes first because every later step, including the logging switch below,
            // reads from this object; the local and the static field refer to the same instance.
            Aufruf a = Aufruf = Aufruf.Lies(args);
            Protokoll.Ausfuehrlich = a.Ausfuehrlich;
            switch (a.Modus)
            {
                case "dienst": return Dienst.Starte(a);
                case "konsole": return Dienst.Konsole(a);
                case "einrichten": return Einrichtung.Einrichten(a);
                case "entfernen": return Einrichtung.Entfernen(a);
                case "beenden": return Einrichtung.Beenden(a);
                case "autostart": return Einrichtung.Autostart(a);
                case "autostart-weg": return Einrichtung.AutostartWeg(a);
                case "starten": return Einrichtung.Starten(a);
                case "erhoeht": return Erhoeht(a);
                case "update-pruefen": return UpdatePruefen(a);
                case "einstellungen-erhoeht": return Einstellungen.Erhoeht();
                default:
                    return TrayStarten(a);
            }
        }

        // Ein Tray je Sitzung; -bild und -bericht enden von selbst und dürfen daneben laufen.
        static int TrayStarten(Aufruf a)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool neu;
            // The Local\ prefix scopes the mutex to the current logon session. neu is false when
            // another process already created it; the using block keeps the mutex held for as long
            // as Application.Run is blocking below.
            using (Mutex einer = new Mutex(true, @"Local\Win-TorraVo.Tray", out neu))
            {
                // A second instance quits quietly with exit code 0, unless it was given -bild or
                // -bericht.
                if (!neu && a.Bild.Length == 0 && a.Bericht.Length == 0) return 0;
                try
                {
                    using (Tray t = new Tray(a)) Application.Run(t);
                }
                catch (Exception e)
                {
                    Protokoll.Fehler("Tray", e);
                    // With -still the error only goes to the log and is not shown in a message
                    // box.
                    if (!a.Still) MessageBox.Show(e.Message, "Win-TorraVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
            return 0;
        }

        // -erhoeht <befehl>: was der Tray ohne Dienst über die UAC-Abfrage ausführt.
        // Der Ausgangscode ist der, den Erhoehung.Grund erklärt.
        internal static int Erhoeht(Aufruf a)
        {
            // The log is opened before anything is written, so the Info and Warn lines of this run
            // go to Erhoehung.Protokollpfad.
            Protokoll.Oeffne(Erhoehung.Protokollpfad);
            Protokoll.Info("Erhöht: " + a.Befehl + ", Version " + Version);
            string fehler;
            // wie im Dienst: nur, was Konfiguration und Lizenzstufe freigeben
            Konfig k = Konfig.Lies();
            switch (a.Befehl)
            {
                case "touch-ein":
                case "touch-aus":
                    // If the switch is off in the configuration, or the licence tier does not
                    // allow it, the fixed text counts as the error and nothing is switched;
                    // otherwise the command text alone picks on or off.
                    fehler = k.Touch == Schalter.Aus || !k.Darf("touch") ? "nicht freigeschaltet" : Touch.Schalte(a.Befehl == "touch-ein");
                    break;
                case "intune-sync":
                    fehler = k.Intune == Schalter.Aus || !k.Darf("intune") ? "nicht freigeschaltet" : Verwaltung.IntuneSyncSystem();
                    break;
                default:
                    Protokoll.Warn("Unbekannter Befehl: " + a.Befehl);
                    // An unknown command returns here, before Erhoehung.Code, so it never reaches
                    // the final log line.
                    return Erhoehung.UNBEKANNT;
            }
            int code = Erhoehung.Code(fehler);
            // An empty error text is logged as "ok".
            Protokoll.Info(a.Befehl + ": " + (fehler.Length > 0 ? fehler : "ok") + ", Exitcode " + code);
            return code;
        }

        // Ausgangscodes von -update-pruefen: die Entscheidung, 4 abgelehnt, 5 Datei nicht lesbar.
        internal static readonly string[] ENTSCHEIDUNGEN = { "aktuell", "neuer", "ring", "veraltet" };

        // -update-pruefen <datei> [-zuletzt <zeit>] [-ring <1..100>]: prüft ein Manifest wie der Dienst.
        internal static int UpdatePruefen(Aufruf a)
        {
            // This mode writes its own log file in the temp folder, apart from the tray and
            // service logs.
            Protokoll.Oeffne(Path.Combine(Path.GetTempPath(), "win-torravo-update-pruefen.log"));
            string text = null, fehler = "", antwort;
            int code;
            // On a read failure, text stays null and fehler keeps the exception message for the
            // output.
            try { text = File.ReadAllText(a.Datei, Encoding.UTF8); }
            catch (Exception e) { fehler = e.Message; }
            if (text == null) { antwort = "nicht lesbar: " + fehler; code = 5; }
            else
            {
                // A -ring value from the command line is already clamped to 1..100; 0 means none
                // was given, and the ring then comes from Manifest.Ring().
                int ring = a.Ring > 0 ? a.Ring : Manifest.Ring();
                Manifest m;
                // In the same way, DateTime.MinValue means -zuletzt was absent, and the stored
                // time from Aktualisierung.Zuletzt() is used.
                string entscheidung = Aktualisierung.Entscheide(text, a.Zuletzt > DateTime.MinValue ? a.Zuletzt : Aktualisierung.Zuletzt(), ring, out m, out fehler);
                // A null manifest means it was rejected; the decision string is ignored and the
                // exit code is 4.
                if (m == null) { antwort = "abgelehnt: " + fehler; code = 4; }
                else
                {
                    antwort = entscheidung + " " + Manifest.Text4(m.Version) + " (Ring " + ring + ", Rollout " + m.RolloutProzent + " %)";
                    // The exit code is the decision's position in ENTSCHEIDUNGEN, so "ring" gives
                    // 2. A string not in the list would give -1.
                    code = Array.IndexOf(ENTSCHEIDUNGEN, entscheidung);
                }
            }
            // The same answer line goes to the console and to the log.
            Console.WriteLine(antwort);
            Protokoll.Info("Update prüfen " + a.Datei + ": " + antwort + ", Exitcode " + code);
            return code;
        }
    }

    // Der Aufruf des Programms mit seinen Schaltern, an einer Stelle gelesen.
    public class Aufruf
    {
        /// <summary>
        /// Any mode without a case in Main, this default included, starts the tray.
        /// </summary>
        public string Modus = "tray";
        public string Farbschema = "";
        public string Sprache = "";
        public string Bild = "";
        /// <summary>
        /// -1 means no -reiter was given.
        /// </summary>
        public int Reiter = -1;
        public string Bericht = "";
        public string Datei = "";
        public DateTime Zuletzt = DateTime.MinValue;
        public string Befehl = "";
        /// <summary>
        /// Only the exact value "1" after -sofort keeps this true; any other value sets it false.
        /// </summary>
        public bool Sofort = true;
        // Skalierung der Bedienoberfläche als Faktor auf die Ursprungsgröße,
        // höchstens GROESSTE_SKALIERUNG; ein echter Bruch verkleinert.
        public const double GROESSTE_SKALIERUNG = 5;
        /// <summary>
        /// 0 means no valid -skalierung was given.
        /// </summary>
        public double Skalierung;
        public bool Still;
        public bool Ausfuehrlich;
        public bool Menue;
        public bool EinstellungenBild;
        public bool InfoBild;
        public bool DiagnoseBild;
        public bool Klappwahl;
        /// <summary>
        /// Clamped to 0..4 when parsed.
        /// </summary>
        public int Meldung;
        /// <summary>
        /// 0 means not given; a given value is clamped to 1..100, so 250 becomes 100 and 0 becomes
        /// 1.
        /// </summary>
        public int Ring;

        /// <summary>
        /// Unknown arguments are skipped without error. A switch that takes a value consumes the
        /// next argument even when that value fails to parse, and the field then keeps its default.
        /// </summary>
        public static Aufruf Lies(string[] args)
        {
            Aufruf a = new Aufruf();
            // The i is advanced inside the loop (args[++i]) whenever a value is taken, so a value
            // such as "-dienst" given after -bild is never read as a switch.
            for (int i = 0; i < args.Length; i++)
            {
                // Matching ignores case. Leading slashes are stripped, but the dash is still
                // required, so "/-Still" matches while "/still" does not.
                string s = args[i].ToLowerInvariant().TrimStart('/');
                // A value switch in the last position has no value, so none of its branches
                // matches and it is ignored.
                bool mitWert = i + 1 < args.Length;
                // Substring(1) removes the dash, giving the mode names Main switches on, for
                // example "-autostart-weg" becomes "autostart-weg". -skalierung accepts a comma as
                // the decimal point and caps the value at GROESSTE_SKALIERUNG: "1,5" gives 1.5 and
                // "8" gives 5.
                if (s == "-dienst" || s == "-konsole" || s == "-einrichten" || s == "-entfernen"
                    || s == "-beenden" || s == "-autostart" || s == "-autostart-weg" || s == "-starten")
                    a.Modus = s.Substring(1);
                // -sofort 0/1
                else if (s == "-sofort" && mitWert) { a.Sofort = args[++i].Trim() == "1"; }
                else if (s == "-still") a.Still = true;
                else if (s == "-menue") a.Menue = true;
                else if (s == "-einstellungen") a.EinstellungenBild = true;
                else if (s == "-klappwahl") a.Klappwahl = true;
                else if (s == "-info") a.InfoBild = true;
                else if (s == "-diagnose") a.DiagnoseBild = true;
                else if (s == "-ausfuehrlich") a.Ausfuehrlich = true;
                else if (s == "-bild" && mitWert) a.Bild = args[++i];
                else if (s == "-bericht" && mitWert) a.Bericht = args[++i];
                else if (s == "-update-pruefen" && mitWert) { a.Modus = "update-pruefen"; a.Datei = args[++i]; }
                else if (s == "-erhoeht" && mitWert) { a.Modus = "erhoeht"; a.Befehl = args[++i]; }
                else if (s == "-einstellungen-erhoeht") { a.Modus = "einstellungen-erhoeht"; }
                else if (s == "-zuletzt" && mitWert) { DateTime zv; if (DateTime.TryParseExact(args[++i], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out zv)) a.Zuletzt = zv; }
                else if (s == "-ring" && mitWert) { int rv; if (int.TryParse(args[++i], out rv)) a.Ring = Math.Max(1, Math.Min(100, rv)); }
                else if (s == "-reiter" && mitWert) { int rv; if (int.TryParse(args[++i], out rv)) a.Reiter = rv; }
                else if (s == "-meldung" && mitWert) { int mv; if (int.TryParse(args[++i], out mv)) a.Meldung = Math.Max(0, Math.Min(4, mv)); }
                else if (s == "-sprache" && mitWert) a.Sprache = args[++i].ToLowerInvariant();
                else if (s == "-farbschema" && mitWert) a.Farbschema = args[++i].ToLowerInvariant();
                else if (s == "-skalierung" && mitWert) { double sv; if (double.TryParse(args[++i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out sv) && sv > 0 && !double.IsInfinity(sv)) a.Skalierung = Math.Min(sv, GROESSTE_SKALIERUNG); }
            }
            return a;
        }
    }
}
