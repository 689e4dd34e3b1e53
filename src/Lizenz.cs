/*
 * Loads a signed license string from the registry under HKLM and checks its RSA signature against
 * the embedded public key. It then parses the payload into static fields: customer, end date,
 * feature names and validity flags. Lies must run before Hat or Zustand report anything useful.
 * All three methods take the same lock, so a reload is never seen half done. Zustand turns the
 * result into display text via Sprache.T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WinTorravo
{
    // Signierte Nutzungsberechtigung aus der Registrierung (HKLM, Wert "Lizenz").
    // Die Software prueft mit dem eingebetteten OEFFENTLICHEN Schluessel.
    //
    // Schema: base64(NUTZLAST UTF-8)."." + base64(SIGNATUR RSA/SHA256)
    // Nutzlast: "kunde=..;bis=yyyy-MM-dd;funktionen=a,b"
    // Ohne bis= ist die Lizenz ungueltig.
    // Kulanz 30 Tage ab "bis": ungueltig ist also erst der 31. Tag nach Ende.
    internal static class Lizenz
    {
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards every static field below; Lies, Zustand and, when enforcing, Hat lock on it.
        /// </summary>
        static readonly object schloss = new object();

        public static string Kunde = "";
        /// <summary>
        /// Either one of the fixed reasons ("keine", "Aufbau ungültig", "Signatur ungültig", "ohne
        /// Ablaufdatum", "abgelaufen") or an exception message. Zustand compares against
        /// "abgelaufen" literally.
        /// </summary>
        public static string Grund = "";
        public static DateTime Bis = DateTime.MinValue;

        // Freigeschaltete Funktionen aus funktionen=.
        static HashSet<string> funktionen = new HashSet<string>(StringComparer.Ordinal);

        public const string SCHLUESSEL = @"SOFTWARE\IxreTor\Win-TorraVo";
        const string OEFFENTLICH = "<RSAKeyValue><Modulus>ti9vqDNU6nQJBDSNhT8ZEpKbI8HdHip62UV9Pko3ceQxGyTmwL1/sUkK6jL17uqr6ujmPZu+bG9q8vxQpbkt7ucjOyuHiUOz0vPP8fDdS9Ilk5tJ8po/u+rE7r3SuE0Aj+0v7LK4Zv8/29OCjuVwTHpskTJIP10irnuMFBcJ6405Mp/z+LfawIHt00EbEezA7o7yK9ud/QCBKLMEbu/gNcfnR8S2gngtyKM6BO/skSYHzoSV3CIXmYV3vT8FA+E8lvWajaiEdXRpi/TUJZaJY61nVuG+kiFhKaEByCBkhNglRapkj+tS/n88ScS5Fn1XKafPYX+XT7DzM251pY+oCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// If bis is day D, Abgelaufen is true from D+1. Gueltig stays true through D+30, and Grund
        /// becomes "abgelaufen" from D+31.
        /// </summary>
        const int KULANZ_TAGE = 30;

        public static bool Vorhanden;
        public static bool Gueltig;
        public static bool Abgelaufen;

        public static readonly bool ERZWINGEN = false;

        public static bool Hat(string funktion)
        {
            // While ERZWINGEN is false, every feature name returns true without taking the lock.
            if (!ERZWINGEN) return true;
            bool gesperrt = false;
            try
            {
                System.Threading.Monitor.Enter(schloss, ref gesperrt);
                // Feature names are stored lower-case and compared ordinally, so a caller must
                // pass the lower-case name.
                return Gueltig && funktionen.Contains(funktion);
            }
            finally
            {
                if (gesperrt) System.Threading.Monitor.Exit(schloss);
            }
        }

        public static void Lies()
        {
            // Gesperrt, damit Hat() und Zustand() keinen halb geschriebenen Stand sehen.
            bool gesperrt = false;
            try
            {
                System.Threading.Monitor.Enter(schloss, ref gesperrt);
                // Every field is reset first, so Lies can be called again and a removed or broken
                // license clears the previous state.
                Kunde = ""; Grund = ""; Bis = DateTime.MinValue;
                Vorhanden = false; Gueltig = false; Abgelaufen = false;
                funktionen = new HashSet<string>(StringComparer.Ordinal);
                string wert = "";
                try
                {
                    using (RegistryKey schlussel = Registry.LocalMachine.OpenSubKey(SCHLUESSEL))
                    {
                        // A missing key, a missing value or a registry error all leave wert empty
                        // and lead to Grund "keine".
                        if (schlussel != null) wert = Convert.ToString(schlussel.GetValue("Lizenz") ?? "").Trim();
                    }
                }
                catch { }
                if (wert.Length == 0) { Grund = "keine"; return; }
                Vorhanden = true;
                try
                {
                    int punkt = wert.IndexOf('.');
                    // The string is split at the first dot. A missing dot or an empty payload part
                    // gives punkt <= 0; strings longer than 4096 characters are rejected.
                    if (punkt <= 0 || wert.Length > 4096) { Grund = "Aufbau ungültig"; return; }
                    // Invalid base64 throws. The catch below then stores the message, and
                    // Vorhanden stays true.
                    byte[] nutzlast = Convert.FromBase64String(wert.Substring(0, punkt));
                    byte[] signatur = Convert.FromBase64String(wert.Substring(punkt + 1));
                    using (RSA schluessel = RSA.Create())
                    {
                        schluessel.FromXmlString(OEFFENTLICH);
                        // The signature is checked over the raw payload bytes before any text is
                        // parsed.
                        if (!schluessel.VerifyData(nutzlast, signatur, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        { Grund = "Signatur ungültig"; return; }
                    }
                    string inhalt = Encoding.UTF8.GetString(nutzlast);
                    DateTime bis = DateTime.MinValue;
                    string kunde = "";
                    // Keys are trimmed and lower-cased, and unknown keys and pairs without a key
                    // are skipped. A later "bis" overwrites an earlier one, and a later unparsable
                    // one resets it to MinValue.
                    foreach (string paar in inhalt.Split(';'))
                    {
                        int gleich = paar.IndexOf('=');
                        if (gleich <= 0) continue;
                        string s = paar.Substring(0, gleich).Trim().ToLowerInvariant();
                        string f = paar.Substring(gleich + 1).Trim();
                        if (s == "kunde") kunde = f;
                        else if (s == "bis") DateTime.TryParseExact(f, "yyyy-MM-dd", INV, DateTimeStyles.None, out bis);
                        else if (s == "funktionen")
                        {
                            foreach (string n in f.Split(','))
                            {
                                string t = n.Trim().ToLowerInvariant();
                                if (t.Length > 0) funktionen.Add(t);
                            }
                        }
                    }
                    // An unparsable or missing date leaves MinValue and rejects the license.
                    // Features parsed so far stay in the set, but Hat still requires Gueltig.
                    if (bis == DateTime.MinValue) { Grund = "ohne Ablaufdatum"; return; }
                    Kunde = kunde; Bis = bis;
                    Abgelaufen = DateTime.Today > bis;
                    // The grace period starts from the end date; see KULANZ_TAGE for the
                    // day-by-day effect.
                    Gueltig = DateTime.Today <= bis.AddDays(KULANZ_TAGE);
                    if (!Gueltig) Grund = "abgelaufen";
                }
                catch (Exception e) { Grund = e.Message; }
            }
            finally
            {
                if (gesperrt) System.Threading.Monitor.Exit(schloss);
            }
        }

        // Lesbarer Lizenzzustand für die Anzeige.
        public static string Zustand()
        {
            bool gesperrt = false;
            string Ergebnis;

            try
            {
                System.Threading.Monitor.Enter(schloss, ref gesperrt);
                // Check order: no license, then invalid (with the expiry date when the reason is
                // "abgelaufen"), then valid.
                if (!Vorhanden) return "Keine Lizenz";
                if (!Gueltig) return Grund == "abgelaufen"
                    ? Sprache.T("Lizenz abgelaufen am {0}", Bis.ToString("d", Sprache.Zahlen))
                    : Sprache.T("Lizenz ungültig") + " (" + Grund + ")";
                Ergebnis = Sprache.T("Lizenz gültig bis {0}", Bis.ToString("d", Sprache.Zahlen));
                if (Kunde.Length > 0) Ergebnis = Kunde + ": " + Ergebnis;
                // During the grace period a valid text gets a "(+30)" suffix, for example "Kunde:
                // Lizenz gültig bis …. (+30)".
                if (Abgelaufen) Ergebnis += " (+" + KULANZ_TAGE + ")";
            }
            finally { if (gesperrt) System.Threading.Monitor.Exit(schloss); }

            return Ergebnis;
        }
    }
}
