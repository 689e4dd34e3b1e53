/*
 * Exercises custom Windows Forms controls on shown forms by calling their protected event methods
 * through reflection rather than sending real input. One test checks that a window given
 * label/value pairs stacks one row per pair in one card, lines up three buttons in a second card
 * below it, and copies a row's value to the clipboard on click. The other test drives a drop-down
 * list by keyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WinTorravo;
using Xunit;
using ZenlaLia;

namespace WinTorravo.Tests
{
    public class ZenlaLiaTests
    {
        // die geschützten Ereignismethoden, wie sie die Nachrichtenschleife aufruft
        static void Rufe(Control c, string methode, EventArgs e)
        {
            // The overload is matched by the runtime type of e, so a MouseEventArgs selects the
            // method taking exactly MouseEventArgs.
            c.GetType().GetMethod(methode, BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// The list must already be sorted along the checked axis, since each item is compared only
        /// with the one before it.
        /// </summary>
        static void Nebeneinander(IList<Control> liste, Control behaelter, bool senkrecht)
        {
            for (int i = 0; i < liste.Count; i++)
            {
                Assert.True(behaelter.ClientRectangle.Contains(liste[i].Bounds), liste[i].Text);
                Assert.True(liste[i].Width > 0 && liste[i].Height > 0);
                if (i > 0) Assert.True(senkrecht ? liste[i].Top >= liste[i - 1].Bottom : liste[i].Left >= liste[i - 1].Right);
            }
        }

        [Fact]
        public void DiagnoseLegtEineZeileJeEintragUndKopiertSieAufKlick()
        {
            var z = new List<string[]> { new[] { "Version", "Win-TorraVo 1.0.0" },
                new[] { "Protokoll", "/tmp/wt.log" }, new[] { "Sprache", "Deutsch (de)" } };
            using (var f = new Diagnosefenster(z, "/tmp"))
            {
                f.Show();
                // Pending show and layout messages are processed so that the bounds read below are
                // final.
                Application.DoEvents();
                // The row card is the only card holding rows, and the footer is found as the other
                // card.
                Karte karte = f.Controls.OfType<Karte>().Single(k => k.Controls.OfType<Infozeile>().Any());
                List<Control> zeilen = karte.Controls.OfType<Infozeile>().OrderBy(c => c.Top).Cast<Control>().ToList();
                Assert.Equal(new[] { "Version", "Protokoll", "Sprache" }, zeilen.Select(c => c.Text));
                Nebeneinander(zeilen, karte, true);

                Karte fuss = f.Controls.OfType<Karte>().Single(k => k != karte);
                List<Control> knoepfe = fuss.Controls.OfType<Knopf>().OrderBy(c => c.Left).Cast<Control>().ToList();
                Assert.Equal(3, knoepfe.Count);
                Nebeneinander(knoepfe, fuss, false);
                Assert.True(karte.Bottom <= fuss.Top && f.ClientRectangle.Contains(fuss.Bounds));

                // Clicking the second row should put its value, not its label, on the clipboard.
                Rufe(zeilen[1], "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Assert.Equal("/tmp/wt.log", Clipboard.GetText());
                Assert.Equal(Sprache.T("{0} kopiert", "Protokoll"), fuss.Controls.OfType<Hinweis>().Single().Text);
            }
        }

        [Fact]
        public void KlappwahlWaehltMitDerTastatur()
        {
            using (var f = new Form())
            {
                var k = new Klappwahl();
                k.Items.AddRange(new[] { "Aus", "Auto", "An" });
                // This is set before subscribing, so the starting index 0 is not reported.
                k.SelectedIndex = 0;
                var gemeldet = new List<int>();
                k.SelectedIndexChanged += delegate { gemeldet.Add(k.SelectedIndex); };
                f.Controls.Add(k);
                f.Show();
                foreach (Keys t in new[] { Keys.Down, Keys.End, Keys.Right, Keys.Home, Keys.Up })
                    Rufe(k, "OnKeyDown", new KeyEventArgs(t));
                foreach (char c in "aa") Rufe(k, "OnKeyPress", new KeyPressEventArgs(c));
                // Down gives 1 and End gives 2. Right at the end and Up at the start report
                // nothing, while Home gives 0. Since all three items start with "a", each press
                // moves to the next match: 1, then 2.
                Assert.Equal(new[] { 1, 2, 0, 1, 2 }, gemeldet);
                Assert.Equal("An", k.SelectedItem);
            }
        }
    }
}
