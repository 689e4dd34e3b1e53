/*
 * Translates the program's user-facing text at run time, using the German wording itself as the
 * lookup key. The static constructor turns one flat four-column string array into one dictionary
 * per language. Setze then sets the shared index wahl from a call argument, a configuration value
 * or the system UI language, and every later call to T, Code, Deutsch, Zahlen and GB reads that
 * index. T first tries an exact dictionary hit, then splits off a known German lead-in, translates
 * it from a small parallel table and translates the remainder recursively. The formatting overload
 * and the byte formatter use the culture of the chosen language, so numbers and dates follow the
 * same language as the words.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace WinTorravo
{
    // Mehrsprachigkeit. Vorderseite, Hinweise und Werkzeugspitzen laufen durch
    // T() mit dem deutschen Text als Schlüssel, die Fassungen der übrigen
    // Sprachen stehen in Tabellen(). Was dort fehlt, bleibt deutsch.
    internal static class Sprache
    {
        /// <summary>
        /// This is the column order for the whole class: index 0 is German, 1 English, 2 French and
        /// 3 Spanish. KULTUREN, each VORN row and each four-string row in Tabellen use the same
        /// positions. Tabellen steps through its array with a literal stride of 4, so that array's
        /// row width and the length of this list have to agree.
        /// </summary>
        public static readonly string[] CODES = { "de", "en", "fr", "es" };
        /// <summary>
        /// Index of the active language in CODES. As a static int it starts at 0, so until Setze
        /// runs everything comes out German and T returns its input unchanged. Setze only stores an
        /// index returned by Spalte, or 1, so the value stays within 0 to 3. That keeps the array
        /// lookups in Code, Zahlen and T in range.
        /// </summary>
        private static int wahl;
        /// <summary>
        /// Returns the canonical two-letter code of the active language, for example "fr" once
        /// Setze has resolved to index 2. It is one of the four strings in CODES, never the
        /// caller's original spelling such as " FR ".
        /// </summary>
        public static string Code { get { return CODES[wahl]; } }
        /// <summary>
        /// True only while index 0 is active, which is the same condition under which T hands its
        /// input back untouched.
        /// </summary>
        public static bool Deutsch { get { return wahl == 0; } }
        /// <summary>
        /// Cultures parallel to CODES, with the region fixed to Germany, the United States, France
        /// and Spain. A system running de-AT therefore still gets de-DE number and date patterns
        /// once German is chosen. CultureInfo.GetCultureInfo returns cached read-only instances, so
        /// callers of Zahlen cannot alter them.
        /// </summary>
        private static readonly System.Globalization.CultureInfo[] KULTUREN =
        {
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
            System.Globalization.CultureInfo.GetCultureInfo("en-US"),
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
            System.Globalization.CultureInfo.GetCultureInfo("es-ES")
        };
        /// <summary>
        /// Format provider for the active language, used by the T overload with values and by GB.
        /// It decides decimal separators and date patterns: 1.5 formatted with "0.0" gives "1,5"
        /// under de-DE, fr-FR and es-ES, but "1.5" under en-US.
        /// </summary>
        public static System.Globalization.CultureInfo Zahlen { get { return KULTUREN[wahl]; } }

        // Wortanfänge, die getrennt vom übrigen Text übersetzt werden
        private static readonly string[,] VORN =
        {
            {"Fehler: ", "Error: ", "Erreur : ", "Error: "},
            {"MECM: ", "MECM: ", "MECM : ", "MECM: "},
            {"Intune: ", "Intune: ", "Intune : ", "Intune: "},
            {"Touch-Display: ", "Touch display: ", "Écran tactile : ", "Pantalla táctil: "},
            {"Präsentationsmodus: ", "Presentation mode: ", "Mode présentation : ", "Modo presentación: "},
            {"Lizenz: ", "License: ", "Licence : ", "Licencia: "},
            {"Konfiguration: ", "Configuration: ", "Configuration : ", "Configuración: "},
            {"GPUpdate: ", "GPUpdate: ", "GPUpdate : ", "GPUpdate: "},
            {"Energie: ", "Power: ", "Énergie : ", "Energía: "},
        };

        /// <summary>
        /// Maps a language code to its column in CODES, or to -1 when there is none. Only bare
        /// two-letter codes match. " EN " becomes "en" and returns 1, while "en-US" becomes
        /// "en-us", matches no entry and returns -1, as do "it" and any unknown text. Setze relies
        /// on the -1 to move on to its next source.
        /// </summary>
        private static int Spalte(string code)
        {
            // Checked first because Trim on a null string would throw. Null and empty both count
            // as no choice, so a missing call argument or an empty configuration value simply
            // falls through to the next source.
            if (string.IsNullOrEmpty(code)) return -1;
            // Trimming and invariant lower-casing make the match independent of stray spaces and
            // letter case. The invariant culture keeps the result the same whatever casing rules
            // the current culture has, for example Turkish casing of the letter I.
            code = code.Trim().ToLowerInvariant();
            // Plain ordinal equality over the four codes. The codes are distinct, so at most one
            // entry can match.
            for (int i = 0; i < CODES.Length; i++) if (CODES[i] == code) return i;
            // Reached for any non-empty code that is still outside the list after normalising,
            // such as "pt" or "de-de".
            return -1;
        }

        /// <summary>
        /// Reports the system's user-interface language as one of the supported codes, falling back
        /// to "en". A UI culture of de-AT has TwoLetterISOLanguageName "de" and yields "de". An
        /// it-IT culture yields "it", which Spalte rejects, so the result is "en". The invariant
        /// culture reports "iv" and likewise ends in "en".
        /// </summary>
        public static string SystemCode()
        {
            // Any exception while reading the current UI culture is swallowed and answered with
            // "en", so Setze always gets a usable code from this step.
            try
            {
                // CurrentUICulture belongs to the calling thread, so the answer reflects that
                // thread's UI culture at the moment of the call.
                int n = Spalte(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
                // Returns the entry from CODES rather than the system string, so the value is
                // already lower-case and exactly one of the four codes.
                return n >= 0 ? CODES[n] : "en";
            }
            catch { return "en"; }
        }

        // Vorrang: Aufruf, dann Konfigurationsdatei, dann System, sonst Englisch
        public static void Setze(string konfig, string aufruf)
        {
            // Stops at the first source that names a supported code. With aufruf "FR" and konfig
            // "es", Spalte("FR") returns 2, so French is used even though the file asks for
            // Spanish. With aufruf null and konfig "xx", both give -1 and the system language
            // decides.
            int n = Spalte(aufruf);
            // Consulted only when the call argument is missing, empty or unsupported. An
            // unsupported configuration value is passed over in the same silent way, not reported.
            if (n < 0) n = Spalte(konfig);
            // SystemCode already narrows the system language to a supported code or "en". This
            // step therefore picks German, French or Spanish only when the operating system's UI
            // is in that language, and English otherwise.
            if (n < 0) n = Spalte(SystemCode());
            // Every later translation and format call reads the stored index; 1 is the English
            // column. Calling Setze again replaces the choice, but strings translated before that
            // keep the language they were produced in.
            wahl = n < 0 ? 1 : n;
        }

        /// <summary>
        /// Runs once, before the first use of any static member. It runs after the field
        /// initialisers for CODES, KULTUREN and VORN, and Tabellen needs CODES.Length from them. If
        /// building the tables threw, the runtime would raise TypeInitializationException on every
        /// later access to the class, so the table data has to stay well-formed.
        /// </summary>
        static Sprache() { tabellen = Tabellen(); }

        /// <summary>
        /// Translates German text into the active language in up to three stages: exact dictionary
        /// lookup, then splitting off a lead-in from VORN, then falling back to the input. Matching
        /// is ordinal throughout, so case, spacing and punctuation must equal the key exactly.
        /// "fehler: x" finds nothing and stays German, as does a text ending in three dots instead
        /// of the ellipsis character "…".
        /// </summary>
        public static string T(string deutsch)
        {
            // Under German the input is returned as is; tabellen[0] is never filled anyway,
            // because Tabellen only writes columns 1 to 3. Null comes back as null and the empty
            // string as empty. The empty case also ends the recursion below when a text is only a
            // lead-in: "Fehler: " in English gives "Error: " plus T(""), which is "Error: ".
            if (wahl == 0 || string.IsNullOrEmpty(deutsch)) return deutsch;
            string uebersetzt;
            // A whole-text hit wins over any lead-in split. A full sentence present in the table
            // therefore keeps its own wording even if it starts with one of the VORN prefixes.
            if (tabellen[wahl].TryGetValue(deutsch, out uebersetzt)) return uebersetzt;
            // VORN rows are tried from top to bottom, and the first German prefix that matches,
            // including its trailing space, is used. The prefix is replaced by the active
            // language's column, and the rest goes through T again, so stacked lead-ins resolve
            // one by one. "Fehler: Intune: Zeitüberschreitung" becomes "Error: Intune: Timeout" in
            // English and "Erreur : Intune : Délai dépassé" in French. Each call removes a
            // non-empty prefix, so the recursion always ends.
            for (int i = 0; i < VORN.GetLength(0); i++) if (deutsch.StartsWith(VORN[i, 0], StringComparison.Ordinal))
                return VORN[i, wahl] + T(deutsch.Substring(VORN[i, 0].Length));
            // Reached with neither a table hit nor a known lead-in, so the German text is shown
            // unchanged; texts absent from Tabellen appear this way. After a split the remainder
            // falls back on its own, so "Energie: 42" comes out as "Power: 42". Rows such as
            // "MECM: " keep their wording, yet still let the remainder be translated and add the
            // French space before the colon.
            return deutsch;
        }

        /// <summary>
        /// Translates the format string first and only then fills in the values, so the
        /// placeholders must appear in the translated wording too. T("{0} Kerne", 8) gives "8
        /// cores" in English and "8 cœurs" in French. The key is therefore the unformatted German
        /// pattern, never the finished sentence. A call with a single string binds to the overload
        /// above, so braces in such a text are never interpreted.
        /// </summary>
        public static string T(string deutsch, params object[] werte)
        {
            // Values are formatted with the active culture. With 12.5 in "Akku {0} %", English
            // gives "Battery 12.5 %" and German gives "Akku 12,5 %". string.Format throws
            // FormatException when the pattern refers to an index beyond the values supplied, and
            // ArgumentNullException when the pattern itself is null.
            return string.Format(Zahlen, T(deutsch), werte);
        }

        // Kapazität und Speicher. 1 GB sind hier 2^30 Byte
        public static string GB(long bytes)
        {
            // Divides in floating point and rounds to one decimal with the active culture's
            // separator. A disk of 500107862016 bytes is 465.76… units of 2^30, shown as "465.8
            // GB" in English and "465,8 GB" in German. Zero gives "0.0 GB" in English, and a
            // negative count keeps its minus sign. The unit stays "GB" in every language and never
            // passes through T.
            return (bytes / 1073741824.0).ToString("0.0", Zahlen) + " GB";
        }

        /// <summary>
        /// One dictionary per language column, indexed like CODES and filled once by the static
        /// constructor. Entry 0 stays empty because German text is its own key and T never looks
        /// there.
        /// </summary>
        private static readonly Dictionary<string, string>[] tabellen;

        /// <summary>
        /// Builds the per-language lookup tables from the flat text array. Each dictionary maps a
        /// German key to one language's wording, so one German string reaches English, French or
        /// Spanish through three separate dictionaries, chosen by wahl at lookup time.
        /// </summary>
        private static Dictionary<string, string>[] Tabellen()
        {
            // Read as consecutive rows of four: German key, English, French, Spanish, in the order
            // of CODES. Position alone ties a translation to its key, so a row with a missing or
            // extra string shifts every later row into the wrong columns. A German key may appear
            // more than once, as "kein Netz" does, and the later row wins. Identical text in
            // several columns keeps names such as Intune or GPUpdate unchanged.
            string[] texte =
            {
                // Wörter und Knöpfe
                "Gerät","Device","Appareil","Dispositivo",
                "Aktionen","Actions","Actions","Acciones",
                "Schalter","Switches","Interrupteurs","Interruptores",
                "Support","Support","Support","Soporte",
                "Benutzer","User","Utilisateur","Usuario",
                "Domäne","Domain","Domaine","Dominio",
                "Arbeitsgruppe","Workgroup","Groupe de travail","Grupo de trabajo",
                "Entra ID","Entra ID","Entra ID","Entra ID",
                "Hybrid (Domäne und Entra ID)","Hybrid (domain and Entra ID)","Hybride (domaine et Entra ID)","Híbrido (dominio y Entra ID)",
                "Hybrid","Hybrid","Hybride","Híbrido",
                "Beigetreten","Joined","Joint","Unido",
                "Nicht beigetreten","Not joined","Non joint","No unido",
                "Mandant","Tenant","Locataire","Inquilino",
                "Gerät zuletzt synchronisiert {0}","device last synced {0}","appareil synchronisé le {0}","dispositivo sincronizado el {0}",
                "Intune","Intune","Intune","Intune",
                "Zuletzt erfolgreich {0}","Last success {0}","Dernier succès {0}","Último éxito {0}",
                "erfolgreich","successful","réussie","correcta",
                "Noch nie synchronisiert","Never synced","Jamais synchronisé","Nunca sincronizado",
                "Fehlgeschlagen {0}","Failed {0}","Échec {0}","Error {0}",
                "Synchronisierung läuft seit {0} s…","sync running for {0} s…","synchronisation en cours depuis {0} s…","sincronización en curso desde hace {0} s…",
                "Synchronisierung abgeschlossen {0}","sync completed {0}","synchronisation terminée {0}","sincronización completada {0}",
                "Synchronisierung fehlgeschlagen {0}","sync failed {0}","synchronisation échouée {0}","sincronización fallida {0}",
                "angestoßen, keine Rückmeldung nach {0} s","triggered, no response after {0} s","lancée, pas de réponse après {0} s","iniciada, sin respuesta tras {0} s",
                "nur Apps und Skripte","apps and scripts only","applications et scripts seulement","solo aplicaciones y scripts",
                "Hersteller","Manufacturer","Fabricant","Fabricante",
                "Modell","Model","Modèle","Modelo",
                "Seriennummer","Serial number","N° de série","N.º de serie",
                "CPU","CPU","Processeur","CPU",
                "RAM","RAM","Mémoire","RAM",
                "Datenträger","Disk","Disque","Disco",
                "Betriebszeit","Uptime","Allumé depuis","Encendido desde",
                "Windows","Windows","Windows","Windows",
                "Neustart ausstehend","restart pending","redémarrage en attente","reinicio pendiente",
                "{0} frei von {1}","{0} free of {1}","{0} libres sur {1}","{0} libres de {1}",
                "{0} belegt von {1}","{0} used of {1}","{0} utilisés sur {1}","{0} usados de {1}",
                "{0} Kerne","{0} cores","{0} cœurs","{0} núcleos",
                "LAN","LAN","Réseau filaire","LAN",
                "WLAN","Wi-Fi","Wi-Fi","Wi-Fi",
                "VPN","VPN","VPN","VPN",
                "Netz","Network","Réseau","Red",
                "statisch","static","statique","estática",
                "DHCP","DHCP","DHCP","DHCP",
                "kein Netz","no network","pas de réseau","sin red",
                "Kein IPv4","No IPv4","Pas d'IPv4","Sin IPv4",
                "manuell","manual","manuelle","manual",
                "WWAN","Mobile broadband","Haut débit mobile","Banda ancha móvil",
                "aus","off","désactivé","desactivado",
                "nur verbindungslokal","link-local only","lien local uniquement","solo enlace local",
                "im System abgeschaltet","disabled system-wide","désactivé dans le système","desactivado en el sistema",
                "{0} weitere","{0} more","{0} autres","{0} más",
                "Gateway","Gateway","Passerelle","Puerta de enlace",
                "DHCP-Server","DHCP server","Serveur DHCP","Servidor DHCP",
                "primär","primary","principal","principal",
                "{0} Tage {1} Std.","{0} days {1} h","{0} j {1} h","{0} días {1} h",
                "{0} Std. {1} Min.","{0} h {1} min","{0} h {1} min","{0} h {1} min",
                "Wird gelesen…","Reading…","Lecture…","Leyendo…",
                "Nicht verfügbar","Not available","Non disponible","No disponible",
                "Update","Update","Mise à jour","Actualización",
                "Touch-Display","Touch display","Écran tactile","Pantalla táctil",
                "Präsentationsmodus","Presentation mode","Mode présentation","Modo presentación",
                "Ein","On","Activé","Activado",
                "Aus","Off","Désactivé","Desactivado",
                "Bildschirm bleibt an","Screen stays on","Écran reste allumé","Pantalla encendida",
                "Neustart nötig","Restart required","Redémarrage requis","Reinicio necesario",
                "Administratorrechte nötig","Administrator rights required","Droits d'administrateur requis","Se requieren derechos de administrador",
                "Abgebrochen","Cancelled","Annulé","Cancelado",
                "Fehlgeschlagen, Einzelheiten in {0}","Failed, details in {0}","Échec, détails dans {0}","Error, detalles en {0}",
                "Zugriff verweigert (Administratorrechte nötig)","Access denied (administrator rights required)","Accès refusé (droits d'administrateur requis)","Acceso denegado (se requieren derechos de administrador)",
                "Keine Intune-Registrierung gefunden","No Intune enrollment found","Aucune inscription Intune trouvée","No se encontró ninguna inscripción en Intune",
                "nicht freigeschaltet","not enabled","non activé","no habilitado",
                "Nicht vorhanden","Not present","Absent","No presente",
                "Dienst nicht erreichbar","Service not reachable","Service injoignable","Servicio no accesible",
                "wird geschaltet…","switching…","commutation…","cambiando…",
                "Support-Info kopieren","Copy support info","Copier les infos support","Copiar info de soporte",
                "Aktualisieren","Refresh","Actualiser","Actualizar",
                "Intune-Sync","Intune sync","Synchro Intune","Sincronización Intune",
                "GPUpdate","GPUpdate","GPUpdate","GPUpdate",
                "Computerrichtlinie","Machine policy","Stratégie ordinateur","Directiva de equipo",
                "Benutzerrichtlinie","User policy","Stratégie utilisateur","Directiva de usuario",
                "Hardwareinventur","Hardware inventory","Inventaire matériel","Inventario de hardware",
                "Softwareinventur","Software inventory","Inventaire logiciel","Inventario de software",
                "App-Bewertung","App evaluation","Évaluation des applications","Evaluación de aplicaciones",
                "Update-Scan","Update scan","Analyse des mises à jour","Análisis de actualizaciones",
                "Updates auswerten","Update evaluation","Évaluation des mises à jour","Evaluación de actualizaciones",
                "Discovery","Discovery","Découverte","Detección",
                "Software-Messung","Software metering","Mesure logicielle","Medición de software",
                "Installationsquellen","Source list","Sources d'installation","Orígenes de instalación",
                "Richtlinie auswerten","Policy evaluation","Évaluation de la stratégie","Evaluación de directiva",
                "Benutzerrichtlinie auswerten","User policy evaluation","Évaluation de la stratégie utilisateur","Evaluación de directiva de usuario",
                "Support-Info in die Zwischenablage kopiert","Support info copied to the clipboard","Infos support copiées dans le presse-papiers","Info de soporte copiada al portapapeles",
                "{0} kopiert","{0} copied","{0} copié","{0} copiado",
                "Synchronisierung angestoßen","sync triggered","synchronisation lancée","sincronización iniciada",
                "{0} angestoßen","{0} triggered","{0} lancé","{0} iniciado",
                "wird angestoßen…","triggering…","lancement…","iniciando…",
                "Gruppenrichtlinien werden aktualisiert…","Updating group policy…","Mise à jour des stratégies de groupe…","Actualizando directivas de grupo…",
                "Gruppenrichtlinien aktualisiert","Group policy updated","Stratégies de groupe mises à jour","Directivas de grupo actualizadas",
                "Gruppenrichtlinien: Computer aktualisiert, Benutzer fehlgeschlagen","Group policy: computer updated, user failed","Stratégies : ordinateur mis à jour, utilisateur en échec","Directivas: equipo actualizado, usuario con error",
                "Nicht freigeschaltet","Not enabled","Non activé","No habilitado",
                "In Arbeit","In progress","En cours","En desarrollo",
                "Nicht konfiguriert","Not configured","Non configuré","No configurado",
                "Keine Domäne","No domain","Pas de domaine","Sin dominio",
                "Helpdesk anrufen","Call helpdesk","Appeler le support","Llamar al soporte",
                "Touch-Display nicht vorhanden","no touch display","pas d'écran tactile","sin pantalla táctil",
                "Dienst antwortet nicht","service does not respond","le service ne répond pas","el servicio no responde",
                "Dienst lehnt ab: {0}","service refused: {0}","service refusé : {0}","servicio rechazado: {0}",
                "Dienst wird gestartet…","Service starting…","Démarrage du service…","Iniciando servicio…",
                "Zu schnell hintereinander, bitte kurz warten","Too fast, please wait a moment","Trop rapide, patientez un instant","Demasiado rápido, espere un momento",
                "Zeitüberschreitung","Timeout","Délai dépassé","Tiempo de espera agotado",
                "Telefon","Phone","Téléphone","Teléfono",
                "E-Mail","Email","E-mail","Correo",
                "Ticket erstellen","Create ticket","Créer un ticket","Crear ticket",
                "IT-Notfall melden","Report IT emergency","Signaler une urgence IT","Notificar emergencia TI",
                "Datenschutzvorfall melden","Report data protection incident","Signaler un incident de protection des données","Notificar incidente de protección de datos",
                "Adresse ungültig","Invalid address","Adresse invalide","Dirección no válida",
                "Adresse nicht erlaubt: {0}","Address not allowed: {0}","Adresse non autorisée : {0}","Dirección no permitida: {0}",
                // Energie und Deckel
                "Energie","Power","Énergie","Energía",
                "Akku","Battery","Batterie","Batería",
                "Deckel","Lid","Capot","Tapa",
                "Rest {0}","{0} left","reste {0}","quedan {0}",
                "Offen","Open","Ouvert","Abierta",
                "Zu seit {0}","Closed for {0}","Fermé depuis {0}","Cerrada desde hace {0}",
                "Unbekannt","Unknown","Inconnu","Desconocido",
                "{0} externe Bildschirme","{0} external displays","{0} écrans externes","{0} pantallas externas",
                "1 externer Bildschirm","1 external display","1 écran externe","1 pantalla externa",
                "keine externen Bildschirme","no external display","aucun écran externe","sin pantallas externas",
                "Zuklappen","Lid closed","Capot fermé","Al cerrar",
                "{0} (Netz) · {1} (Akku)","{0} (AC) · {1} (battery)","{0} (secteur) · {1} (batterie)","{0} (red) · {1} (batería)",
                "Energiesparmodus nach {0} Min.","Sleep after {0} min","Veille après {0} min","Suspensión tras {0} min",
                "Energiesparmodus: Nie","Sleep: never","Veille : jamais","Suspensión: nunca",
                "Energiesparmodus: {0}","Sleep: {0}","Veille : {0}","Suspensión: {0}",
                "nach {0} Min.","after {0} min","après {0} min","tras {0} min",
                "nie","never","jamais","nunca",
                "gestern, {0}","yesterday, {0}","hier, {0}","ayer, {0}",
                "erlaubt {0} bis {1}","allowed {0} to {1}","autorisé {0} à {1}","permitido {0} a {1}",
                "Deckel zu","Lid closed","Capot fermé","Tapa cerrada",
                "erfolgreich {0}","succeeded {0}","réussi {0}","con éxito {0}",
                // Einstelldialog
                "Änderungen speichern?","Save changes?","Enregistrer les modifications ?","¿Guardar los cambios?",
                "Nicht speichern","Don't save","Ne pas enregistrer","No guardar",
                "Abbrechen","Cancel","Annuler","Cancelar",
                "Energiesparplan","Power plan","Plan d'alimentation","Plan de energía",
                "Nichts unternehmen","Do nothing","Ne rien faire","No hacer nada",
                "Energie sparen","Sleep","Veille","Suspender",
                "Ruhezustand","Hibernate","Veille prolongée","Hibernar",
                "Herunterfahren","Shut down","Arrêter","Apagar",
                "Beim Zuklappen","When the lid closes","À la fermeture du capot","Al cerrar la tapa",
                "Wie Windows","Windows default","Comme Windows","Como Windows",
                "Nach {0} Min.","After {0} min","Après {0} min","Tras {0} min",
                "Weiterlaufen","Keep running","Continuer","Seguir encendido",
                // Satzbausteine
                "Minuten","minutes","minutes","minutos",
                "Nach","After","Après","Tras",
                "Bildschirm aus, Rechner läuft. Nach {0} Min. ohne Aufklappen oder Dock: Energie sparen.","Screen off, computer keeps running. After {0} min without opening or docking: sleep.","Écran éteint, l'ordinateur continue. Après {0} min sans ouverture ni station : veille.","Pantalla apagada, el equipo sigue. Tras {0} min sin abrir ni acoplar: suspender.",
                "Läuft zugeklappt weiter, auch auf Akku. Bei {0} % Akku: Ruhezustand.","Keeps running with the lid closed, even on battery. At {0} % battery: hibernate.","Continue capot fermé, même sur batterie. À {0} % de batterie : veille prolongée.","Sigue encendido con la tapa cerrada, incluso con batería. Al {0} % de batería: hibernar.",
                "Gilt bis zur nächsten Anmeldung.","Applies until the next sign-in.","Valable jusqu'à la prochaine connexion.","Vigente hasta el próximo inicio de sesión.",
                "Energie sparen in {0}","Sleep in {0}","Veille dans {0}","Suspensión en {0}",
                "nicht aktiviert","not enabled","non activée","no activada",
                // Schalter und Ereignisse
                "wird umgestellt…","switching…","changement…","cambiando…",
                "Deckelaktion umgestellt","Lid action changed","Action du capot modifiée","Acción de la tapa cambiada",
                "Energie sparen abgebrochen: Deckel geöffnet","Sleep cancelled: lid opened","Veille annulée : capot ouvert","Suspensión cancelada: tapa abierta",
                "Energie sparen abgebrochen: angedockt","Sleep cancelled: docked","Veille annulée : station connectée","Suspensión cancelada: acoplado",
                "Modus nach Anmeldung zurückgesetzt","Mode reset after sign-in","Mode réinitialisé après connexion","Modo restablecido tras iniciar sesión",
                // Dienste und Drucker
                "Läuft","Running","En cours","En ejecución",
                "Gestoppt","Stopped","Arrêté","Detenido",
                "Nicht installiert","Not installed","Non installé","No instalado",
                "Internet erreichbar","internet reachable","Internet joignable","Internet accesible",
                "Internet nicht erreichbar","internet not reachable","Internet injoignable","Internet no accesible",
                "Wird geprüft…","Checking…","Vérification…","Comprobando…",
                "Einstellungen","Settings","Paramètres","Configuración",
                "Gerätename","Device name","Nom de l'appareil","Nombre del dispositivo",
                "Anzeigen","Show","Afficher","Mostrar",
                "Ausblenden","Hide","Masquer","Ocultar",
                "Im Flyout, Fehlendes ausgegraut","In the flyout, missing items greyed out","Dans le flyout, manquant grisé","En el flyout, lo que falta en gris",
                "Immer im Flyout","Always in the flyout","Toujours dans le flyout","Siempre en el flyout",
                "Nur mit Akku oder Deckel","Only with a battery or lid","Seulement avec batterie ou capot","Solo con batería o tapa",
                "Nie im Flyout","Never in the flyout","Jamais dans le flyout","Nunca en el flyout",
                "Ticket-Adresse","Ticket address","Adresse du ticket","Dirección del ticket",
                "Notfall-Adresse","Emergency address","Adresse d'urgence","Dirección de emergencia",
                "Datenschutz-Adresse","Data protection address","Adresse protection des données","Dirección de protección de datos",
                "Platzhalter: {0}","Placeholders: {0}","Variables : {0}","Marcadores: {0}",
                "Dienst verbunden","Service connected","Service connecté","Servicio conectado",
                "Nicht erreichbar","Not reachable","Non joignable","No accesible",
                "wenig frei","low on space","peu d'espace libre","poco espacio libre",
                "Min.","min","min","min",
                "Netzbetrieb","AC power","Sur secteur","Con red eléctrica",
                "Akkubetrieb","On battery","Sur batterie","Con batería",
                "Wie Windows: Beim Zuklappen gilt die Windows-Einstellung.","Like Windows: the Windows setting applies when the lid closes.","Comme Windows : à la fermeture, le réglage Windows s'applique.","Como Windows: al cerrar, se aplica el ajuste de Windows.",
                // Informationsbereich
                "Prozessor","Processor","Processeur","Procesador",
                "Arbeitsspeicher","Memory","Mémoire","Memoria",
                "Ethernet","Ethernet","Ethernet","Ethernet",
                "Hell","Light","Clair","Claro",
                "Dunkel","Dark","Sombre","Oscuro",
                "Design","Theme","Thème","Tema",
                "Programm","Program","Programme","Programa",
                "Im Flyout","In the flyout","Dans le flyout","En el flyout",
                // Editor
                "Kontakt und Meldewege","Contact and reporting","Contact et signalement","Contacto y notificación",
                "Adresse","Address","Adresse","Dirección",
                "Energie-Karte","Power card","Carte Énergie","Tarjeta Energía",
                "Wahl beim Zuklappen","Lid choice","Choix à la fermeture","Elección al cerrar la tapa",
                "Im Editor öffnen","Open in editor","Ouvrir dans l'éditeur","Abrir en el editor",
                "Alles kopieren","Copy all","Tout copier","Copiar todo",
                "Skalierung","Scaling","Mise à l'échelle","Escala",
                "Dienstprotokoll","Service log","Journal du service","Registro del servicio",
                "Version","Version","Version","Versión",
                "nicht erzwungen","not enforced","non imposée","no aplicada",
                // Gruppen des Editors, und was der Rest des Programms braucht
                "Allgemein","General","Général","General",
                "Anzeige","Display","Affichage","Visualización",
                "Verwaltung","Management","Gestion","Administración",
                "Netz und Datenträger","Network and disks","Réseau et disques","Red y discos",
                "Windows-Version","Windows version","Version de Windows","Versión de Windows",
                "Konfigurationsdatei","Configuration file","Fichier de configuration","Archivo de configuración",
                "Datei","File","Fichier","Archivo",
                "Stand","Last change","Dernière modification","Última modificación",
                "Deckelmodi","Lid modes","Modes du capot","Modos de la tapa",
                "Energie sparen und Ruhezustand","Sleep and hibernate","Veille et veille prolongée","Suspender e hibernar",
                "Support-Karte (Telefon, E-Mail)","Support card (phone, email)","Carte support (téléphone, e-mail)","Tarjeta de soporte (teléfono, correo)",
                "Beenden erlaubt","Exit allowed","Quitter autorisé","Salir permitido",
                "Alle","Everyone","Tous","Todos",
                "Nur Administratoren","Administrators only","Administrateurs seulement","Solo administradores",
                "Niemand","Nobody","Personne","Nadie",
                "Experimentelle Funktionen","Experimental features","Fonctions expérimentales","Funciones experimentales",
                "Automatisch","Automatic","Automatique","Automático",
                "WLAN-Name","Wi-Fi name","Nom du Wi-Fi","Nombre de la Wi-Fi",
                "Laufwerke","Drives","Lecteurs","Unidades",
                "Warnschwelle (% frei)","Warning threshold (% free)","Seuil d'alerte (% libre)","Umbral de aviso (% libre)",
                "Touch nach Neustart wieder ein","Touch back on after restart","Tactile réactivé après redémarrage","Táctil activado tras reiniciar",
                "MECM-Zeitpläne","MECM schedules","Planifications MECM","Programaciones MECM",
                "GPUpdate erzwingen","Force GPUpdate","Forcer GPUpdate","Forzar GPUpdate",
                "Verzögerung (Minuten)","Delay (minutes)","Délai (minutes)","Retraso (minutos)",
                "Netzteil zählt als Dock","AC power counts as dock","Secteur compte comme station","La red eléctrica cuenta como base",
                "Akkuschwelle (%)","Battery threshold (%)","Seuil de batterie (%)","Umbral de batería (%)",
                "Schlafwächter (Sekunden)","Sleep guard (seconds)","Veilleur de sommeil (secondes)","Vigilante de suspensión (segundos)",
                "Nach Anmeldung zurücksetzen","Reset after sign-in","Réinitialiser après connexion","Restablecer tras iniciar sesión",
                "Speichern","Save","Enregistrer","Guardar",
                "Schließen","Close","Fermer","Cerrar",
                "Datei öffnen","Open file","Ouvrir le fichier","Abrir archivo",
                "Gespeichert","Saved","Enregistré","Guardado",
                "Speichern fehlgeschlagen: {0}","Save failed: {0}","Échec de l'enregistrement : {0}","Error al guardar: {0}",
                "Konfigurationsdatei fehlt, erst speichern","Configuration file missing, save first","Fichier de configuration absent, enregistrez d'abord","Falta el archivo de configuración, guarde primero",
                "Nur Administratoren dürfen die Konfiguration ändern","Only administrators may change the configuration","Seuls les administrateurs peuvent modifier la configuration","Solo los administradores pueden cambiar la configuración",
                "Konfiguration ungültig","Configuration invalid","Configuration invalide","Configuración no válida",
                "Aktualisiert {0}","Updated {0}","Actualisé {0}","Actualizado {0}",
                "Profil","Profile","Profil","Perfil",
                "Vorgaben","Defaults","Valeurs par défaut","Valores predeterminados",
                "Konfigurationsdatei fehlerhaft, Vorgaben gelten","Configuration file invalid, defaults apply","Fichier de configuration invalide, valeurs par défaut","Archivo de configuración no válido, se aplican valores predeterminados",
                "Öffnen","Open","Ouvrir","Abrir",
                "Infos aktualisieren","Refresh info","Actualiser les infos","Actualizar información",
                "Diagnose","Diagnostics","Diagnostic","Diagnóstico",
                "Protokoll öffnen","Open log","Ouvrir le journal","Abrir registro",
                "Speicherort öffnen","Open location","Ouvrir l'emplacement","Abrir ubicación",
                "Konfiguration öffnen","Open configuration","Ouvrir la configuration","Abrir configuración",
                "Info","About","À propos","Acerca de",
                "Beenden","Exit","Quitter","Salir",
                "Einstellungen…","Settings…","Paramètres…","Configuración…",
                "Diagnose und Protokoll","Diagnostics and log","Diagnostic et journal","Diagnóstico y registro",
                "nur Admin","admin only","admin seulement","solo admin",
                "Version {0}","Version {0}","Version {0}","Versión {0}",
                "Geräteinfos und Schnellschalter in der Taskleiste","Device info and quick switches in the taskbar","Infos sur l'appareil et commutateurs rapides dans la barre des tâches","Información del equipo e interruptores rápidos en la barra de tareas",
                "Protokoll","Log","Journal","Registro",
                "Konfiguration","Configuration","Configuration","Configuración",
                "Dienst","Service","Service","Servicio",
                "Verbunden","Connected","Connecté","Conectado",
                "Nicht verbunden","Not connected","Non connecté","No conectado",
                "vorhanden","present","présent","presente",
                "fehlt","missing","absent","ausente",
                "Sprache","Language","Langue","Idioma",
                "Thema","Theme","Thème","Tema",
                "hell","light","clair","claro",
                "dunkel","dark","sombre","oscuro",
                "Update verfügbar: {0}","Update available: {0}","Mise à jour disponible : {0}","Actualización disponible: {0}",
                "Update wird installiert…","Installing update…","Installation de la mise à jour…","Instalando actualización…",
                "Update bereit: {0}","Update ready: {0}","Mise à jour prête : {0}","Actualización lista: {0}",
                "Updates abgeschaltet","Updates disabled","Mises à jour désactivées","Actualizaciones desactivadas",
                "Updates abgeschaltet (Lizenz)","Updates disabled (license)","Mises à jour désactivées (licence)","Actualizaciones desactivadas (licencia)",
                "Update fehlgeschlagen: {0}","Update failed: {0}","Échec de la mise à jour : {0}","Error de actualización: {0}",
                "Update wird geladen…","Downloading update…","Téléchargement de la mise à jour…","Descargando actualización…",
                "Lizenz gültig bis {0}","License valid until {0}","Licence valable jusqu'au {0}","Licencia válida hasta {0}",
                "Lizenz abgelaufen am {0}","License expired on {0}","Licence expirée le {0}","Licencia caducada el {0}",
                "Lizenz ungültig","License invalid","Licence invalide","Licencia no válida",
                "Keine Lizenz","No license","Pas de licence","Sin licencia",
                "Auffällig","Notable","À signaler","Destacado",
                "Modell/SN","Model/SN","Modèle/SN","Modelo/SN",
                "Sitzung","Session","Session","Sesión",
                "Start","Boot","Démarrage","Arranque",
                "Updates","Updates","Mises à jour","Actualizaciones",
                "Verbindung","Connection","Connexion","Conexión",
                "Tests","Tests","Tests","Pruebas",
                "Speicher","Storage","Stockage","Almacenamiento",
                "Zeit","Time","Heure","Hora",
                "Virenschutz","Antivirus","Antivirus","Antivirus",
                "Ereignisse","Events","Événements","Eventos",
                "Problemgeräte","Problem devices","Périph. en erreur","Disp. con error",
                "Drucker","Printer","Imprimante","Impresora",
                "SUPPORT-INFO","SUPPORT INFO","INFOS SUPPORT","INFO DE SOPORTE",
                "Helpdesk","Helpdesk","Support","Soporte",
                "Auf Nachfrage","On request","Sur demande","A petición",
                "Zeilen kopieren","Copy lines","Copier les lignes","Copiar líneas",
                "Datei speichern","Save file","Enregistrer","Guardar archivo",
                "Buchstabieren","Spell out","Épeler","Deletrear",
                "Buchstabiertafel","Spelling alphabet","Alphabet d'épellation","Alfabeto de deletreo",
                // Symbol und Bild
                "Tray-Symbol","Tray icon","Icône de la barre","Icono de bandeja",
                "i im Kreis","i in a circle","i dans un cercle","i en un círculo",
                "es gilt das i im Kreis","the i in a circle applies","le i dans un cercle s'applique","se aplica la i en un círculo",
                "IxreTor-Marke","IxreTor logo","Logo IxreTor","Logo de IxreTor",
                "Fragezeichen im Kreis","Question mark in a circle","Point d'interrogation","Interrogación en un círculo",
                "Headset im Kreis","Headset in a circle","Casque dans un cercle","Auriculares en un círculo",
                "Eigenes Symbol","Custom icon","Icône personnalisée","Icono propio",
                "Eigenes Symbol hinzufügen…","Add custom icon…","Ajouter une icône…","Añadir icono propio…",
                "Symbole und Bilder","Icons and images","Icônes et images","Iconos e imágenes",
                "Kein lesbares Bild (.ico oder .png bis 1 MB)","No readable image (.ico or .png up to 1 MB)","Image illisible (.ico ou .png, 1 Mo max.)","Imagen no legible (.ico o .png hasta 1 MB)",
                "Eigenes Symbol übernommen, zum Anwenden speichern","Custom icon added, save to apply","Icône ajoutée, enregistrer pour appliquer","Icono añadido, guardar para aplicar",
                "Symbol-Datei","Icon file","Fichier d'icône","Archivo de icono",
                // Lizenz, Edition und Stufen
                "Stufe","Edition","Édition","Edición",
                "Reiter Aktionen","Actions tab","Onglet Actions","Pestaña Acciones",
                "Nur wenn er etwas enthält","Only when it has content","Seulement s'il contient quelque chose","Solo si tiene contenido",
                "Frei","Free","Gratuite","Gratuita",
                "Registriert","Registered","Enregistrée","Registrada",
                "Benötigt Registrierung","Requires registration","Nécessite l'enregistrement","Requiere registro",
                "Benötigt Professional","Requires Professional","Nécessite Professional","Requiere Professional",
                "Ohne Registrierung","Without registration","Sans enregistrement","Sin registro",
                "Kostenlos, mit Registrierung","Free, with registration","Gratuite, avec enregistrement","Gratuita, con registro",
                "Kostenpflichtig, mit Lizenzschlüssel und Supportvertrag","Paid, with license key and support contract","Payante, avec clé de licence et contrat de support","De pago, con clave de licencia y contrato de soporte",
                "Gerät, Support-Info, Sprache, Design, eingebaute Tray-Symbole","Device, support info, language, theme, built-in tray icons","Appareil, infos support, langue, thème, icônes intégrées","Equipo, info de soporte, idioma, tema, iconos integrados",
                "Dazu Schalter, Intune-Sync, Support-Karte und Meldewege, alle Buchstabiertafeln","Plus toggles, Intune sync, support card and reporting, all spelling alphabets","En plus : bascules, synchro Intune, carte support et signalements, tous les alphabets","Además: interruptores, sincronización de Intune, tarjeta de soporte y avisos, todos los alfabetos",
                "Dazu Energie, MECM, GPUpdate, eigenes Tray-Symbol, Update-Steuerung, Inventar, Büronetze","Plus power, MECM, GPUpdate, custom tray icon, update control, inventory, office networks","En plus : énergie, MECM, GPUpdate, icône personnalisée, mises à jour, inventaire, réseaux du bureau","Además: energía, MECM, GPUpdate, icono propio, control de actualizaciones, inventario, redes de oficina",
                "geht der Wahl vor","overrides the choice","prioritaire sur le choix","tiene prioridad",
                "Kopieren","Copy","Copier","Copiar",
                "Fehler","Error","Erreur","Error",
                "Hinweis","Notice","Remarque","Aviso",
                "Lizenz","License","Licence","Licencia",
                "Support-Info wird gelesen…","Reading support info…","Lecture des infos support…","Leyendo info de soporte…",
                "Zeile {0} kopiert","Line {0} copied","Ligne {0} copiée","Línea {0} copiada",
                "Zeilen 0–20 in die Zwischenablage kopiert","Lines 0–20 copied to clipboard","Lignes 0–20 copiées dans le presse-papiers","Líneas 0–20 copiadas al portapapeles",
                "Auf dem Desktop gespeichert: {0}","Saved to desktop: {0}","Enregistré sur le bureau : {0}","Guardado en el escritorio: {0}",
                "Gespeichert: {0}","Saved: {0}","Enregistré : {0}","Guardado: {0}",
                "Strich","dash","tiret","guion",
                "Punkt","dot","point","punto",
                "Unterstrich","underscore","tiret bas","guion bajo",
                "Schrägstrich","slash","barre oblique","barra",
                "Notebook","Notebook","Portable","Portátil",
                "Desktop","Desktop","Poste fixe","Sobremesa",
                "Tablet","Tablet","Tablette","Tableta",
                "Sitzungsrechner, nicht das Endgerät","session host, not the client device","hôte de session, pas le poste client","host de sesión, no el equipo cliente",
                "aus der Client-IP","from client IP","d'après l'IP du client","según la IP del cliente",
                "Netz der VM","VM network","réseau de la VM","red de la VM",
                "antwortet nicht auf Ping","does not answer ping","ne répond pas au ping","no responde al ping",
                "1 Absturz","1 crash","1 plantage","1 bloqueo",
                "Dienststand im Kopf","Service status in header","État du service en en-tête","Estado del servicio en el encabezado",
                "Nur wenn der Dienst installiert ist","Only if the service is installed","Seulement si le service est installé","Solo si el servicio está instalado",
                "nicht verfügbar","not available","non disponible","no disponible",
                "nicht gelesen","not read","non lu","no leído",
                "nicht rechtzeitig gelesen","not read in time","non lu à temps","no leído a tiempo",
                "lokal","local","local","local",
                "Endgerät","Client","Poste client","Equipo cliente",
                "lokaler Admin","local admin","admin local","admin local",
                "ja","yes","oui","sí",
                "nein","no","non","no",
                "JA","YES","OUI","SÍ",
                "an","on","activé","activado",
                "heute","today","aujourd'hui","hoy",
                "gestern","yesterday","hier","ayer",
                "vor {0} Tagen","{0} days ago","il y a {0} jours","hace {0} días",
                "Schnellstart","Fast startup","Démarrage rapide","Inicio rápido",
                "seit {0} Tagen kein Neustart","no restart for {0} days","pas de redémarrage depuis {0} jours","sin reiniciar desde hace {0} días",
                "letzte Installation","last installed","dernière installation","última instalación",
                "seit {0} Tagen keine Updates","no updates for {0} days","pas de mises à jour depuis {0} jours","sin actualizaciones desde hace {0} días",
                "kein Netz","no network","pas de réseau","sin red",
                "Signal","signal","signal","señal",
                "Mobilfunk","Cellular","Cellulaire","Datos móviles",
                "vermutlich Hotspot","probably hotspot","probablement point d'accès","probablemente punto de acceso",
                "verbunden","connected","connecté","conectado",
                "kein VPN","no VPN","pas de VPN","sin VPN",
                "außerhalb ohne VPN","outside without VPN","à l'extérieur sans VPN","fuera sin VPN",
                "Büronetze nicht konfiguriert","office networks not configured","réseaux du bureau non configurés","redes de oficina no configuradas",
                "keine","none","aucun","ninguno",
                "FEHLER","ERROR","ERREUR","ERROR",
                "{0} nicht erreichbar","{0} unreachable","{0} injoignable","{0} inaccesible",
                "keine Antwort","no response","pas de réponse","sin respuesta",
                "Name unbekannt","name unknown","nom inconnu","nombre desconocido",
                "keine Verbindung","no connection","pas de connexion","sin conexión",
                "nicht konfiguriert","not configured","non configuré","no configurado",
                "lokale Anmeldung","local logon","connexion locale","inicio de sesión local",
                "kein Gateway","no gateway","pas de passerelle","sin puerta de enlace",
                "Anmeldeseite?","login page?","page de connexion ?","¿página de inicio de sesión?",
                "Umleitung (Anmeldeseite?)","redirect (login page?)","redirection (page de connexion ?)","redirección (¿página de inicio de sesión?)",
                "direkt","direct","direct","directo",
                "frei","free","libre","libre",
                "Akku {0} %","Battery {0} %","Batterie {0} %","Batería {0} %",
                "am Netz","plugged in","sur secteur","conectado a la red",
                "Abweichung","offset","écart","desviación",
                "Abweichung nicht messbar","offset not measurable","écart non mesurable","desviación no medible",
                "Uhr weicht {0} s ab","clock off by {0} s","horloge décalée de {0} s","reloj desviado {0} s",
                "aktiv","active","actif","activo",
                "inaktiv","inactive","inactif","inactivo",
                "Signaturen vom {0}","signatures from {0}","signatures du {0}","firmas del {0}",
                "Virenschutz aus","antivirus off","antivirus désactivé","antivirus desactivado",
                "Virensignaturen alt","antivirus signatures outdated","signatures antivirus obsolètes","firmas antivirus obsoletas",
                "verschlüsselt","encrypted","chiffré","cifrado",
                "nicht verschlüsselt","not encrypted","non chiffré","sin cifrar",
                "verschlüsselt, Schutz ausgesetzt","encrypted, protection suspended","chiffré, protection suspendue","cifrado, protección suspendida",
                "wird verschlüsselt","encrypting","chiffrement en cours","cifrando",
                "wird entschlüsselt","decrypting","déchiffrement en cours","descifrando",
                "angehalten","paused","en pause","en pausa",
                "unbekannt","unknown","inconnu","desconocido",
                "ohne Dienst","without service","sans service","sin servicio",
                "ohne BitLocker-Schutz","without BitLocker protection","sans protection BitLocker","sin protección BitLocker",
                "BitLocker ausgesetzt","BitLocker suspended","BitLocker suspendu","BitLocker suspendido",
                "noch 1 Neustart","1 more restart","encore 1 redémarrage","1 reinicio más",
                "noch {0} Neustarts","{0} more restarts","encore {0} redémarrages","{0} reinicios más",
                "bis zum Einschalten","until re-enabled","jusqu'à la réactivation","hasta reactivarlo",
                "Hardwareverschlüsselung","hardware encryption","chiffrement matériel","cifrado por hardware",
                "Vorschau","preview","aperçu","vista previa",
                "kumulatives Update","cumulative update","mise à jour cumulative","actualización acumulativa",
                "{0} Fehler System","{0} system errors","{0} erreurs système","{0} errores del sistema",
                "{0} Fehler Anwendung","{0} application errors","{0} erreurs application","{0} errores de aplicación",
                "Abstürze","Crashes","Plantages","Bloqueos",
                "{0} Abstürze","{0} crashes","{0} plantages","{0} bloqueos",
                "1 Problemgerät","1 problem device","1 périphérique en erreur","1 dispositivo con error",
                "{0} Problemgeräte","{0} problem devices","{0} périphériques en erreur","{0} dispositivos con error",
                "kein Standarddrucker","no default printer","aucune imprimante par défaut","sin impresora predeterminada",
                "Standard","Default","Par défaut","Predeterminada",
                "bereit","ready","prête","lista",
                "Papier fast leer","paper low","papier presque épuisé","poco papel",
                "kein Papier","out of paper","plus de papier","sin papel",
                "Toner fast leer","toner low","toner presque vide","poco tóner",
                "kein Toner","out of toner","plus de toner","sin tóner",
                "Klappe offen","door open","capot ouvert","tapa abierta",
                "Papierstau","paper jam","bourrage papier","atasco de papel",
                "Wartung nötig","service needed","entretien nécessaire","mantenimiento necesario",
                "Ablage voll","output bin full","bac de sortie plein","bandeja llena",
                "Laufwerk {0} fehlt","drive {0} missing","lecteur {0} absent","unidad {0} ausente",
                "Office nicht gefunden","Office not found","Office introuvable","Office no encontrado",
                "nicht gefunden","not found","introuvable","no encontrado",
                "nichts","nothing","rien","nada",
                "unauffällig","no issues","RAS","sin incidencias",
                "{0} Fehler","{0} errors","{0} erreurs","{0} errores",
                "{0} Hinweise","{0} notices","{0} remarques","{0} avisos",
                "Netzwerkadapter","Network adapters","Cartes réseau","Adaptadores de red",
                "Art","Type","Type","Tipo",
                "deaktiviert","disabled","désactivé","desactivado",
                // Reiter Support-Info
                "Installierte Software","Installed software","Logiciels installés","Software instalado",
                "Hinweise zur Erhebung","Collection notes","Remarques sur la collecte","Notas de la recopilación",
                "Reiter Support-Info","Support info tab","Onglet Infos support","Pestaña Info de soporte",
                "Datei auf dem Desktop","File on desktop","Fichier sur le bureau","Archivo en el escritorio",
                "Intranet-Adresse","Intranet address","Adresse intranet","Dirección de intranet",
                "Büro-Subnetze","Office subnets","Sous-réseaux bureau","Subredes de oficina",
                "Büro-WLANs","Office Wi-Fi","Wi-Fi du bureau","Wi-Fi de oficina",
                "VPN-Adresspool","VPN address pool","Plage d'adresses VPN","Rango de direcciones VPN",
                "Zeitserver","Time server","Serveur de temps","Servidor de hora",
                "Inventar-Ordner","Inventory folder","Dossier d'inventaire","Carpeta de inventario",
                "Support-Info","Support info","Infos support","Info de soporte",
                "Rechnername","Computer name","Nom du PC","Nombre del PC",
                "Erstellt","Created","Créé","Creado",
                "Unbekannter Fehler","Unknown error","Erreur inconnue","Error desconocido",
            };

            // The array has as many slots as CODES, including the unused German one, so
            // tabellen[wahl] resolves for every valid wahl. Each dictionary is pre-sized to the
            // row count, texte.Length / 4, and compares keys ordinally, which makes case and every
            // character significant.
            Dictionary<string, string>[] ergebnis = new Dictionary<string, string>[CODES.Length];
            // Every slot gets an empty dictionary first. A column that receives no entries
            // therefore still gives T an empty table to search rather than null.
            for (int i = 0; i < CODES.Length; i++)
                ergebnis[i] = new Dictionary<string, string>(texte.Length / 4, StringComparer.Ordinal);
            // Walks the array four strings at a time. The condition zeile + 3 < texte.Length
            // admits only rows whose last cell exists, so trailing strings short of a full row are
            // ignored rather than read past the end. Column 0 is the key and is skipped by
            // starting spalte at 1. The indexer assignment overwrites an existing key where Add
            // would throw, so a duplicate German key cannot stop the static constructor.
            for (int zeile = 0; zeile + 3 < texte.Length; zeile += 4)
                for (int spalte = 1; spalte < CODES.Length; spalte++)
                    ergebnis[spalte][texte[zeile]] = texte[zeile + spalte];
            // The finished tables are stored in tabellen by the static constructor, and nothing
            // else in this class modifies them afterwards.
            return ergebnis;
        }
    }
}
