/*
 * Asks a question before saving and offers three buttons. Zeige shows it as a modal dialog centred
 * on its owner and returns Yes, No or Cancel depending on the button pressed.
 */
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    /// <summary>Die Rückfrage vor dem Speichern: Frage oben, drei Knöpfe unten.</summary>
    internal class Rueckfrage : Dialogfenster
    {
        /// <summary>
        /// Stays Cancel when the window closes without a button, for example by Esc or the title
        /// bar.
        /// </summary>
        private DialogResult antwort = DialogResult.Cancel;

        private Rueckfrage(string frage)
            : base("Win-TorraVo", 460)
        {
            double y = R;

            StartPosition = FormStartPosition.CenterParent;
            AccessibleDescription = frage;
            var zeile = (Zeile)Bau.NeuText(frage, "text", 13.5, true);
            Bau.Platz(zeile, R, y, B - 2 * R, 24);
            Controls.Add(zeile);

            // unten rechts: im Haupt-Knopf das Speichern, daneben das Verwerfen und
            // der Abbruch
            var speichern = Fussknopf(Sprache.T("Speichern"), "haupt", "",
                256, 110, (q,b) => { antwort = DialogResult.Yes; Close(); });
            speichern.AccessibleDescription = frage;
            Fussknopf(Sprache.T("Nicht speichern"), "normal", "",
                118, 130, (q,b) => { antwort = DialogResult.No;  Close(); });
            Fussknopf(Sprache.T("Abbrechen"), "normal", "",
                0, 110, (q,b) => { antwort = DialogResult.Cancel; Close(); });
            // The content height of 2 × KNOPF = 64 holds the 24-high question with margins.
            Fertig(2 * KNOPF, speichern);
        }

        /// <summary>Speichern, Verwerfen oder Abbrechen.</summary>
        public static DialogResult Zeige(IWin32Window besitzer, string frage)
        {
            using (var f = new Rueckfrage(frage))
            {
                f.ShowDialog(besitzer);
                // The answer is read after ShowDialog returns but before the using block disposes
                // the form.
                return f.antwort;
            }
        }
    }
}
