/*
 * Tests reading config.json. Values come from a temporary file and are clamped or normalised.
 * Defaults replace them when the file is unparseable, and Vorhanden is false when it is absent.
 * The second test writes the real config path, reads it through the protected route, and restores
 * the earlier content afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace WinTorravo.Tests
{
    // config.json: Werte, Vorgaben bei einer kaputten Datei, und der geschützte Weg des Dienstes.
    public class KonfigTests
    {
        /// <summary>
        /// A GUID in the name keeps each temporary config file separate.
        /// </summary>
        static string Datei(string text)
        {
            string d = Path.Combine(Path.GetTempPath(), "wt-konfig-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(d, text);
            return d;
        }

        [Fact]
        public void LiestWerteUndFaelltBeiFehlernZurueck()
        {
            // A lid delay of 9999 is capped at 600, and the tray icon name is trimmed and
            // lowercased. The pro edition allows energie, and a service takes its title from its
            // name.
            Konfig k = Konfig.Lies(Datei("{\"support\":{\"phone\":\"+49 30 1234\"},\"power\":{\"lidDelayMinutes\":9999},"
                + "\"ui\":{\"language\":\"en\",\"trayIcon\":\" Frage \"},\"license\":{\"edition\":\"pro\"},"
                + "\"services\":[{\"name\":\"Spooler\",\"enabled\":\"off\"}]}"));
            Assert.True(k.Vorhanden);
            Assert.Equal("", k.Fehler);
            Assert.Equal("+49 30 1234", k.Supporttelefon);
            Assert.Equal(600, k.DeckelMinuten);
            Assert.Equal("frage", k.TraySymbol);
            Assert.True(k.Darf("energie"));
            Assert.Equal("Spooler", k.Dienste[0].Titel);

            // A syntax error still counts as a present file and records a parse message. Values
            // fall back to defaults: lid delay 5 and a tier that does not allow energie.
            Konfig kaputt = Konfig.Lies(Datei("{\"support\": [kaputt"));
            Assert.True(kaputt.Vorhanden);
            Assert.NotEqual("", kaputt.Fehler);
            Assert.Equal(5, kaputt.DeckelMinuten);
            Assert.False(kaputt.Darf("energie"));

            // A path with no file behind it gives Vorhanden false.
            Assert.False(Konfig.Lies(Path.Combine(Path.GetTempPath(), "gibt-es-nicht.json")).Vorhanden);
        }

        [Fact]
        public void GeschuetztVerwirftEineDateiOhneLesbarenBesitzer()
        {
            Directory.CreateDirectory(Konfig.Ordner);
            // The existing config is kept so the finally block can restore it, or delete the test
            // file if there was none.
            string alt = File.Exists(Konfig.Pfad) ? File.ReadAllText(Konfig.Pfad) : null;
            try
            {
                File.WriteAllText(Konfig.Pfad, "{\"support\":{\"phone\":\"123\"}}");
                // LiesGeschuetzt checks the file's owner before using its contents. Here it marks
                // the file Fremd, reports the owner, and discards the values, so the phone number
                // stays empty.
                Konfig k = Konfig.LiesGeschuetzt();
                // hier ist der Besitzer nicht als Administrator zu lesen
                Assert.True(k.Fremd);
                Assert.NotEqual("", k.Besitzer);
                Assert.Equal("", k.Supporttelefon);
            }
            finally
            {
                if (alt != null) File.WriteAllText(Konfig.Pfad, alt); else File.Delete(Konfig.Pfad);
            }
        }
    }
}
