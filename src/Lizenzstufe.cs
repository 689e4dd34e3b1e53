/*
 * Maps the edition named in config.json to a level from 0 to 2 and decides whether a feature is
 * available at that level. One table gives each feature its minimum level; another maps prefixes
 * of configuration key paths to feature names, so a key can be traced to the feature that gates
 * it. Konfig.Darf passes its Stufe to Frei. Grund and Name produce display texts via Sprache.T.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WinTorravo
{
    // Lizenzstufe aus `license.edition` in config.json: free | registered | pro, sonst free.
    // Jede Funktion benötigt eine Mindeststufe; Konfigurationspfade werden Funktionen zugeordnet.
    public static class Lizenzstufe
    {
        /// <summary>
        /// The values equal the indices in WERTE, and the checks use &gt;=, so a higher number must
        /// always mean more features.
        /// </summary>
        public const int FREI = 0;
        public const int REGISTRIERT = 1;
        public const int PROFESSIONAL = 2;

        // Index = Stufe.
        public static readonly string[] WERTE = { "free", "registered", "pro" };

        // Funktion -> benötigte Stufe; unbekannte Funktionen sind frei.
        static readonly object[,] FUNKTIONEN = {
            { "touch", REGISTRIERT }, { "praesentation", REGISTRIERT }, { "intune", REGISTRIERT },
            { "supportkarte", REGISTRIERT }, { "meldewege", REGISTRIERT }, { "buchstabiertafel", REGISTRIERT },
            { "energie", PROFESSIONAL }, { "mecm", PROFESSIONAL }, { "gpupdate", PROFESSIONAL },
            { "traysymbol.eigen", PROFESSIONAL }, { "update", PROFESSIONAL }, { "inventar", PROFESSIONAL },
            { "verbindungsprofil", PROFESSIONAL }
        };

        // Präfix -> Funktion; es gilt der erste Treffer.
        static readonly string[,] PFADE = {
            { "toggles.touch.", "touch" }, { "toggles.presentationMode.", "praesentation" },
            { "actions.intuneSync.", "intune" },
            { "support.showContact", "supportkarte" }, { "support.phone", "supportkarte" }, { "support.email", "supportkarte" },
            { "actions.callHelpdesk.", "meldewege" }, { "actions.ticket.", "meldewege" }, { "support.ticketUrl", "meldewege" },
            { "actions.emergency.", "meldewege" }, { "support.emergencyUrl", "meldewege" }, { "actions.privacyIncident.", "meldewege" },
            { "support.privacyIncidentUrl", "meldewege" }, { "phoneView.spellTable", "buchstabiertafel" },
            { "power.", "energie" },
            { "actions.mecm.", "mecm" }, { "actions.gpupdate.", "gpupdate" }, { "update.", "update" },
            { "phoneView.inventoryPath", "inventar" },
            { "phoneView.officeSubnets", "verbindungsprofil" },
            { "phoneView.officeSsids", "verbindungsprofil" }, { "phoneView.vpnSubnets", "verbindungsprofil" }
        };

        // Unbekannte Schreibweise -> FREI.
        public static int Lies(string wert)
        {
            // For example, " PRO " becomes "pro" and gives 2, while "enterprise" or null gives -1
            // and falls back to 0.
            int r = Array.IndexOf(WERTE, (wert ?? "").Trim().ToLowerInvariant());
            return r < 0 ? FREI : r;
        }

        // Benötigte Stufe einer Funktion.
        public static int Noetig(string funktion)
        {
            // Exact ordinal comparison, so "Energie" is not found and counts as free.
            for (int i = 0; i < FUNKTIONEN.GetLength(0); i++)
                if ((string)FUNKTIONEN[i, 0] == funktion) return (int)FUNKTIONEN[i, 1];
            return FREI;
        }

        // Reicht die Stufe für die Funktion?
        public static bool Frei(string funktion, int stufe)
        {
            // For example, level 1 with "mecm", which needs 2, gives false.
            return stufe >= Noetig(funktion);
        }

        // Funktion zu einem Konfigurationspfad; "" = keiner Funktion zugeordnet.
        public static string FunktionZuPfad(string pfad)
        {
            pfad = pfad ?? "";
            // The first matching prefix wins. Entries ending in "." cover a whole section; the
            // others match any key that starts with that text. "power.lidModes" gives "energie",
            // while "phoneView.spell" matches nothing and gives "".
            for (int i = 0; i < PFADE.GetLength(0); i++)
                if (pfad.StartsWith(PFADE[i, 0], StringComparison.Ordinal)) return PFADE[i, 1];
            return "";
        }

        public static string Grund(string funktion)
        {
            // Any need below PROFESSIONAL, including features that are free anyway, gets the
            // registration text.
            return Noetig(funktion) >= PROFESSIONAL ? Sprache.T("Benötigt Professional") : Sprache.T("Benötigt Registrierung");
        }

        public static string Name(int stufe)
        {
            // "Professional" is not translated. Any level other than 1, including a negative one,
            // below this line shows as "Frei".
            if (stufe >= PROFESSIONAL) return "Professional";
            return stufe == REGISTRIERT ? Sprache.T("Registriert") : Sprache.T("Frei");
        }
    }
}
