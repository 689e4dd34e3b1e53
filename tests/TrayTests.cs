/*
 * Runs the tray and its flyout end to end. The config fragment is written to the real config path
 * before each start and restored in Dispose. Helpers start a tray from a JSON fragment, pump the
 * message loop while polling a condition, and walk the control tree. They shut the tray down only
 * after the flyout's collector has stopped. Tests then act like a user: toggling tiles, clicking
 * actions, opening the menu and dialogs, and checking flyout messages, the clipboard, the stub
 * device state and files. Private members are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenlaLia;


namespace WinTorravo.Tests
{
    // Tray und Flyout, wie Main sie zusammensetzt, mit config.json an ihrem Ort (Konfig.Pfad).
    // Die Support-Info-Ansicht bleibt aus, sie prüft Gateway und Internet; alles nur über Loopback.
    public class TrayTests : IDisposable
    {
        /// <summary>
        /// Appended to every config here so the phone view stays off.
        /// </summary>
        const string OHNE_TELEFON = "\"phoneView\": { \"enabled\": false }";
        readonly string alt;

        public TrayTests()
        {
            Directory.CreateDirectory(Konfig.Ordner);
            // The current config, if any, is kept for Dispose. Without one, the test file is
            // deleted afterwards.
            alt = File.Exists(Konfig.Pfad) ? File.ReadAllText(Konfig.Pfad) : null;
        }

        public void Dispose()
        {
            if (alt != null) File.WriteAllText(Konfig.Pfad, alt);
            else File.Delete(Konfig.Pfad);
        }

        /// <summary>
        /// Wraps the fragment in braces, so callers pass comma-separated members without outer
        /// braces.
        /// </summary>
        static void Schreibe(string json) { File.WriteAllText(Konfig.Pfad, "{ " + json + " }"); }

        static Tray Starte(string json, params string[] schalter)
        {
            Schreibe(json);
            // -sprache de fixes the language so the German labels asserted below match. Extra
            // switches follow it.
            return new Tray(Aufruf.Lies(new[] { "-sprache", "de" }.Concat(schalter).ToArray()));
        }

        /// <summary>
        /// Pumps messages with DoEvents so the tray's UI work runs on this thread. Returns true as
        /// soon as the condition holds, and checks once more at the deadline.
        /// </summary>
        static bool Warte(Func<bool> bis, int ms = 20000)
        {
            DateTime ende = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < ende)
            {
                Application.DoEvents();
                if (bis()) return true;
                Thread.Sleep(20);
            }
            return bis();
        }

        /// <summary>
        /// Depth-first, yielding each control before its children, so every descendant is visited.
        /// </summary>
        static IEnumerable<Control> Alle(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control u in Alle(k)) yield return u;
            }
        }

        static Flyout Offen()
        {
            // Waits for a visible flyout and returns the first one found.
            Assert.True(Warte(() => Application.OpenForms.OfType<Flyout>().Any(f => f.Visible)));
            return Application.OpenForms.OfType<Flyout>().First(f => f.Visible);
        }

        static void Klick(Control c)
        {
            // OnClick is protected, so it is invoked through reflection to raise Click as a mouse
            // click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        // beenden, wenn das Flyout nicht mehr sammelt (der Sammler fragt die Pipe des Dienstes)
        static void Ende(Tray t)
        {
            // Reads the private flyout and its collector. The wait is capped at 10 seconds, and
            // the thread is exited even if collecting has not finished.
            const BindingFlags FELD = BindingFlags.NonPublic | BindingFlags.Instance;
            object f = typeof(Tray).GetField("flyout", FELD).GetValue(t);
            Sammler s = (Sammler)typeof(Flyout).GetField("sammler", FELD).GetValue(f);
            Warte(() => !s.Laeuft, 10000);
            t.ExitThread();
        }

        static bool Gemeldet(Flyout f, string teil)
        {
            // Searches every Hinweis below the flyout, treating a null text as empty.
            return Alle(f).OfType<Hinweis>().Any(h => (h.Text ?? "").Contains(teil));
        }

        [Fact]
        public void GeraetereiterFolgtDerKonfigurationUndIhrerAenderung()
        {
            // Intune hält seine Zeiten in UTC (…Z), die Zeile zeigt sie in Ortszeit
            string tz = Environment.GetEnvironmentVariable("TZ");
            // Fixes the time zone and clears the cache so ToLocalTime uses it. Both are restored
            // in finally.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            const string REG = "{0a1b2c3d-0000-4000-8000-000000000016}";
            // Enrollment keys are created under a made-up id. The last-success time is written in
            // UTC in the form yyyyMMddTHHmmssZ.
            DateTime erfolg = new DateTime(2026, 12, 1, 21, 5, 0, DateTimeKind.Utc);
            using (RegistryKey e = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Enrollments\" + REG))
            {
                e.SetValue("ProviderID", "MS DM Server");
                e.SetValue("EnrollmentState", 1, RegistryValueKind.DWord);
            }
            using (RegistryKey c = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Provisioning\OMADM\Accounts\" + REG + @"\Protected\ConnInfo"))
                c.SetValue("ServerLastSuccessTime", erfolg.ToString("yyyyMMdd'T'HHmmss'Z'"));
            // -reiter 0 opens the device tab.
            Tray t = Starte(OHNE_TELEFON, "-reiter", "0");
            try
            {
                Flyout f = Offen();
                Func<string, Infozeile> zeile = text => Alle(f).OfType<Infozeile>().FirstOrDefault(z => z.Text == text);
                // Rows only appear once the collector has filled them, so the test waits for both.
                Assert.True(Warte(() => zeile("Seriennummer") != null && zeile("Intune") != null));
                Assert.Equal(Environment.MachineName, zeile("Gerätename").Wert);
                // The row must show the UTC time converted to local time and formatted by
                // Zeitkurz.
                Assert.Equal("Zuletzt erfolgreich " + Aktionen.Zeitkurz(erfolg.ToLocalTime()), zeile("Intune").Wert);
                // Konfigwache: die geänderte Datei blendet die Zeile aus; der Neuaufbau gibt alle alten Elemente frei
                Control[] vorher = f.Controls.Cast<Control>().ToArray();
                // Turning off info.serial must make the flyout rebuild without the serial row
                // while the other rows stay.
                Schreibe("\"info\": { \"serial\": false }, " + OHNE_TELEFON);
                Assert.True(Warte(() => zeile("Seriennummer") == null));
                Assert.NotNull(zeile("Gerätename"));
                // Every control from the first build must be disposed after the rebuild.
                Assert.All(vorher, c => Assert.True(c.IsDisposed));
            }
            finally
            {
                Ende(t);
                // Passing false means a key that is already gone does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Enrollments\" + REG, false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Provisioning\OMADM\Accounts\" + REG, false);
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void TouchkachelSchaltetDasGeraetUeberDieErhoehung()
        {
            // The registered tier with the touch toggle on makes the tile usable. -reiter 1 opens
            // the tab with the tiles.
            Tray t = Starte("\"license\": { \"edition\": \"registered\" }, \"toggles\": { \"touch\": { \"enabled\": \"on\" } }, "
                + OHNE_TELEFON, "-reiter", "1");
            try
            {
                Flyout f = Offen();
                Kachel k = null;
                // The test waits for an enabled tile titled Touch-Display before using it.
                Assert.True(Warte(() => (k = Alle(f).OfType<Kachel>().FirstOrDefault(x => x.Titel == "Touch-Display" && x.Enabled)) != null));
                bool vorher = Touch.Finde().Aktiv;
                // Switching goes through elevation, hence the 60-second wait. The flyout must then
                // report the new state.
                k.Schalter.Umschalten();
                Assert.True(Warte(() => Touch.Finde().Aktiv != vorher, 60000));
                Assert.True(Warte(() => Gemeldet(f, "Touch-Display: " + (vorher ? "Aus" : "Ein"))));
                // Toggling back restores the starting state.
                k.Schalter.Umschalten();
                Assert.True(Warte(() => Touch.Finde().Aktiv == vorher, 60000));
            }
            finally { Ende(t); }
        }

        [Fact]
        public void PraesentationskachelSchaltetDenModusEinUndAus()
        {
            // Puts the stub programs on PATH and turns presentation mode off before the tray
            // starts.
            Stellvertreter.Programme();
            Assert.Equal("", Praesentation.Schalte(false));
            Tray t = Starte("\"license\": { \"edition\": \"registered\" }, \"toggles\": { \"presentationMode\": { \"enabled\": true } }, "
                + OHNE_TELEFON, "-reiter", "1");
            try
            {
                Flyout f = Offen();
                Kachel k = null;
                Assert.True(Warte(() => (k = Alle(f).OfType<Kachel>().FirstOrDefault(x => x.Titel == "Präsentationsmodus" && x.Enabled)) != null));
                k.Schalter.Umschalten();
                // Each toggle must both report in the flyout and change the mode that
                // Praesentation.An reads.
                Assert.True(Warte(() => Gemeldet(f, "Präsentationsmodus: Ein")));
                Assert.True(Praesentation.An());
                k.Schalter.Umschalten();
                Assert.True(Warte(() => Gemeldet(f, "Präsentationsmodus: Aus")));
                Assert.False(Praesentation.An());
            }
            finally { Ende(t); }
        }

        [Fact]
        public void VerweiskachelFuelltDieVorlageUndWeistFileAb()
        {
            // Fuelle replaces known placeholders with URL-encoded values, so the space becomes %20
            // and the slash %2F. Unknown placeholders such as {nix} are left as they are.
            Stand s = new Stand { Geraet = new Geraetedaten { Rechnername = "PC 7", Seriennummer = "S/1" } };
            Assert.Equal("https://t.test/neu?h=PC%207&s=S%2F1&x={nix}",
                Aktionen.Fuelle("https://t.test/neu?h={hostname}&s={serial}&x={nix}", s));

            // The ticket URL uses the file scheme, which the action must refuse.
            Tray t = Starte("\"license\": { \"edition\": \"registered\" }, \"support\": { \"ticketUrl\": \"file:///tmp/{hostname}.sh\" }, " + OHNE_TELEFON, "-reiter", "1");
            try
            {
                Flyout f = Offen();
                Control ticket = null;
                Assert.True(Warte(() => (ticket = Alle(f).OfType<Aktionskachel>().FirstOrDefault(a => a.Text == "Ticket erstellen")) != null));
                // Clicking the tile makes the flyout report the refused scheme.
                Klick(ticket);
                Assert.True(Warte(() => Gemeldet(f, "Adresse nicht erlaubt: file")));
            }
            finally { Ende(t); }
        }

        [Fact]
        public void SupportInfoUndTelefonzeilen()
        {
            Tray t = Starte(OHNE_TELEFON);
            try
            {
                // Clearing first means a later ContainsText proves the copy happened.
                Clipboard.Clear();
                t.SupportInfoKopieren();   // das Tastenkürzel
                Assert.True(Warte(() => Clipboard.ContainsText()));
                Assert.Contains(Environment.MachineName, Clipboard.GetText());
            }
            finally { Ende(t); }

            // Konfig.Lies reads the config written above, and TelefonDatei is switched off
            // directly on the object.
            Konfig k = Konfig.Lies();
            k.TelefonDatei = false;
            Supportdaten d = new Supportdaten { Rechner = "PC7", Serie = "AB", Modell = "Testgerät", Zeit = DateTime.Now };
            // With spelling on, the spelled words follow the name and the serial in brackets.
            // Without it, the values stand alone.
            List<Telefonzeile> mit = Telefon.Zeilen(d, k, true), ohne = Telefon.Zeilen(d, k, false);
            Func<List<Telefonzeile>, int, string> nr = (l, n) => l.First(z => z.Nr == n).Wert;
            Assert.StartsWith("PC7 (Papa Charlie 7)", nr(mit, 1));
            Assert.Contains("SN AB (Alfa Bravo)", nr(mit, 2));
            Assert.StartsWith("PC7", nr(ohne, 1));
            Assert.DoesNotContain("Papa", nr(ohne, 1) + nr(ohne, 2));
            // Speichere writes the lines to a file and returns its path, which the test deletes.
            string datei = Telefon.Speichere(d, mit, k);
            try { Assert.Contains("PC7 (Papa Charlie 7)", File.ReadAllText(datei)); }
            finally { File.Delete(datei); }
        }

        [Fact]
        public void DiagnoseUndInfoOeffnenAusDemFlyout()
        {
            Tray t = Starte(OHNE_TELEFON, "-reiter", "0");
            try
            {
                Flyout f = Offen();
                var gesehen = new List<Type>();
                // A timer on the UI thread records and closes each dialog once it is visible,
                // because Diagnose and Info return only after their dialog closes.
                var wache = new System.Windows.Forms.Timer { Interval = 200 };
                wache.Tick += delegate
                {
                    Form d = f.Dialog;
                    if (d == null || !d.Visible) return;
                    gesehen.Add(d.GetType());
                    d.Close();
                };
                wache.Start();
                f.Diagnose();
                f.Info();
                wache.Stop();
                // Both dialogs must have appeared, in the order they were called.
                Assert.Equal(new[] { typeof(Diagnosefenster), typeof(Infofenster) }, gesehen);
            }
            finally { Ende(t); }
        }

        [Fact]
        public void BerichtSchreibtDenTextUndEndet()
        {
            Schreibe(OHNE_TELEFON);
            string datei = Path.GetTempFileName();
            try
            {
                // Main with -bericht writes the report to the given file and returns 0.
                MethodInfo main = typeof(Programm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "-bericht", datei, "-reiter", "0", "-still" } }));
                string text = File.ReadAllText(datei);
                Assert.Contains(Environment.MachineName, text);
            }
            finally { File.Delete(datei); }
        }

        [Fact]
        public void MenueZeigtBeendenNachAllowExit()
        {
            // allowExit all adds Beenden to the menu and none leaves it out. The diagnostics entry
            // is present in both cases.
            foreach (string erlaubt in new[] { "all", "none" })
            {
                Tray t = Starte("\"ui\": { \"allowExit\": \"" + erlaubt + "\" }, " + OHNE_TELEFON);
                try
                {
                    // MenueZeigen fills the menu so its items can be read. Close shuts it before
                    // the tray ends.
                    t.MenueZeigen(new Point(100, 100));
                    List<string> texte = t.Menue.Items.Cast<ToolStripItem>().Select(e => e.Text).ToList();
                    Assert.Contains("Diagnose und Protokoll", texte);
                    Assert.Equal(erlaubt == "all", texte.Contains("Beenden"));
                    t.Menue.Close();
                }
                finally { Ende(t); }
            }
        }

        [Fact]
        public void EigenesTraysymbolNurMitStufeUndBisEinMegabyte()
        {
            // Renders the 16-pixel icon for a config and samples its centre pixel.
            Func<Konfig, Color> mitte = k =>
            {
                using (Icon i = Traysymbol.Symbol(k, 16, false)) using (Bitmap b = i.ToBitmap()) return b.GetPixel(8, 8);
            };
            byte[] png;
            using (Bitmap rot = new Bitmap(16, 16))
            using (MemoryStream m = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(rot)) g.Clear(Color.Red);
                rot.Save(m, System.Drawing.Imaging.ImageFormat.Png);
                png = m.ToArray();
            }
            // A custom icon from base64 PNG data is used at the professional tier. Without that
            // tier, the result matches a default config's icon.
            Konfig pro = new Konfig { TraySymbol = "eigen", TraySymbolDaten = Convert.ToBase64String(png), Stufe = Lizenzstufe.PROFESSIONAL };
            Assert.Equal(Color.Red.ToArgb(), mitte(pro).ToArgb());
            Konfig frei = new Konfig { TraySymbol = "eigen", TraySymbolDaten = pro.TraySymbolDaten };
            Color info = mitte(new Konfig());
            Assert.Equal(info, mitte(frei));
            // Data one byte over HOECHSTENS is refused even at the professional tier, which again
            // gives the default icon.
            Array.Resize(ref png, Traysymbol.HOECHSTENS + 1);
            pro.TraySymbolDaten = Convert.ToBase64String(png);
            Assert.Equal(info, mitte(pro));
        }

        [Fact]
        public void EndetMitDemBeendenEreignis()
        {
            Tray t = Starte(OHNE_TELEFON);
            bool beendet = false;
            t.ThreadExit += delegate { beendet = true; };
            // Setting the named exit event must end the running tray, which ThreadExit shows.
            using (EventWaitHandle e = EventWaitHandle.OpenExisting(Einrichtung.EREIGNIS)) e.Set();
            Assert.True(Warte(() => beendet));
            // der nächste Tray setzt das Ereignis zurück und bleibt
            t = Starte(OHNE_TELEFON);
            // If the new tray ended because the event was still set, ThreadExit would set beendet
            // back to false. After 600 ms it must still be true.
            t.ThreadExit += delegate { beendet = false; };
            Warte(() => false, 600);
            Assert.True(beendet);
            Ende(t);
        }
    }
}
