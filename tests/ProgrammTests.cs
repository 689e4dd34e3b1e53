/*
 * Drives the program's entry point the way launching the exe would, by calling the non-public Main
 * through reflection. It checks exit codes, console output and log files. The cases cover the
 * update-check mode, elevated commands that switch the touch display through the stub's state
 * file, installing and removing the service, and the reasons reported for failed elevation. Tests
 * that write the real config path restore it in finally blocks.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace WinTorravo.Tests
{
    public class ProgrammTests
    {
        // Programm.Main, wie der Aufruf der Exe es erreicht
        static int Main(params string[] args)
        {
            // Main is static and not public, so it is looked up with NonPublic and Static. Its
            // args go in as one array argument, and the boxed result is cast to int.
            return (int)typeof(Programm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        [Fact]
        public void UpdatePruefenLehntDasManifestMitGrundAb()
        {
            string datei = Path.GetTempFileName();
            TextWriter vorher = Console.Out;
            StringWriter aus = new StringWriter();
            try
            {
                // The manifest carries an unknown key id, so the check rejects it at the signature
                // and returns exit code 4.
                File.WriteAllText(datei, "{\"schema\":1,\"product\":\"Win-TorraVo\",\"channel\":\"stable\",\"version\":\"9.0.0.0\","
                    + "\"published\":\"2026-01-01T00:00:00Z\",\"signature\":{\"alg\":\"RS256\",\"keyId\":\"fremd\",\"value\":\"AAAA\"}}");
                // Console output is redirected so the printed reasons can be compared after the
                // run. The finally block puts the original writer back.
                Console.SetOut(aus);
                Assert.Equal(4, Main("-update-pruefen", datei, "-ring", "5"));
                File.Delete(datei);
                // Once the file is deleted, the same check cannot read it and exits with 5.
                Assert.Equal(5, Main("-update-pruefen", datei));
            }
            finally { Console.SetOut(vorher); File.Delete(datei); }
            // The first line is the rejection reason and the second is the read failure. The exit
            // code 5 must also appear in the program log.
            string[] zeilen = aus.ToString().Trim().Split('\n');
            Assert.Equal("abgelehnt: Signaturschlüssel unbekannt: fremd", zeilen[0].Trim());
            Assert.StartsWith("nicht lesbar: ", zeilen[1]);
            Assert.Contains("Exitcode 5", File.ReadAllText(Protokoll.Pfad));
        }

        [Fact]
        public void ErhoehtSchaltetDasTouchDisplayAusUndEin()
        {
            // Wie der Tray ohne Dienst: die Exe erneut starten, sie erbt die Zustandsdatei des Stellvertreters.
            string zustand = Path.GetTempFileName();
            // Points the stub at a fresh state file, which starts with the touch device switched
            // on.
            Environment.SetEnvironmentVariable("WINTORRAVO_STUB_ZUSTAND", zustand);
            Directory.CreateDirectory(Konfig.Ordner);
            string alt = File.Exists(Konfig.Pfad) ? File.ReadAllText(Konfig.Pfad) : null;
            try
            {
                string grund;
                // die freie Stufe schaltet nicht
                File.WriteAllText(Konfig.Pfad, "{\"license\":{\"edition\":\"free\"}}");
                // Starte runs the elevated command with a 60-second limit. Under the free tier it
                // returns FEHLER and the device stays active.
                Assert.Equal(Erhoehung.FEHLER, Erhoehung.Starte("-erhoeht touch-aus", IntPtr.Zero, 60000, out grund));
                Assert.True(Touch.Finde().Aktiv);
                File.WriteAllText(Konfig.Pfad, "{\"license\":{\"edition\":\"registered\"}}");
                // With the registered tier the same command returns 0 and disables the device, and
                // touch-ein turns it back on.
                Assert.Equal(0, Erhoehung.Starte("-erhoeht touch-aus", IntPtr.Zero, 60000, out grund));
                Assert.True(Touch.Finde().Deaktiviert);
                Assert.Equal(0, Erhoehung.Starte("-erhoeht touch-ein", IntPtr.Zero, 60000, out grund));
                Assert.True(Touch.Finde().Aktiv);
            }
            finally
            {
                File.Delete(zustand);
                if (alt != null) File.WriteAllText(Konfig.Pfad, alt); else File.Delete(Konfig.Pfad);
            }
        }

        [Fact]
        public void EntfernenNimmtDenEingerichtetenDienstWeg()
        {
            // -einrichten legt den Dienst über sc.exe an und endet an der Aufgabenplanung, die Mono fehlt.
            Stellvertreter.Programme();
            // The install result is not asserted. The log length is taken afterwards so that only
            // lines written by the removal are searched.
            Main("-einrichten", "-still");
            long vorher = new FileInfo(Dienst.Protokollpfad).Length;
            Assert.Equal(0, Main("-entfernen", "-still"));
            using (FileStream s = File.OpenRead(Dienst.Protokollpfad))
            {
                // Skips everything that was in the service log before the removal.
                s.Seek(vorher, SeekOrigin.Begin);
                Assert.Contains("Dienst entfernt.", new StreamReader(s).ReadToEnd());
            }
        }

        [Fact]
        public void ErhoehtFehlerErklaertGrund()
        {
            // An unknown elevated command exits with UNBEKANNT and logs the command name. For this
            // code, Grund points to the elevation log.
            int code = Main("-erhoeht", "formatieren");
            Assert.Equal(Erhoehung.UNBEKANNT, code);
            Assert.Equal("Fehlgeschlagen, Einzelheiten in " + Erhoehung.Protokollpfad, Erhoehung.Grund(code, "touch", ""));
            Assert.Contains("Unbekannter Befehl: formatieren", File.ReadAllText(Erhoehung.Protokollpfad));
            string grund;
            // A 1 ms limit is too short for the started process, so Starte returns ZEIT, which
            // Grund reports as a timeout.
            Assert.Equal(Erhoehung.ZEIT, Erhoehung.Starte("-erhoeht formatieren", IntPtr.Zero, 1, out grund));
            Assert.Equal("Zeitüberschreitung", Erhoehung.Grund(Erhoehung.ZEIT, "intune", grund));
        }
    }
}
