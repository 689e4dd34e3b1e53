using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using ZenlaLia;

namespace WinTorravo.Tests
{
    // Das Einstellungsfenster, wie Tray.EinstellungenZeigen es öffnet. Mono legt
    // CommonApplicationData fest auf /usr/share; Konfig.Ordner wird für die Tests ein
    // Verweis auf einen temporären Ordner, der alte Ordner liegt solange beiseite.
    [Collection("Konfig")]
    public class EinstellungenTests : IDisposable
    {
        const string DATEI = "{ \"ui\": { \"language\": \"en\", \"hotkeyCopyInfo\": \"Ctrl+Alt+K\" },"
            + " \"branding\": { \"banner\": { \"text\": \"Hallo\" } }, \"services\": [ { \"name\": \"Spooler\" } ],"
            + " \"phoneView\": { \"hotspotSsids\": [ \"Wabe\" ] }, \"power\": { \"enabled\": true },"
            + " \"license\": { \"edition\": \"free\" } }";
        readonly string temp = Path.Combine(Path.GetTempPath(), "einstellungen-" + Guid.NewGuid().ToString("N"));
        readonly string beiseite = Konfig.Ordner + ".vorher";

        public EinstellungenTests()
        {
            Directory.CreateDirectory(temp);
            if (Directory.Exists(Konfig.Ordner)) Directory.Move(Konfig.Ordner, beiseite);
            using (var p = Process.Start("ln", "-s \"" + temp + "\" \"" + Konfig.Ordner + "\"")) p.WaitForExit();
            Sprache.Setze("", "de");
        }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.OfType<Einstellungen>().ToList()) f.Dispose();
            File.Delete(Konfig.Ordner);
            if (Directory.Exists(beiseite)) Directory.Move(beiseite, Konfig.Ordner);
            Directory.Delete(temp, true);
        }

        static Einstellungen Oeffne(string json)
        {
            if (json != null) File.WriteAllText(Konfig.Pfad, json);
            Einstellungen.Zeige(null);
            Application.DoEvents();
            return Application.OpenForms.OfType<Einstellungen>().Single();
        }

        static IEnumerable<Control> Alle(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control u in Alle(k)) yield return u;
            }
        }

        static T Element<T>(Control f, string name) where T : Control
        {
            return Alle(f).OfType<T>().First(c => c.AccessibleName == name || c.Text == name);
        }

        static void Klick(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        static Dictionary<string, object> Json()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Konfig.Pfad));
        }

        static object Wert(Dictionary<string, object> d, string pfad)
        {
            object o = d;
            foreach (string s in pfad.Split('.')) o = ((Dictionary<string, object>)o)[s];
            return o;
        }

        [Fact]
        public void SpeichernSchreibtDieAenderungUndLaesstDenRest()
        {
            Einstellungen f = Oeffne(DATEI);
            Element<Klappwahl>(f, "Sprache").SelectedIndex = 1;                // Deutsch
            Element<Textfeld>(f, "Laufwerke").Text = "C:, D:";
            Klick(Element<Knopf>(f, "Speichern"));

            var d = Json();
            Assert.Equal("de", Wert(d, "ui.language"));
            Assert.Equal("Ctrl+Alt+K", Wert(d, "ui.hotkeyCopyInfo"));
            Assert.Equal("Hallo", Wert(d, "branding.banner.text"));
            Assert.Equal("Spooler", Wert((Dictionary<string, object>)((object[])d["services"])[0], "name"));
            Assert.Equal(new object[] { "Wabe" }, (object[])Wert(d, "phoneView.hotspotSsids"));
            Assert.False(((Dictionary<string, object>)d["ui"]).ContainsKey("theme"));   // nur Geändertes
            Assert.Equal("Strg+Alt+K", Element<Zeile>(f, "Strg+Alt+K").Text);

            Konfig k = Konfig.Lies();
            Assert.Equal("", k.Fehler);
            Assert.Equal("de", k.Sprache);
            Assert.Equal(new[] { "C:", "D:" }, k.Laufwerke);
            Assert.Equal("Ctrl+Alt+K", k.Tastenkuerzel);
        }

        [Fact]
        public void FelderUeberDerStufeSindGesperrtUndBleibenUngeschrieben()
        {
            Einstellungen f = Oeffne(DATEI);
            var karte = Element<Klappwahl>(f, "Energie-Karte");
            var stufe = Element<Klappwahl>(f, "Stufe");
            Assert.False(karte.Enabled);
            Assert.Contains(Alle(f).OfType<Schlossmarke>(), s => s.Visible && s.Grund == "Benötigt Professional");
            Assert.Contains(Alle(f).OfType<Schlossmarke>(), s => s.Visible && s.Grund == "Benötigt Registrierung");
            Assert.Equal("Benötigt Professional", Element<Klappwahl>(f, "Tray-Symbol").AktionGesperrt);

            // mit Professional geändert, mit Frei gespeichert: der Wert bleibt aus der Datei
            stufe.SelectedIndex = 2;
            Assert.True(karte.Enabled);
            Assert.Equal("", Element<Klappwahl>(f, "Tray-Symbol").AktionGesperrt);
            karte.SelectedIndex = 2;                                              // Nie im Flyout
            stufe.SelectedIndex = 0;
            Assert.False(karte.Enabled);
            Klick(Element<Knopf>(f, "Speichern"));
            Assert.Equal(true, Wert(Json(), "power.enabled"));
            Assert.Equal("free", Wert(Json(), "license.edition"));

            // wieder frei, wird er geschrieben
            stufe.SelectedIndex = 2;
            Klick(Element<Knopf>(f, "Speichern"));
            Assert.Equal(Schalter.Aus, Konfig.Lies().Energie);
            Assert.Equal(Lizenzstufe.PROFESSIONAL, Konfig.Lies().Stufe);
        }

        [Fact]
        public void SchliessenMitAenderungenFragtNach()
        {
            Einstellungen f = Oeffne(DATEI);
            Element<Klappwahl>(f, "Sprache").SelectedIndex = 1;
            string antwort = "Abbrechen";
            var t = new Timer { Interval = 100 };
            t.Tick += (q, a) =>
            {
                Form r = Application.OpenForms.OfType<Rueckfrage>().FirstOrDefault();
                if (r != null) Klick(Element<Knopf>(r, antwort));
            };
            t.Start();
            f.Close();
            Assert.False(f.IsDisposed);                                           // Abbrechen: bleibt offen
            antwort = "Nicht speichern";
            f.Close();
            t.Dispose();
            Assert.True(f.IsDisposed);
            Assert.Equal(DATEI, File.ReadAllText(Konfig.Pfad));
            Assert.Empty(Application.OpenForms.OfType<Einstellungen>());
        }

        [Fact]
        public void FehlerWerdenGemeldet()
        {
            // ohne Datei: der Editor braucht erst eine
            Einstellungen f = Oeffne(null);
            Klick(Element<Knopf>(f, "Im Editor öffnen"));
            Assert.Equal("Konfigurationsdatei fehlt, erst speichern", Alle(f).OfType<Hinweis>().Single().Text);
            Element<Textfeld>(f, "Akkuschwelle (%)").Text = "viel";
            Element<Klappwahl>(f, "Stufe").SelectedIndex = 2;
            Klick(Element<Knopf>(f, "Speichern"));
            Assert.Equal("Speichern fehlgeschlagen: Akkuschwelle (%): viel", Alle(f).OfType<Hinweis>().Single().Text);
            Assert.False(File.Exists(Konfig.Pfad));
            f.Dispose();

            // eine unlesbare Datei wird nicht überschrieben
            f = Oeffne("{ kaputt");
            Assert.False(Element<Knopf>(f, "Speichern").Enabled);
            Assert.Equal("Konfiguration ungültig", Alle(f).OfType<Hinweis>().Single().Text);
        }
    }
}
