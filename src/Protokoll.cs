/*
 * Writes timestamped lines to one log file. A single lock covers both the choice of file and every
 * write, so lines from several threads never interleave. Until Oeffne is called, lines go to a
 * file in the temp folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace WinTorravo
{
    /// <summary>Das Protokoll: eine Zeile mit Zeitstempel je Eintrag, aus mehreren Threads.</summary>
    public static class Protokoll
    {
        private static readonly object sperre = new object();
        // bis Oeffne die Datei des Prozesses wählt
        private static string pfad = Path.Combine(Path.GetTempPath(), "win-torravo.log");

        /// <summary>Einzelheiten nur mit -ausfuehrlich.</summary>
        public static bool Ausfuehrlich;

        public static string Pfad { get { return pfad; } }

        public static void Oeffne(string datei)
        {
            // Only the path swap is locked, so a write that is already running finishes in the old
            // file.
            lock (sperre) pfad = datei;
            try { Directory.CreateDirectory(Path.GetDirectoryName(datei)); }
            catch { }
        }

        public static void Info(string text) { Schreibe("INFO", text); }
        public static void Warn(string text) { Schreibe("WARN", text); }
        public static void Einzelheit(string text) { if (Ausfuehrlich) Schreibe("DETAIL", text); }
        public static void Fehler(string wo, Exception e) { Schreibe("FEHLER", wo + ": " + e); }

        private static void Schreibe(string art, string text)
        {
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " " + art + " " + text + Environment.NewLine;
            lock (sperre)
            {
                // A failed write drops only that line; the next call tries again.
                try { File.AppendAllText(pfad, zeile, Encoding.UTF8); }
                catch { /* ohne Protokoll weiter */ }
            }
        }
    }
}
