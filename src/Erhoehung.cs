using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WinTorravo
{
    /// <summary>
    /// Startet diese Exe mit der UAC-Abfrage erneut (-erhoeht &lt;befehl&gt;), wenn kein Dienst da ist,
    /// und übersetzt ihren Ausgangscode in den Text, den der Tray zeigt.
    /// </summary>
    internal static class Erhoehung
    {
        // Ausgangscodes von -erhoeht
        public const int OK = 0, FEHLER = 1, UNBEKANNT = 2, NEUSTART = 3, FEHLT = 4, VERWEIGERT = 5;
        // Codes von Starte, wenn der erhöhte Prozess nicht lief oder nicht zu Ende kam
        public const int NICHT_GESTARTET = -1, ABGEBROCHEN = -2, ZEIT = -3, WARTEN = -4;

        /// <summary>Das Protokoll des erhöhten Prozesses, im temporären Ordner.</summary>
        public static string Protokollpfad
        { get { return Path.Combine(Path.GetTempPath(), "win-torravo-erhoeht.log"); } }

        public static int Starte(string argumente, IntPtr fenster, int ms, out string grund)
        {
            grund = "";
            ProcessStartInfo si = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, argumente);
            si.Verb = "runas";
            si.UseShellExecute = true;
            // Nur mit ErrorDialog gehört die UAC-Abfrage dem Fenster.
            si.ErrorDialog = fenster != IntPtr.Zero;
            si.ErrorDialogParentHandle = fenster;
            Process p;
            try { p = Process.Start(si); }
            catch (Win32Exception e)
            {
                grund = e.Message;
                return e.NativeErrorCode == 1223 ? ABGEBROCHEN : NICHT_GESTARTET; //1223 = ERROR_CANCELLED
            }
            catch (Exception e) { grund = e.Message; return NICHT_GESTARTET; }
            if (p == null) { grund = "Kein Prozess gestartet"; return NICHT_GESTARTET; }
            using (p)
            {
                try
                {
                    if (!p.WaitForExit(ms)) { grund = "nach " + (ms / 1000) + " s"; return ZEIT; }
                    return p.ExitCode;
                }
                catch (Exception e) { grund = e.Message; return WARTEN; }
            }
        }

        // Der Ausgangscode zum Ergebnis von Touch.Schalte und Verwaltung.IntuneSyncSystem.
        public static int Code(string fehler)
        {
            switch (fehler)
            {
                case "": return OK;
                case "Neustart nötig": return NEUSTART;
                case "Touch-Display nicht vorhanden":
                case "Keine Intune-Registrierung gefunden": return FEHLT;
                case "Zugriff verweigert (Administratorrechte nötig)": return VERWEIGERT;
                default: return FEHLER;
            }
        }

        // Der Schlüssel der Sprache zum Code, leer bei Erfolg. was: "touch" oder "intune".
        public static string Grund(int code, string was, string grund)
        {
            switch (code)
            {
                case OK: return "";
                case NEUSTART: return "Neustart nötig";
                case FEHLT: return was == "intune" ? "Keine Intune-Registrierung gefunden" : "Touch-Display nicht vorhanden";
                case VERWEIGERT: return "Zugriff verweigert (Administratorrechte nötig)";
                case ABGEBROCHEN: return "Abgebrochen";
                case ZEIT: return "Zeitüberschreitung";
                case NICHT_GESTARTET:
                case WARTEN: return string.IsNullOrEmpty(grund) ? "Unbekannter Fehler" : grund;
                default: return Sprache.T("Fehlgeschlagen, Einzelheiten in {0}", Protokollpfad);
            }
        }
    }
}
