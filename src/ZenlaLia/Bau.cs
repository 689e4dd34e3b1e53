using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Baut die Elemente der Oberfläche in logischen Maßen und Rollen: Schrift und Farbe kommen
    /// aus dem Thema, die Lage wird mit Thema.Faktor auf den Bildschirm gerechnet.
    /// </summary>
    public static class Bau
    {
        // die Rolle je Element, damit Faerbe sie nach einem Themenwechsel neu setzt
        private static readonly ConditionalWeakTable<Control, string> rollen = new ConditionalWeakTable<Control, string>();

        private static int Px(double wert)
        {
            return (int)System.Math.Round(wert * Thema.Faktor, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>Setzt ein Element in logischen Maßen. Die Kanten werden gerundet, nicht
        /// die Breiten: aneinander gelegte Elemente bleiben lückenlos.</summary>
        public static void Platz(Control c, double x, double y, double breite, double hoehe)
        {
            int l = Px(x), o = Px(y);
            c.SetBounds(l, o, System.Math.Max(0, Px(x + breite) - l), System.Math.Max(0, Px(y + hoehe) - o));
        }

        /// <summary>Eine Textzeile in der Rolle "text", "schwach", "leise" oder "warn".</summary>
        public static Control NeuText(string text, string rolle, double grad, bool fett = false,
                                      bool ziffern = false, bool rechts = false)
        {
            var z = new Zeile();
            z.TextAlign = rechts ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
            z.Font = Thema.Schriftart((float)grad, fett, ziffern);
            z.Text = text ?? "";
            Rolle(z, rolle);
            return z;
        }

        /// <summary>Ein Verweis in der Farbe der Rolle, meist "akzent".</summary>
        public static Verweis NeuVerweis(string text, string rolle, double grad, bool rechts = false)
        {
            var v = new Verweis { Rechts = rechts };
            v.Font = Thema.Schriftart((float)grad);
            v.Text = text ?? "";
            Rolle(v, rolle);
            return v;
        }

        /// <summary>Ein Knopf: "haupt" in der Akzentfarbe, "normal" als Feld; das Zeichen
        /// ("kopie", "ordner" oder leer) steht vor dem Text.</summary>
        public static Knopf NeuKnopf(string text, string art = "normal", string zeichen = "")
        {
            var k = new Knopf();
            k.Text = text ?? "";
            k.Art = art;
            k.Zeichen = zeichen == "ordner" ? "oeffnen" : zeichen;   // der Ordner ist das Piktogramm "oeffnen"
            k.Font = Thema.Schriftart(12.5f, art == "haupt");
            return k;
        }

        /// <summary>Ein Eingabefeld, ein- oder mehrzeilig, auf Wunsch mit verdeckter Eingabe.</summary>
        public static Textfeld NeuFeld(bool mehrzeilig, bool verdeckt)
        {
            var f = new Textfeld();
            f.Font = Thema.Schriftart(12.5f);
            f.Multiline = mehrzeilig;
            if (mehrzeilig) f.ScrollBars = ScrollBars.Vertical;
            f.UseSystemPasswordChar = verdeckt;
            return f;
        }

        /// <summary>Eine Einzelauswahl in Feldern, in der Schrift der Größe grad.</summary>
        public static Segmente NeuSegmente(double grad)
        {
            var s = new Segmente();
            s.Font = Thema.Schriftart((float)grad);
            return s;
        }

        /// <summary>Die Schriftfarbe der Rolle: "text", "schwach", "leise", "warn", "fehler", "akzent".</summary>
        public static void Rolle(Control c, string rolle)
        {
            rolle = rolle ?? "text";
            rollen.Remove(c);
            rollen.Add(c, rolle);
            c.ForeColor = Farbe(rolle);
        }

        private static Color Farbe(string rolle)
        {
            switch (rolle)
            {
                case "schwach": return Thema.Text2;
                case "leise": return Thema.Text3;
                case "warn": return Thema.Warn;
                case "fehler": return Thema.Fehler;
                case "akzent": return Thema.Akzent;
                default: return Thema.Text;
            }
        }

        // Faerbe: die gemerkte Rolle in der Farbe des neuen Themas
        internal static void Nachfaerben(Control c)
        {
            string rolle;
            if (rollen.TryGetValue(c, out rolle)) c.ForeColor = Farbe(rolle);
        }
    }
}
