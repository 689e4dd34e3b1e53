using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinTorravo
{
    // Die Deckelwache des Trays: Energie sparen nach Minuten mit zugeklapptem Deckel,
    // Weiterlaufen bis zur Akkuschwelle und der Schlafwächter nach dem Aufwachen.
    // Läuft auf dem Thread des Trays; der Takt braucht kein offenes Flyout.
    public class Deckelwache
    {
        const string MERKPFAD = @"Software\IxreTor\Win-TorraVo";

        readonly Func<Konfig> konfig;
        readonly Timer takt = new Timer();
        DateTime ende = DateTime.MinValue;   // Ende des Countdowns, MinValue: keiner
        bool netzteil;
        int externe;        // externe Bildschirme, nur bei offenem Deckel verlässlich gezählt
        string[] bekannt;   // Bildschirme seit dem Zuklappen; ein neuer heißt angedockt

        // Windows zuerst: der Dienst stellt die Deckelaktion bei jeder Anmeldung zurück
        public Deckelmodus Modus { get; private set; } = Deckelmodus.Windows;
        public int Minuten { get; set; }
        public int AkkuSchwelle { get { return konfig().AkkuSchwelle; } }
        public int DeckelZu { get; private set; } = -1;
        public DateTime DeckelSeit { get; private set; }
        public string Letztes { get; private set; } = "";
        public DateTime LetztesZeit { get; private set; } = DateTime.MinValue;
        public bool CountdownLaeuft { get { return ende != DateTime.MinValue; } }
        public TimeSpan CountdownRest
        {
            get { return CountdownLaeuft && ende > DateTime.Now ? ende - DateTime.Now : TimeSpan.Zero; }
        }

        public Deckelwache(Func<Konfig> k)
        {
            konfig = k;
            Minuten = k().DeckelMinuten;
            try
            {
                using (RegistryKey r = Registry.CurrentUser.OpenSubKey(MERKPFAD))
                {
                    object m = r == null ? null : r.GetValue("DeckelMinuten");
                    if (m is int && (int)m >= 1 && (int)m <= 600) Minuten = (int)m;
                }
            }
            catch { }
            takt.Interval = 1000;
            takt.Tick += delegate
            {
                int was = Pruefe(Energie.Lies(DeckelZu),
                                 Array.ConvertAll(Screen.AllScreens, b => b.DeviceName), DateTime.Now);
                if (was == 0) return;
                Protokoll.Info(was == 2 ? "Deckel zu, Akku bei der Schwelle: Ruhezustand" : "Deckel zu: Energie sparen");
                string f = Schlafen(was == 2);
                if (f.Length > 0) Protokoll.Warn("Schlafen: " + f);
            };
        }

        public void SetzeModus(Deckelmodus m)
        {
            Modus = m;
            ende = DateTime.MinValue;
            if (m == Deckelmodus.Windows) takt.Stop();
            else takt.Start();
        }

        public void DeckelEreignis(bool zu)
        {
            int neu = zu ? 1 : 0;
            if (neu == DeckelZu) return;
            DeckelZu = neu;
            DeckelSeit = DateTime.Now;
            bekannt = null;
            if (!zu) Abbrechen("Energie sparen abgebrochen: Deckel geöffnet");
            else if (Modus == Deckelmodus.Verzoegert && !Angedockt())
                ende = DateTime.Now.AddMinutes(Minuten);
        }

        public void NetzteilEreignis(bool netz)
        {
            netzteil = netz;
            if (netz && konfig().NetzteilZaehltAlsDock) Abbrechen("Energie sparen abgebrochen: angedockt");
        }

        // Nach dem Aufwachen zugeklappt und ohne Dock: nach WaechterSekunden wieder schlafen.
        public void Aufgewacht()
        {
            bekannt = null;
            if (Modus != Deckelmodus.Windows && DeckelZu == 1 && !Angedockt())
                ende = DateTime.Now.AddSeconds(konfig().WaechterSekunden);
        }

        // Die Entscheidung des Takts: 0 nichts, 1 Energie sparen, 2 Ruhezustand.
        internal int Pruefe(Energiestand en, string[] bildschirme, DateTime jetzt)
        {
            if (Modus == Deckelmodus.Windows) return 0;
            // Gilt Windows wieder eine Deckelaktion, hat der Dienst sie bei der Anmeldung zurückgestellt
            if (en.ZuklappenAC > 0 || en.ZuklappenDC > 0)
            {
                SetzeModus(Deckelmodus.Windows);
                Melde("Modus nach Anmeldung zurückgesetzt");
                return 0;
            }
            netzteil = en.Netzteil;
            // zugeklappt bleibt der ausgeschaltete eingebaute Bildschirm oft gezählt
            if (DeckelZu != 1) externe = en.ExterneBildschirme;
            else if (bekannt == null) bekannt = bildschirme;
            if (CountdownLaeuft && (netzteil && konfig().NetzteilZaehltAlsDock || bekannt != null
                && Array.Exists(bildschirme, b => Array.IndexOf(bekannt, b) < 0)))
            {
                Abbrechen("Energie sparen abgebrochen: angedockt");
                return 0;
            }
            if (Modus == Deckelmodus.Weiterlaufen && DeckelZu == 1 && en.AkkuDa && !en.Netzteil
                && en.AkkuProzent >= 0 && en.AkkuProzent <= AkkuSchwelle)
            {
                ende = DateTime.MinValue;
                return 2;
            }
            if (!CountdownLaeuft || jetzt < ende) return 0;
            ende = DateTime.MinValue;
            return 1;
        }

        // Energie sparen oder Ruhezustand sofort; "" oder der Grund.
        public string Schlafen(bool ruhezustand)
        {
            ende = DateTime.MinValue;
            if (Energie.SetSuspendState(ruhezustand, false, false)) return "";
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        bool Angedockt() { return externe > 0 || netzteil && konfig().NetzteilZaehltAlsDock; }

        void Abbrechen(string grund)
        {
            if (!CountdownLaeuft) return;
            ende = DateTime.MinValue;
            Melde(grund);
        }

        void Melde(string text)
        {
            Letztes = text;
            LetztesZeit = DateTime.Now;
            Protokoll.Info("Deckelwache: " + text);
        }
    }
}
