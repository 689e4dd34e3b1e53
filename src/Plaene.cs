using System;

namespace WinTorravo
{
    // Eine Zeile des Gerätereiters, wie Flyout sie aufbaut.
    internal class Reihe
    {
        public Reihe(string schluessel, string beschriftung, string wert)
        {
            Schluessel = schluessel;
            Beschriftung = beschriftung;
            Wert = wert;
        }

        public string Schluessel { get; private set; }
        public string Beschriftung { get; private set; }
        public string Wert { get; set; }
        // für die Zwischenablage; null: der Wert selbst
        public string Kopie { get; set; }
        public bool Kopierbar { get; set; } = true;
        public string Tipp { get; set; } = "";
        public bool Warn { get; set; }
        // Balken in Prozent, -1 ohne
        public int Anteil { get; set; } = -1;
        public string Bild { get; set; } = "";
    }

    // Eine Schalterkachel des Aktionenreiters.
    internal class Kachelplan
    {
        public string Schluessel { get; set; } = "";
        public string Titel { get; set; } = "";
        public string Bild { get; set; } = "";
        public string Zustand { get; set; } = "";
        public bool An { get; set; }
        public bool Aktiv { get; set; }
        public bool Schild { get; set; }
        // von der Konfiguration verboten
        public bool Weg { get; set; }
    }

    // Eine Aktionskachel; gesperrt, solange ein Grund dagegen spricht.
    internal class Knopfplan
    {
        public string Schluessel { get; set; } = "";
        public string Text { get; set; } = "";
        public string Bild { get; set; } = "";
        public string Grund { get; set; } = "";
        public int Stufe { get; set; }
        public bool Schild { get; set; }
        public bool Weg { get; set; }
        public EventHandler Klick { get; set; }
        public bool Aktiv { get { return string.IsNullOrEmpty(Grund); } }
    }
}
