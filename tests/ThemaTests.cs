/*
 * Checks theme and layout rules of the UI. The diagnostics window places rows in logical units
 * scaled by the current factor. Faerbe recolours a control tree by role for light and dark themes.
 * Folder protection trusts only the system account and the administrators group. The tests change
 * static state (scale factor, dark flag) and restore it in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using WinTorravo;
using Xunit;
using ZenlaLia;

namespace WinTorravo.Tests
{
    // Thema und Aufruf sind statisch: die Tests der Oberfläche laufen nacheinander.
    [Collection("Oberflaeche")]
    public class ThemaTests
    {
        [Fact]
        public void DiagnosefensterLegtJedeZeileInLogischenMassen()
        {
            double alt = Programm.Aufruf.Skalierung;
            // With scale 1.25, Thema.S converts logical units to pixels. Both sides of each
            // comparison go through S, so the checks follow the factor.
            Programm.Aufruf.Skalierung = 1.25;
            try
            {
                var z = new List<string[]> { new[] { "Version", "1" }, new[] { "Dienst", "da" }, new[] { "Sprache", "de" } };
                using (var f = new Diagnosefenster(z, "x.log"))
                {
                    // The window is 680 units wide. Rows start at 10 and sit 28 units apart, so
                    // row 2 spans 66 to 94 before scaling.
                    Assert.Equal(Thema.S(680), f.ClientSize.Width);
                    // The card holding the info rows is the only card with Infozeile children.
                    Karte karte = f.Controls.OfType<Karte>().Single(k => k.Controls.OfType<Infozeile>().Any());
                    List<Infozeile> zeilen = karte.Controls.OfType<Infozeile>().ToList();
                    Assert.Equal(3, zeilen.Count);
                    for (int i = 0; i < 3; i++)
                    {
                        Assert.Equal(z[i][0], zeilen[i].Text);
                        Assert.Equal(Thema.S(10 + 28 * i), zeilen[i].Top);
                        Assert.Equal(Thema.S(10 + 28 * (i + 1)), zeilen[i].Bottom);     // lückenlos: Kante an Kante
                    }
                    // The card must end at least 64 units above the bottom of the client area.
                    Assert.True(karte.Bottom <= f.ClientSize.Height - Thema.S(64));
                }
            }
            finally { Programm.Aufruf.Skalierung = alt; }
        }

        [Fact]
        public void FaerbeSetztRollenUndGrundImNeuenThema()
        {
            bool alt = Thema.Dunkel;
            Thema.Dunkel = false;
            try
            {
                using (var f = new Form())
                {
                    var karte = new Karte();
                    // NeuText with role schwach creates secondary text. The tile and the input
                    // field cover the other roles.
                    var hinweis = Bau.NeuText("Hinweis", "schwach", 12);
                    var kachel = new Kachel();
                    var feld = Bau.NeuFeld(false, false);
                    karte.Controls.Add(hinweis); karte.Controls.Add(kachel); karte.Controls.Add(feld);
                    f.Controls.Add(karte);
                    // In the light theme, secondary text gets Text2.
                    Thema.Faerbe(f);
                    Assert.Equal(Thema.Text2, hinweis.ForeColor);

                    Thema.Dunkel = true;
                    // After the switch to dark, Faerbe is applied again. The form gets Flaeche,
                    // the field gets Feld, and Grund gives the card colour as the background
                    // behind text on the card.
                    Thema.Faerbe(f);
                    Assert.Equal(Thema.Flaeche, f.BackColor);
                    Assert.Equal(Thema.Text2, hinweis.ForeColor);
                    Assert.Equal(Thema.Feld, feld.BackColor);
                    Assert.Equal(Thema.Karte, Thema.Grund(hinweis));
                    // Grund for the tile's switch follows the tile's current background, here the
                    // hover colour.
                    kachel.BackColor = Thema.FeldHover;              // die Kachel unter der Maus
                    Assert.Equal(Thema.FeldHover, Thema.Grund(kachel.Schalter));
                }
            }
            finally { Thema.Dunkel = alt; }
        }

        [Fact]
        public void NurSystemUndAdministratorenSindVertrauenswuerdig()
        {
            // S-1-5-18 is the local system account and ADMINS is the administrators group.
            // Built-in users (S-1-5-32-545) and null are not trusted.
            Assert.True(Ordnerschutz.Vertrauenswuerdig(new SecurityIdentifier("S-1-5-18")));
            Assert.True(Ordnerschutz.Vertrauenswuerdig(Ordnerschutz.ADMINS));
            Assert.False(Ordnerschutz.Vertrauenswuerdig(new SecurityIdentifier("S-1-5-32-545")));
            Assert.False(Ordnerschutz.Vertrauenswuerdig(null));
            // ein Konto, das es nicht gibt, wird mit seiner SID genannt
            Assert.Equal("S-1-5-21-1-2-3-4242", Ordnerschutz.Name(new SecurityIdentifier("S-1-5-21-1-2-3-4242")));
        }
    }
}
