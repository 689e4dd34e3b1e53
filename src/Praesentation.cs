using System;
using System.Diagnostics;
using System.IO;

namespace WinTorravo
{
    // Der Präsentationsmodus von Windows: Abfrage des Zustands und Umschalten
    // über das Systemprogramm PresentationSettings.exe.
    internal static class Praesentation
    {
        /// <summary>
        /// Value of QUNS_PRESENTATION_MODE in the shell's QUERY_USER_NOTIFICATION_STATE
        /// enumeration.
        /// </summary>
        const int QUNS_PRESENTATION_MODE = 4;

        public static string Programm
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "PresentationSettings.exe"); }
        }

        // Ob das Systemprogramm auf diesem Rechner vorhanden ist.
        public static bool Vorhanden
        {
            get { try { return File.Exists(Programm); } catch { return false; } }
        }

        public static bool An()
        {
            try
            {
                int zustand;
                // Only S_OK (0) together with that state counts as on. A failing HRESULT or an
                // exception reads as off.
                return Win32.SHQueryUserNotificationState(out zustand) == 0 && zustand == QUNS_PRESENTATION_MODE;
            }
            catch { return false; }
        }

        // Startet das Systemprogramm mit /start bzw. /stop und wartet höchstens
        // fünf Sekunden. Liefert bei Erfolg einen Leerstring, sonst die Fehlermeldung.
        public static string Schalte(bool an)
        {
            try
            {
                ProcessStartInfo p = new ProcessStartInfo(Programm, an ? "/start" : "/stop");
                p.UseShellExecute = false;
                p.CreateNoWindow = true;
                using (Process q = Process.Start(p))
                {
                    // The wait simply ends after five seconds and the exit code is not read, so ""
                    // means started, not confirmed.
                    if (q != null) q.WaitForExit(5000);
                }
                return "";
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
