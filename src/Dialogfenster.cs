using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    /// <summary>
    /// Grundlage der eigenen Dialoge:
    ///
    ///   Inhalt      Karten und Zeilen
    ///   Fuss        Hauptknopf rechts, weitere Knöpfe daneben, links ein Verweis
    ///
    /// Esc schließt das Fenster.
    /// </summary>
    internal class Dialogfenster : Form
    {
        /// <summary>
        /// Layout values are unscaled. Thema.S scales the window size in Fertig.
        /// </summary>
        protected const double R     = 20;     // Außenrand
        protected const double FUSS = 64;     // die Fußzeile mit dem Hauptknopf
        protected const double KNOPF = 32;     // die Knöpfe darin, wie die Zeilen
        protected readonly double B;                 // die Breite des Fensters
        protected readonly Karte fuss = new Karte(); // der Fuß mit den Knöpfen

        protected Dialogfenster(string titel, double breite)
        {
            B = breite;
            Text            = titel;
            // Sizes come from Thema.S rather than from WinForms auto scaling.
            AutoScaleMode   = System.Windows.Forms.AutoScaleMode.None;
            Font            = Thema.Schriftart(12.5f);
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ShowInTaskbar   = true;
            // Without an icon the dialog still opens.
            try { Icon = Marke.Symbol(32, ColorTranslator.FromHtml("#005EA3")); } catch {}

            // Lets OnKeyDown see Esc and Enter before the focused child does.
            KeyPreview = true;
            AccessibleRole = System.Windows.Forms.AccessibleRole.Dialog;
            fuss.Art = 1;
            Controls.Add(fuss);
        }

        protected void Fertig(double inhalt, Control haupt)
        {
            // Puts the footer after all other controls in the tab order. Fertig must therefore be
            // called after the content has been added.
            fuss.TabIndex = Controls.Count + 10;
            ClientSize = new Size(Thema.S((float)B), Thema.S((float)(inhalt + FUSS)));
            // Equal minimum and maximum size keep the window fixed despite the sizable border.
            MinimumSize = Size; MaximumSize = Size;
            Bau.Platz(fuss, 0, inhalt, B, FUSS);
            Thema.Faerbe(this);
            if (haupt != null) ActiveControl = haupt;   // der Haupt-Knopf hat den Fokus
        }

        /// <summary>Ein Knopf im Fuß, rechtsbündig. Der Abstand zum rechten Rand
        /// angegeben, damit sie der Reihe nach liegen.</summary>
        protected Knopf Fussknopf(string text, string art, string zeichen,
            double abstand, double breite, EventHandler klick)
        {
            Knopf k = Bau.NeuKnopf(text, art, zeichen);
            k.Font = Thema.Schriftart(12.5f, art == "haupt");
            // Buttons are right-aligned and vertically centred at (64 − 32) / 2 = 16. For B = 460,
            // abstand 0 and width 110, x = 330.
            Bau.Platz(k, B - R - abstand - breite, (FUSS - KNOPF) / 2, breite, KNOPF);
            k.Click += klick;
            fuss.Controls.Add(k);
            return k;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar can only be coloured once a window handle exists.
            Nativ.Titelleiste(Handle, Thema.Dunkel, Thema.Flaeche, Thema.FeldRand);
        }

        /// <summary>Esc schließt das Fenster, Eingabe ebenso – außer auf einem Knopf,
        /// einem Verweis oder einer Infozeile, da gehört sie zum Element.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter on a Knopf, Verweis or Infozeile is left to that control and does not close
            // the window.
            if (e.KeyCode == Keys.Escape ||
                (e.KeyCode == Keys.Enter &&
                 !(ActiveControl is Knopf) && !(ActiveControl is Verweis) && !(ActiveControl is Infozeile)))
            {
                Close(); e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>Ein Verweis im Browser.</summary>
        protected static void Oeffne(string adresse)
        {
            try
            {
                var psi = new ProcessStartInfo(adresse) { UseShellExecute = true };
                // Only the Process object is disposed. The started program keeps running.
                using (Process.Start(psi)) { }
            }
            catch (Exception ex) { Protokoll.Warn("Öffnen: " + ex.Message); }
        }
    }
}
