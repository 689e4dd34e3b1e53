/*
 * Tests touch-display detection, switching and description against a stub. The stub keeps the
 * device state in a temporary file named by an environment variable. Each test creates its own
 * file in the constructor and deletes it in Dispose. The last test compares the memory reading
 * with the host's /proc/meminfo.
 */
using System;
using System.IO;
using System.Linq;
using WinTorravo;
using Xunit;

namespace WinTorravo.Tests
{
    // Laufen unter Mono mit dem Stellvertreter aus stubs/ auf LD_LIBRARY_PATH;
    // jeder Test hat seine eigene Zustandsdatei, also ein eingeschaltetes Gerät.
    public class TouchTests : IDisposable
    {
        private readonly string zustand = Path.GetTempFileName();

        public TouchTests()
        {
            // Set before any Touch call so the stub reads this test's state file.
            Environment.SetEnvironmentVariable("WINTORRAVO_STUB_ZUSTAND", zustand);
        }

        public void Dispose()
        {
            File.Delete(zustand);
        }

        [Fact]
        public void FindetDenTouchscreen()
        {
            Touchgeraet g = Touch.Finde();
            Assert.NotNull(g);
            Assert.True(g.Aktiv);
            Assert.False(g.Deaktiviert);
            Assert.Equal("HID-konformer Touchscreen", g.Name);
            Assert.StartsWith(@"HID\VID_04F3&PID_2A1C&COL01\", g.Kennung);
        }

        [Fact]
        public void SchaltetAusUndWiederEin()
        {
            // Schalte returns the empty string on success. Once switched off, the device reports
            // Deaktiviert and not Aktiv.
            Assert.Equal("", Touch.Schalte(false));
            Touchgeraet aus = Touch.Finde();
            Assert.True(aus.Deaktiviert);
            Assert.False(aus.Aktiv);

            Assert.Equal("", Touch.Schalte(true));
            Assert.True(Touch.Finde().Aktiv);
        }

        [Fact]
        public void BeschreibtDasGeraet()
        {
            // The diagnostic text combines the device name, its state and the number of touch
            // points the system reports.
            Assert.Equal("HID-konformer Touchscreen (Ein) · Windows: 10 Touchpunkte", Touch.Diagnosetext());
            string zeile = Touch.Digitizer().Single();
            Assert.StartsWith("[Touch] HID-konformer Touchscreen | HIDClass | aktiv | HID\\", zeile);
            Assert.Contains("HID_DEVICE_UP:000D_U:0004", zeile);
        }

        [Fact]
        public void SpeicherDiesesRechners()
        {
            string zeile = File.ReadAllLines("/proc/meminfo").First(z => z.StartsWith("MemTotal:"));
            // MemTotal is given in kB, and splitting on whitespace yields the number as the second
            // field.
            long kb = long.Parse(zeile.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1]);
            long belegt, gesamt;
            Win32.Speicher(out belegt, out gesamt);
            // Speicher must report the total in bytes, equal to kB times 1024, and a used amount
            // strictly between zero and the total.
            Assert.Equal(kb * 1024, gesamt);
            Assert.InRange(belegt, 1, gesamt - 1);
        }
    }
}
