using System;
using System.IO;

namespace WinTorravo
{
    // Wacht auf config.json im Programmdatenordner; Abholen() meldet eine Änderung einmal.
    public class Konfigwache : IDisposable
    {
        FileSystemWatcher wache;
        volatile bool geaendert;

        public Konfigwache()
        {
            try
            {
                // Nur config.json im Konfigurationsordner beobachten; fehlt der Ordner, gibt es keine Wache.
                string ziel = Konfig.Ordner;
                // A folder that is created later is not watched. In that case Abholen always
                // returns false.
                if (!Directory.Exists(ziel)) return;
                wache = new FileSystemWatcher(ziel, "config.json");
                wache.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                // Events arrive on worker threads, so the flag is volatile. Several events from
                // one save collapse into a single report.
                FileSystemEventHandler d = delegate { geaendert = true; };
                wache.Changed += d;
                wache.Created += d;
                wache.Deleted += d;
                // Renamed needs its own handler because RenamedEventHandler has a different type.
                // The final move in Schreibe arrives here.
                wache.Renamed += delegate { geaendert = true; };
                wache.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Protokoll.Warn("Konfigwache: " + e.Message);
                wache = null;
            }
        }

        // Meldet eine Änderung seit dem letzten Abholen und setzt die Marke zurück.
        public bool Abholen()
        {
            if (!geaendert) return false;
            geaendert = false;
            return true;
        }

        /// <summary>
        /// Dispose may be called more than once.
        /// </summary>
        public void Dispose()
        {
            if (wache != null)
            {
                try { wache.Dispose(); }
                catch { }
                wache = null;
            }
        }
    }
}
