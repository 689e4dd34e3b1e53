/*
 * Runs Dienstkern either as the Windows service or in the foreground. Starte protects the data
 * folder, opens the log and hands control to ServiceBase.Run, which blocks until the service
 * stops. OnStart creates and starts a new kernel and OnStop stops and releases it. Session changes
 * are passed on only while a kernel exists. Konsole starts the same kernel outside the service
 * manager and stops it once the message box is confirmed.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WinTorravo
{
    /// <summary>
    /// Der Windows-Dienst „Win-TorraVo Dienst". Er führt den Dienstkern aus und meldet
    /// ihm Anmeldung und Entsperren einer Sitzung.
    /// </summary>
    internal class Dienst : ServiceBase
    {
        public const string DIENSTNAME  = "WinTorraVo";
        public const string ANZEIGENAME = "Win-TorraVo Dienst";

        private Dienstkern kern;

        public Dienst()
        {
            ServiceName         = DIENSTNAME;
            CanStop             = true;
            CanPauseAndContinue = false;
            CanShutdown         = false;
            // Without this flag, OnSessionChange would not be called.
            CanHandleSessionChangeEvent = true;   // Windows meldet Anmeldung und Entsperren
            AutoLog             = false;
        }

        protected override void OnStart(string[] args)
        {
            kern = new Dienstkern();
            kern.Start();
        }

        protected override void OnStop()
        {
            // Setting kern to null makes any later session events be ignored.
            if (kern != null) { kern.Stop(); kern = null; }
        }

        protected override void OnSessionChange(SessionChangeDescription c)
        {
            if (kern == null) return;
            // A logon calls Anmeldung and then Entsperrt. An unlock or a console connect calls
            // only Entsperrt.
            bool anmeldung = c.Reason == SessionChangeReason.SessionLogon;
            if (anmeldung) kern.Anmeldung(c.SessionId);
            if (anmeldung || c.Reason == SessionChangeReason.SessionUnlock ||
                c.Reason == SessionChangeReason.ConsoleConnect)
                kern.Entsperrt(c.SessionId);
        }

        /// <summary>Das Protokoll des Dienstes: <c>logs\dienst.log</c> im Datenordner.</summary>
        public static string Protokollpfad
        { get { return Path.Combine(Path.Combine(Konfig.Ordner, "logs"), "dienst.log"); } }

        /// <summary>Start aus der Dienstliste. Ist der Datenordner nicht zu schützen,
        /// wird ins temporäre Verzeichnis protokolliert.</summary>
        public static int Starte(Aufruf a)
        {
            string fehler = "";
            // If protecting the folders fails, the log goes to a temporary file. The error is
            // written once the log is open.
            try { Ordnerschutz.Wurzel(); Ordnerschutz.Unterordner(Path.GetDirectoryName(Protokollpfad)); }
            catch (Exception ex) { fehler = ex.Message; }
            Protokoll.Oeffne(fehler.Length == 0 ? Protokollpfad
                : Path.Combine(Path.GetTempPath(), "win-torravo-dienst.log"));
            Protokoll.Info("Dienst startet, Version " + Programm.Version);
            if (fehler.Length > 0) Protokoll.Warn("Datenordner nicht geschützt: " + fehler);
            // Blocks until the service is stopped, so 0 is returned only at shutdown.
            System.ServiceProcess.ServiceBase.Run(new Dienst());
            return 0;
        }

        // ---------------- Konsole: der Dienstkern im Vordergrund, bis OK gedrückt wird
        public static int Konsole(Aufruf a)
        {
            string datei = Path.Combine(Path.Combine(Konfig.Ordner, "logs"), "dienst-konsole.log");
            // Falls back to the temporary folder when the log file under the data folder cannot be
            // opened for writing.
            if (!Beschreibbar(datei)) datei = Path.Combine(Path.GetTempPath(), "win-torravo-dienst-konsole.log");
            Protokoll.Oeffne(datei);
            Protokoll.Info("Dienst im Vordergrund, Version " + Programm.Version);
            var kern = new Dienstkern();
            // If start fails, an error box is shown and the method returns 1 without calling Stop.
            try { kern.Start(); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, ANZEIGENAME,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); return 1; }
            System.Windows.Forms.MessageBox.Show("Der Dienst läuft im Vordergrund (Pipe Win-TorraVo).\n" +
                "Protokoll: " + Protokoll.Pfad + "\n\nOK beendet ihn.", ANZEIGENAME,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            kern.Stop();
            return 0;
        }

        private static bool Beschreibbar(string datei)
        {
            // Creates the folder and opens the file for appending, which creates it if missing.
            // Any exception means it is not writable.
            try { Directory.CreateDirectory(Path.GetDirectoryName(datei)); using (new FileStream(datei, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)){} return true; }
            catch { return false; }
        }
    }
}
