using System;
using System.Collections.Generic;

namespace WinTorravo
{
    /// <summary>Genormte Kurzschreibweise für Tastenkürzel und ihre Prüfung.
    /// Angezeigt wird in der Schrift der Tasten, gespeichert in der Konfiguration
    /// als der englische Name mit Namen durch ein Pluszeichen getrennt — so kann
    /// die Datei von Hand geändert werden, ohne dass die Schrift dabei zählt.
    /// Erlaubt sind die vier Tastenzusätze (Strg, Alt, Umschalt, Windows) und ein
    /// Zeichen oder eine der Funktionstasten F1 bis F24.</summary>
    internal static class Tastenkuerzel
    {
        /// <summary>
        /// Requires at least one modifier and one key, so "F5" alone or "Ctrl+Alt" is rejected.
        /// Repeated modifiers just OR together, and a later key replaces an earlier one.
        /// </summary>
        public static bool Lies(string text, out uint mod, out uint taste)
        {
            mod = 0; taste = 0;
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var t in text.Split('+'))
            {
                // Trimming and lowercasing let "Ctrl + f5" parse the same as "ctrl+F5".
                string s = t.Trim().ToLowerInvariant();
                if (s == "ctrl" || s == "strg" || s == "control") mod |= Win32.MOD_CONTROL;
                else if (s == "shift" || s == "umschalt") mod |= Win32.MOD_SHIFT;
                else if (s == "alt") mod |= Win32.MOD_ALT;
                else if (s == "win" || s == "windows") mod |= Win32.MOD_WIN;
                else if (s.Length == 1 && char.IsLetterOrDigit(s[0]))
                    taste = char.ToUpperInvariant(s[0]);
                else if (s.Length >= 2 && s[0] == 'f'
                         && int.TryParse(s.Substring(1), out int n) && n >= 1 && n <= 24)
                    taste = 0x6F + (uint)n;
                else return false;
            }
            return taste != 0 && mod != 0;
        }

        /// <summary>Die Anzeige für ein gespeichertes Tastenkürzel.</summary>
        public static string Anzeige(string text)
        {
            uint mod, taste;
            if (!Lies(text, out mod, out taste)) return "";
            var teile = new List<string>();
            bool de = Sprache.Deutsch;
            if ((mod & Win32.MOD_CONTROL) != 0) teile.Add(de ? "Strg" : "Ctrl");
            if ((mod & Win32.MOD_ALT) != 0) teile.Add("Alt");
            if ((mod & Win32.MOD_SHIFT) != 0) teile.Add(de ? "Umschalt" : "Shift");
            if ((mod & Win32.MOD_WIN) != 0) teile.Add("Win");
            // Reverses that mapping, so 0x74 - 0x6F = 5 shows "F5". Modifiers always appear in
            // this fixed order, whatever the stored order.
            teile.Add(taste >= 0x70 && taste <= 0x87
                      ? "F" + (taste - 0x6F).ToString()
                      : ((char)taste).ToString());
            return string.Join("+", teile.ToArray());
        }
    }
}
