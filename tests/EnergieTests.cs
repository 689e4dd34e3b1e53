using System;
using System.IO;
using WinTorravo;
using Xunit;

namespace WinTorravo.Tests
{
    public class EnergieTests
    {
        static readonly string[] EINER = { "DISPLAY1" };
        static readonly string[] ZWEI = { "DISPLAY1", "DISPLAY2" };

        // Akku ohne Netzteil, Windows tut beim Zuklappen nichts (freigegeben)
        static Energiestand Akku(int prozent, bool netz = false)
        {
            return new Energiestand { AkkuDa = true, AkkuProzent = prozent, Netzteil = netz, ZuklappenAC = 0, ZuklappenDC = 0 };
        }

        static Deckelwache Wache(Konfig k, Deckelmodus m)
        {
            var w = new Deckelwache(() => k);
            w.SetzeModus(m);
            return w;
        }

        [Fact]
        public void VerzoegertSchlaeftNachMinutenOhneAufklappenOderDock()
        {
            var k = new Konfig { NetzteilZaehltAlsDock = false };
            Deckelwache w = Wache(k, Deckelmodus.Verzoegert);
            w.DeckelEreignis(true);
            Assert.True(w.CountdownLaeuft);
            Assert.Equal(0, w.Pruefe(Akku(50), EINER, DateTime.Now));
            Assert.Equal(1, w.Pruefe(Akku(50), EINER, DateTime.Now.AddMinutes(w.Minuten)));
            Assert.False(w.CountdownLaeuft);

            w.DeckelEreignis(false);
            Assert.Equal("", w.Letztes);
            w.DeckelEreignis(true);
            w.DeckelEreignis(false);
            Assert.False(w.CountdownLaeuft);
            Assert.Equal("Energie sparen abgebrochen: Deckel geöffnet", w.Letztes);

            // Netzteil zählt hier nicht als Dock, ein neuer Bildschirm schon
            w.DeckelEreignis(true);
            w.NetzteilEreignis(true);
            Assert.Equal(0, w.Pruefe(Akku(50, true), EINER, DateTime.Now));
            Assert.True(w.CountdownLaeuft);
            w.Pruefe(Akku(50, true), ZWEI, DateTime.Now);
            Assert.False(w.CountdownLaeuft);
            Assert.Equal("Energie sparen abgebrochen: angedockt", w.Letztes);
        }

        [Fact]
        public void NetzteilIstDockNurWennEingestellt()
        {
            var k = new Konfig();
            Deckelwache w = Wache(k, Deckelmodus.Verzoegert);
            w.DeckelEreignis(true);
            w.NetzteilEreignis(true);
            Assert.False(w.CountdownLaeuft);
            Assert.Equal("Energie sparen abgebrochen: angedockt", w.Letztes);
            // am Netz zugeklappt beginnt kein Countdown, auch nicht nach dem Aufwachen
            w.DeckelEreignis(false);
            w.DeckelEreignis(true);
            w.Aufgewacht();
            Assert.False(w.CountdownLaeuft);
        }

        [Fact]
        public void WeiterlaufenHaeltBisZurAkkuschwelle()
        {
            var k = new Konfig { AkkuSchwelle = 15, WaechterSekunden = 60 };
            Deckelwache w = Wache(k, Deckelmodus.Weiterlaufen);
            w.DeckelEreignis(true);
            Assert.False(w.CountdownLaeuft);
            Assert.Equal(0, w.Pruefe(Akku(16), EINER, DateTime.Now));
            Assert.Equal(0, w.Pruefe(Akku(10, true), EINER, DateTime.Now));
            Assert.Equal(2, w.Pruefe(Akku(15), EINER, DateTime.Now));
            // Schlafwächter: zugeklappt aufgewacht, nach WaechterSekunden wieder Energie sparen
            w.Aufgewacht();
            Assert.True(w.CountdownLaeuft && w.CountdownRest <= TimeSpan.FromSeconds(60));
            Assert.Equal(1, w.Pruefe(Akku(50), EINER, DateTime.Now.AddSeconds(61)));
            // der Dienst hat die Deckelaktion bei der Anmeldung zurückgestellt
            w.Pruefe(new Energiestand { ZuklappenAC = 1, ZuklappenDC = 1 }, EINER, DateTime.Now);
            Assert.Equal(Deckelmodus.Windows, w.Modus);
            Assert.Equal("Modus nach Anmeldung zurückgesetzt", w.Letztes);
        }

        [Fact]
        public void WindowsModusTutNichts()
        {
            Deckelwache w = Wache(new Konfig(), Deckelmodus.Windows);
            w.DeckelEreignis(true);
            w.Aufgewacht();
            Assert.False(w.CountdownLaeuft);
            Assert.Equal(0, w.Pruefe(Akku(1), EINER, DateTime.Now.AddDays(1)));
            Assert.Equal(1, w.DeckelZu);
        }

        [Fact]
        public void EnergieLiestUndStelltDieDeckelaktionZurueck()
        {
            string zustand = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("WINTORRAVO_STUB_ZUSTAND", zustand);
            try
            {
                Assert.Equal("Nichts unternehmen", Energie.Aktionstext(0));
                Assert.Equal("Herunterfahren", Energie.Aktionstext(3));
                Assert.Equal("Unbekannt", Energie.Aktionstext(7));
                Energiestand e = Energie.Lies(0);
                Assert.True(e.AkkuDa && e.Netzteil && e.DeckelDa && e.Ruhezustand);
                Sprache.Setze("de", null);
                Assert.Equal("80 % · Netzbetrieb", Aktionen.Akkutext(e));
                Assert.Equal("Energie sparen", Aktionen.Zuklapptext(e));
                Assert.Equal("Energiesparmodus: 30 Min. (Netz) · 15 Min. (Akku)", Aktionen.Schematext(e));

                Assert.Equal("", Energie.DeckelFreigeben());
                Assert.Equal("", Energie.DeckelFreigeben());   // die erste Erinnerung bleibt
                Assert.Equal("Nichts unternehmen", Aktionen.Zuklapptext(Energie.Lies(-1)));
                Assert.Equal("", Energie.DeckelZuruecksetzen());
                e = Energie.Lies(-1);
                Assert.Equal(new[] { 1, 1 }, new[] { e.ZuklappenAC, e.ZuklappenDC });
                Assert.Equal("", Energie.DeckelZuruecksetzen());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINTORRAVO_STUB_ZUSTAND", null);
                File.Delete(zustand);
            }
        }
    }
}
