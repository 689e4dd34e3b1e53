/*
 * Shows diagnostic label/value pairs as rows on a card, and the window height follows the number
 * of rows. Clicking a row copies that row's value. The main footer button copies all rows as
 * "label: value" lines. Another button hands the log path to Tray.Zeige. Every copy attempt
 * reports its result or its error message in the hint line of the footer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    /// <summary>
    /// Die Diagnose: eine Karte, in der jede Zeile mit einem Klick kopiert wird, dazu
    /// die Knöpfe „Alles kopieren" und „Speicherort öffnen" und eine Hinweiszeile.
    /// </summary>
    internal class Diagnosefenster : Dialogfenster
    {
        /// <summary>
        /// Each entry holds the label at index 0 and the value at index 1.
        /// </summary>
        private readonly List<string[]> zeilen;
        private readonly string         protokoll;
        private readonly Hinweis        meldung = new Hinweis();

        public Diagnosefenster(List<string[]> z, string protokollpfad)
            : base(Sprache.T("Diagnose") + " – Win-TorraVo", 680)
        {
            zeilen = z; protokoll = protokollpfad;

            var karte = new Karte();
            Controls.Add(karte);

            // Breite der Beschriftungen: passend zur längsten, höchstens 160
            Font masse = Thema.Schriftart(12.5f);
            float bes = 90f;
            // Label width is the widest label, unscaled by Thema.Faktor, plus 12, at least 90 and
            // at most 160.
            foreach (var zp in z) bes = Math.Max(bes, Thema.Breite(zp[0], masse) / Thema.Faktor + 12f);
            bes = Math.Min(bes, 160f);

            double y = 10;
            foreach (var zp in z)
            {
                var rz = new Infozeile();
                rz.Beschriftungsbreite = bes;
                rz.Text = zp[0]; rz.Wert = zp[1]; rz.Font = masse;
                // The row's Kopie is copied, and the row's Text names it in the confirmation.
                rz.Kopiert += (q, a) => Kopiere(((Infozeile)q).Kopie, ((Infozeile)q).Text);
                Bau.Platz(rz, 6, y, B - 2 * R - 12, 28);
                karte.Controls.Add(rz);
                y += 28;
            }
            y += 10;
            Bau.Platz(karte, R, R - 4, B - 2 * R, y);

            // die Hinweiszeile links im Fuß
            meldung.Leiste = false; meldung.Stark = true; meldung.Ansagen = true;
            meldung.Font = Thema.Schriftart(12);
            // The hint takes what is left of the width after the three footer buttons (130, 160,
            // 110) and their gaps. With B = 680 that is 208.
            Bau.Platz(meldung, R, (FUSS - 22) / 2, B - 2 * R - 130 - 8 - 160 - 8 - 110 - 16, 22);
            fuss.Controls.Add(meldung);

            // The distances to the right edge stack the buttons: Close at 0, Open at 118 = 110 +
            // 8, Copy all at 286 = 118 + 160 + 8.
            Knopf kopieren = Fussknopf(Sprache.T("Alles kopieren"), "haupt", "kopie", 286, 130,
                (q, a) => Alles());

            // Speicherort des Protokolls: Klick öffnet den Ordner
            Fussknopf(Sprache.T("Speicherort öffnen"), "normal", "ordner", 118, 160,
                (q, a) => Tray.Zeige(protokoll));
            Fussknopf(Sprache.T("Schließen"), "normal", "", 0, 110,
                (q, a) => Close());

            // Content height is the card's top (R − 4), plus its height y, plus the same margin
            // below it.
            Fertig(R - 4 + y + R - 4, kopieren);
        }

        private void Kopiere(string wert, string was)
        {
            try
            {
                // If setting the clipboard fails, for example because it is busy, the catch shows
                // the exception message in the hint instead.
                Clipboard.SetText(wert);
                meldung.Zeige(2, Sprache.T("{0} kopiert", was));
            }
            catch (Exception ex) { meldung.Zeige(4, ex.Message); }
        }

        /// <summary>Alle Zeilen als Text, eine unter der andern.</summary>
        private void Alles()
        {
            var b = new System.Text.StringBuilder();
            foreach (string[] zeile in zeilen)
                b.Append(zeile[0]).Append(": ").AppendLine(zeile[1]);
            Kopiere(b.ToString(), Sprache.T("Diagnose"));
        }
    }
}
