/*
 * Reads the machine-wide config.json into one Konfig object and writes it back. Reading parses the
 * file with JavaScriptSerializer into nested dictionaries, and Uebernimm copies each section into
 * fields. Small helpers return a default for any missing, null or unparsable value and clamp
 * numbers to fixed ranges. Any exception while reading yields a default Konfig that carries only
 * the error text, the file's presence and its timestamp. LiesGeschuetzt adds an owner check on top
 * of Lies. Schreibe writes to a temporary file, hands ownership to the administrators group and
 * then moves the file into place, so the owner check accepts the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Globalization;

namespace WinTorravo
{
    // Steuerung der Oberfläche über eine JSON-Datei im Programmdatenordner. Fehlt die Datei, gilt
    // alles wie bisher. Fehlerhafte Werte fallen auf den Vorgabewert zurück.
    public class Konfig
    {
        // Trennzeichen für Dezimalzahlen unabhängig vom Gebietsschema des Rechners.
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        // Pfad an EINER Stelle.
        public const string ORDNER_NAME = @"IxreTor\Win-TorraVo";
        /// <summary>
        /// Uses the machine-wide program data folder, so every account reads the same file;
        /// Konfigwache watches this same folder.
        /// </summary>
        public static string Ordner { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ORDNER_NAME); } }
        public static string Pfad { get { return Path.Combine(Ordner, "config.json"); } }

        /// <summary>
        /// The field initializers are the values that apply without a file. Uebernimm repeats most
        /// of these defaults as literals, so a changed default must be changed in both places.
        /// </summary>
        public string Profil = "";
        public string Supporttelefon = "";
        public string SupportEmail = "";
        public string TicketUrl = "";
        public string NotfallUrl = "";
        public string DatenschutzUrl = "";
        public bool SupportKarte = true;
        public string BannerText = "";
        public string BannerLogo = "";
        public string BannerGrund = "";
        public string BannerSchrift = "";
        public bool InfoHostname = true;
        public bool InfoHerstellerModell = true;
        public bool InfoSeriennummer = true;
        public bool InfoDomaene = true;
        public bool InfoEntra = true;
        public bool InfoIntune = true;
        public bool InfoBenutzer = true;
        public bool InfoCpu = true;
        public bool InfoRam = true;
        public bool InfoBetriebssystem = true;
        public bool InfoBetriebszeit = true;
        public bool InfoDatentraeger = true;
        public bool NetzIpv4 = true;
        public bool NetzIpv6 = true;
        public Schalter NetzWlan = Schalter.Auto;
        public Schalter NetzVpn = Schalter.Auto;
        /// <summary>
        /// A vpnPatterns array in the file replaces this whole list; its entries are not merged
        /// with these.
        /// </summary>
        public string[] VpnMuster = new string[] { "VPN", "WireGuard", "AnyConnect", "GlobalProtect", "FortiClient", "Pulse", "Zscaler", "TAP-Windows", "OpenVPN", "Wintun", "NetExtender", "Check Point" };
        public string[] Laufwerke = new string[] { "C:" };
        /// <summary>
        /// Clamped to 0..100 when read.
        /// </summary>
        public int WarnUnterProzentFrei = 10;
        public Schalter Touch = Schalter.Auto;
        // Touchmodus beim Start wiederherstellen.
        public bool TouchBeimStartWiederAn = true;
        public Schalter Praesentation = Schalter.An;
        public bool SupportInfo = true;
        public Schalter Intune = Schalter.Auto;
        public Schalter Mecm = Schalter.Auto;
        public Schalter Gpupdate = Schalter.Auto;
        // --- Energie ---------------------------------------------------------------------------
        public Schalter Energie = Schalter.Auto;
        public bool DeckelModi = true;
        public bool SchlafAktionen = true;
        /// <summary>
        /// Read ranges: DeckelMinuten 1..600, AkkuSchwelle 0..90, WaechterSekunden 10..600.
        /// </summary>
        public int DeckelMinuten = 5;
        public int AkkuSchwelle = 15;
        public int WaechterSekunden = 60;
        public bool NetzteilZaehltAlsDock = true;
        public bool DeckelNachAnmeldungZuruecksetzen = true;
        public Schalter Ticket = Schalter.Auto;
        public Schalter Notfall = Schalter.Auto;
        public Schalter Datenschutz = Schalter.Auto;
        public Schalter Helpdesk = Schalter.Auto;
        public string[] MecmZeitplaene = new string[] { "MachinePolicy", "UserPolicy", "HardwareInventory", "AppDeploymentEval" };
        /// <summary>
        /// Stays empty unless the file has a "services" array.
        /// </summary>
        public List<Ueberwachung> Dienste = new List<Ueberwachung>();
        public string BeendenErlaubt = "all";
        // --- Aussehen --------------------------------------------------------------------------
        public string Sprache = "auto";
        public string Farbschema = "auto";
        // Neue Anzeigeformen; standardmäßig aus.
        public bool UiExperimentell;
        // Lizenzstufe aus license.edition (siehe Lizenzstufe).
        public int Stufe;
        public Schalter DienstAnzeige = Schalter.Auto;
        public Schalter AktionenReiter = Schalter.Auto;
        public bool GpupdateErzwingen;
        // Tastenkürzel zum Kopieren der Supportinfo.
        public string Tastenkuerzel = "Ctrl+Shift+I";
        // Infobereichssymbol: Name, Datei oder eingebettete Daten.
        public string TraySymbol = "info";
        public string TraySymbolDatei = "";
        public string TraySymbolDaten = "";
        // Schaltet die gesamte Telefonansicht ab.
        public bool Telefonansicht = true;
        public bool Buchstabieren = true;
     public bool TelefonDatei = true;
        public string Buchstabiertafel = "nato";
        /// <summary>
        /// Empty unless the file lists entries; Liste keeps the current value as its default.
        /// </summary>
        public string[] BueroNetze = new string[0];
        public string[] BueroSsids = new string[0];
        public string[] VpnNetze = new string[0];
        public string[] HotspotSsids = new string[] { "iPhone", "Android", "Galaxy", "Pixel", "Hotspot", "HUAWEI", "Redmi", "Xiaomi", "OnePlus", "Moto" };
        public string IntranetUrl = "";
        public string InternetTestUrl = "http://www.msftconnecttest.com/connecttest.txt";
        public string DnsTestName = "";
        public string Zeitserver = "";
        public string InventarPfad = "";
        public string UpdateModus = "auto"; // auto | notify | off
    /// <summary>
    /// Holds the exception message when reading failed and stays empty on success.
    /// </summary>
    public string Fehler = "";
        public string Besitzer = ""; // Windows-Konto, dem die Konfigurationsdatei gehört
        // Letzte Änderung der Datei.
        public DateTime Stand;
        // Eine Datei, deren Besitzer kein Administrator ist, wird ignoriert.
        public bool Fremd;

        // Datei vorhanden.
        public bool Vorhanden;

        // Ist die Funktion mit der konfigurierten Lizenzstufe frei?
        public bool Darf(string funktion)
        {
            // Checks the edition named in the file (Stufe), not the registry license. For example,
            // Stufe 1 with "energie", which needs 2, gives false.
            return Lizenzstufe.Frei(funktion, Stufe);
        }

        public static Konfig Lies()
        {
            // No owner check here; LiesGeschuetzt adds one.
            return Lies(Pfad);
        }

        public static bool VonAdmin(string datei)
        {
            string wer;
            // Discards the owner name for callers that only need the yes/no answer.
            return VonAdmin(datei, out wer);
        }

        public static bool VonAdmin(string datei, out string besitzer)
        {
            // Assigned first so the out value is set on every path. On an exception it carries the
            // error text instead of an account name, and the result is false.
            besitzer = "";
            try
            {
                // Returns false when the owner cannot be expressed as a SID. Otherwise
                // Ordnerschutz.Vertrauenswuerdig decides for that SID.
                SecurityIdentifier sid = File.GetAccessControl(datei).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (sid == null) return false;
                besitzer = Ordnerschutz.Name(sid);
                return Ordnerschutz.Vertrauenswuerdig(sid);
            }
            catch (Exception e)
            {
                besitzer = e.Message;
                return false;
            }
        }

        // Wie Lies(), aber eine Datei ohne Administrator als Besitzer wird verworfen.
        public static Konfig LiesGeschuetzt()
        {
            // The file is parsed before its owner is checked.
            Konfig k = Lies();
            string wer;
            if (k.Vorhanden && !VonAdmin(Pfad, out wer))
            {
                // A rejected file yields a default Konfig, so none of its values apply, including
                // Stufe (which falls back to 0). Only presence, timestamp, the Fremd flag and the
                // owner's name are kept for display.
                return new Konfig { Vorhanden = true, Stand = k.Stand, Fremd = true, Besitzer = wer };
            }
            return k;
        }

        /// <summary>
        /// The text is written as given and is not parsed here. It is written as UTF-8 without a
        /// byte order mark.
        /// </summary>
        public static void Schreibe(string text)
        {
            if (!Directory.Exists(Ordner)) Directory.CreateDirectory(Ordner);
            string ziel = Pfad, neu = ziel + ".neu";
            // Removing a leftover temporary file means WriteAllText creates a new file rather than
            // overwriting an existing one.
            if (File.Exists(neu)) File.Delete(neu);
            File.WriteAllText(neu, text, new UTF8Encoding(false));
            // Die temporäre Datei zuerst den Administratoren übereignen, sonst verwirft
            // LiesGeschuetzt die endgültige Konfiguration.
            try
            {
                FileSecurity sicherheit = File.GetAccessControl(neu);
                sicherheit.SetOwner(Ordnerschutz.ADMINS);
                File.SetAccessControl(neu, sicherheit);
            }
            catch (Exception e)
            {
                // A failure here is only logged and the move still happens. LiesGeschuetzt may
                // then reject the file, depending on the account that wrote it.
                Protokoll.Einzelheit("config.json: Besitzer Administratoren nicht gesetzt -- " + e.Message);
            }
            // File.Move with two arguments throws if the target exists, so the old file is deleted
            // first.
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(neu, ziel);
        }

        /// <summary>
        /// A missing file gives plain defaults with Vorhanden false. Vorhanden and Stand are set
        /// before parsing so that the error result can still report them.
        /// </summary>
        public static Konfig Lies(string datei)
        {
            Konfig d = new Konfig();
            try
            {
                if (!File.Exists(datei)) return d;
                d.Vorhanden = true;
                d.Stand = File.GetLastWriteTime(datei);
                string text = File.ReadAllText(datei, Encoding.UTF8);
                // Text longer than 1024 * 1024 = 1,048,576 characters throws and ends in the error
                // path.
                System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                // DeserializeObject returns a Dictionary for a JSON object. A top-level array or
                // scalar casts to null and is reported as an error.
                Dictionary<string, object> w = js.DeserializeObject(text) as Dictionary<string, object>;
                if (w == null) throw new FormatException("kein JSON-Objekt");
                d.Uebernimm(w);
            }
            catch (Exception e)
            {
                // Any exception, including one from Uebernimm, discards values already copied. The
                // new default Konfig keeps only Vorhanden, Stand and the message.
                return new Konfig { Vorhanden = d.Vorhanden, Stand = d.Stand, Fehler = e.Message };
            }
            return d;
        }

        /// <summary>
        /// Missing sections become null dictionaries, and every helper accepts null. So, for
        /// example, a file without "info" leaves every Info flag true.
        /// </summary>
        void Uebernimm(Dictionary<string, object> w)
        {
            Profil = Text(w, "profile", Profil);
            Dictionary<string, object> brand = Obj(w, "branding");
            Dictionary<string, object> sup = Obj(w, "support");
            // support.phone takes precedence, and branding.supportPhone is only the fallback;
            // ticketUrl is resolved the same way below.
            Supporttelefon = Text(sup, "phone", Text(brand, "supportPhone", ""));
            SupportEmail = Text(sup, "email", "");
            SupportKarte = Bool(sup, "showContact", true);
            TicketUrl = Text(sup, "ticketUrl", Text(brand, "ticketUrl", ""));
            NotfallUrl = Text(sup, "emergencyUrl", "");
            DatenschutzUrl = Text(sup, "privacyIncidentUrl", "");
            Dictionary<string, object> bn = Obj(brand, "banner");
            BannerText = Text(bn, "text", "");
            BannerLogo = Text(bn, "logo", "");
            BannerGrund = Text(bn, "background", "");
            BannerSchrift = Text(bn, "foreground", "");
            Dictionary<string, object> info = Obj(w, "info");
            InfoHostname = Bool(info, "hostname", true);
            InfoHerstellerModell = Bool(info, "manufacturerModel", true);
            InfoSeriennummer = Bool(info, "serial", true);
            InfoDomaene = Bool(info, "domain", true);
            InfoEntra = Bool(info, "entra", true);
            InfoBenutzer = Bool(info, "user", true);
            InfoCpu = Bool(info, "cpu", true);
            InfoRam = Bool(info, "ram", true);
            InfoBetriebssystem = Bool(info, "osVersion", true);
            InfoBetriebszeit = Bool(info, "uptime", true);
            InfoIntune = Bool(info, "intune", true);
            // The network and disks sections sit inside "info", not at the top level.
            Dictionary<string, object> netz = Obj(info, "network");
            NetzIpv4 = Bool(netz, "ipv4", true);
            NetzIpv6 = Bool(netz, "ipv6", true);
            NetzWlan = Wahl(netz, "wifiSsid", Schalter.Auto);
            NetzVpn = Wahl(netz, "vpn", Schalter.Auto);
            VpnMuster = Liste(netz, "vpnPatterns", VpnMuster);
            Dictionary<string, object> datentraeger = Obj(info, "disks");
            InfoDatentraeger = Bool(datentraeger, "enabled", true);
            Laufwerke = Liste(datentraeger, "drives", Laufwerke);
            // For example, 150 becomes 100 and -5 becomes 0.
            WarnUnterProzentFrei = Math.Max(0, Math.Min(100, Zahl(datentraeger, "warnBelowPercentFree", 10)));
            Dictionary<string, object> toggles = Obj(w, "toggles");
            Dictionary<string, object> t = Obj(toggles, "touch");
            Touch = Wahl(t, "enabled", Schalter.Auto);
            TouchBeimStartWiederAn = Bool(t, "restoreOnStart", true);
            // Unlike the other switches, presentation mode defaults to An.
            Praesentation = Wahl(Obj(toggles, "presentationMode"), "enabled", Schalter.An);
            Dictionary<string, object> act = Obj(w, "actions");
            SupportInfo = Bool(Obj(act, "copySupportInfo"), "enabled", true);
            Intune = Wahl(Obj(act, "intuneSync"), "enabled", Schalter.Auto);
            Dictionary<string, object> mc = Obj(act, "mecm");
            Mecm = Wahl(mc, "enabled", Schalter.Auto);
            MecmZeitplaene = Liste(mc, "schedules", MecmZeitplaene);
            Dictionary<string, object> gp = Obj(act, "gpupdate");
            Gpupdate = Wahl(gp, "enabled", Schalter.Auto);
            GpupdateErzwingen = Bool(gp, "force", false);
            Ticket = Wahl(Obj(act, "ticket"), "enabled", Schalter.Auto);
            Notfall = Wahl(Obj(act, "emergency"), "enabled", Schalter.Auto);
            Datenschutz = Wahl(Obj(act, "privacyIncident"), "enabled", Schalter.Auto);
            Helpdesk = Wahl(Obj(act, "callHelpdesk"), "enabled", Schalter.Auto);
            Dictionary<string, object> en = Obj(w, "power");
            Energie = Wahl(en, "enabled", Schalter.Auto);
            DeckelModi = Bool(en, "lidModes", true);
            SchlafAktionen = Bool(en, "sleepActions", true);
            // Clamping examples: lidDelayMinutes 0 becomes 1 and 1000 becomes 600;
            // batteryHibernatePercent stops at 90; sleepGuardSeconds is at least 10.
            DeckelMinuten = Math.Max(1, Math.Min(600, Zahl(en, "lidDelayMinutes", 5)));
            AkkuSchwelle = Math.Max(0, Math.Min(90, Zahl(en, "batteryHibernatePercent", 15)));
            WaechterSekunden = Math.Max(10, Math.Min(600, Zahl(en, "sleepGuardSeconds", 60)));
            NetzteilZaehltAlsDock = Bool(en, "acCountsAsDock", true);
            DeckelNachAnmeldungZuruecksetzen = Bool(en, "resetOnUnlock", true);
            object dienstliste;
            // The list is replaced only when "services" is an array. Elements that are not objects
            // are skipped, and a missing title falls back to the name. Entries without a name are
            // dropped, so an array of only nameless entries leaves an empty list.
            if (w.TryGetValue("services", out dienstliste) && dienstliste is object[])
            {
                Dienste = new List<Ueberwachung>();
                foreach (object o in (object[])dienstliste)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    Ueberwachung u = new Ueberwachung();
                    u.Dienst = Text(d, "name", "");
                    u.Titel = Text(d, "title", u.Dienst);
                    u.Adresse = Text(d, "url", "");
                    u.Zeigen = Wahl(d, "enabled", Schalter.Auto);
                    if (u.Dienst.Length > 0) Dienste.Add(u);
                }
            }
            Dictionary<string, object> ui = Obj(w, "ui");
            BeendenErlaubt = Text(ui, "allowExit", BeendenErlaubt);
            Sprache = Text(ui, "language", "auto");
            Farbschema = Text(ui, "theme", "auto");
            UiExperimentell = Bool(ui, "experimental", false);
            DienstAnzeige = Wahl(ui, "serviceState", Schalter.Auto);
            AktionenReiter = Wahl(ui, "actionsTab", Schalter.Auto);
            Tastenkuerzel = Text(ui, "hotkeyCopyInfo", "Ctrl+Shift+I");
            // Trimmed and lower-cased so that later comparisons can be exact; the file path below
            // is only trimmed.
            TraySymbol = Text(ui, "trayIcon", "info").Trim().ToLowerInvariant();
            TraySymbolDatei = Text(ui, "trayIconFile", "").Trim();
            // Embedded icon data may be up to 24000 characters instead of the usual 2000.
            TraySymbolDaten = Text(ui, "trayIconData", "", 24000).Trim();
            string upd = Text(Obj(w, "update"), "mode", "auto").Trim().ToLowerInvariant();
            // Any value other than "notify" or "off", including a misspelling, becomes "auto".
            UpdateModus = upd == "notify" || upd == "off" ? upd : "auto";
            // A missing license.edition counts as "free", and any unknown spelling also maps to
            // level 0.
            Stufe = Lizenzstufe.Lies(Text(Obj(w, "license"), "edition", "free"));
            Dictionary<string, object> phone = Obj(w, "phoneView");
            Telefonansicht = Bool(phone, "enabled", true);
            Buchstabieren = Bool(phone, "spell", true);
            TelefonDatei = Bool(phone, "desktopFile", true);
            Buchstabiertafel = Text(phone, "spellTable", "nato").Trim().ToLowerInvariant();
            BueroNetze = Liste(phone, "officeSubnets", BueroNetze);
            BueroSsids = Liste(phone, "officeSsids", BueroSsids);
            VpnNetze = Liste(phone, "vpnSubnets", VpnNetze);
            HotspotSsids = Liste(phone, "hotspotSsids", HotspotSsids);
            IntranetUrl = Text(phone, "intranetUrl", "");
            InternetTestUrl = Text(phone, "internetTestUrl", InternetTestUrl);
            DnsTestName = Text(phone, "dnsTestName", "");
            Zeitserver = Text(phone, "timeServer", "");
            InventarPfad = Text(phone, "inventoryPath", "");
        }

        // --- kleine Zugriffshelfer für das JSON-Rohergebnis ---------------------------------------

        static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object o;
            // Null input or a non-object value gives null, so nested calls such as Obj(Obj(w,
            // "a"), "b") never throw.
            return d != null && d.TryGetValue(k, out o) ? o as Dictionary<string, object> : null;
        }
        /// <summary>
        /// Caps every text value at 2000 characters.
        /// </summary>
        static string Text(Dictionary<string, object> d, string k, string vorgabe) { return Text(d, k, vorgabe, 2000); }
        static string Text(Dictionary<string, object> d, string k, string vorgabe, int hoechstens)
        {
            object o;
            // Non-string values are converted with the invariant culture. For example, the number
            // 1.5 becomes "1.5" and JSON true becomes "True".
            string s = d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o, INV) : vorgabe;
            // The default passes through the same cap. For example, a 2500-character value keeps
            // its first 2000 characters.
            return s.Length <= hoechstens ? s : s.Substring(0, hoechstens);
        }
        static bool Bool(Dictionary<string, object> d, string k, bool vorgabe)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return vorgabe;
            if (o is bool) return (bool)o;
            string s = Convert.ToString(o, INV).Trim().ToLowerInvariant();
            // "auto" counts as true here because a bool has no third state. An unrecognized string
            // such as "maybe" returns the default.
            if (s == "true" || s == "on" || s == "1" || s == "auto" || s == "yes" || s == "ja") return true;
            if (s == "false" || s == "off" || s == "0" || s == "no" || s == "nein") return false;
            return vorgabe;
        }
        // Dreiwertiger Schalter: an, aus oder "auto"; fehlt der Wert, gilt die Vorgabe.
        static Schalter Wahl(Dictionary<string, object> d, string k, Schalter vorgabe)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return vorgabe;
            // JSON booleans map directly. The number 1 becomes "1" and so An, while 2 matches
            // nothing and returns the default.
            if (o is bool) return (bool)o ? Schalter.An : Schalter.Aus;
            string s = Convert.ToString(o, INV).Trim().ToLowerInvariant();
            if (s == "auto") return Schalter.Auto;
            if (s == "true" || s == "on" || s == "1" || s == "yes" || s == "ja") return Schalter.An;
            if (s == "false" || s == "off" || s == "0" || s == "no" || s == "nein") return Schalter.Aus;
            return vorgabe;
        }
        static int Zahl(Dictionary<string, object> d, string k, int vorgabe)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return vorgabe;
            // Accepts integers, decimals and numeric strings. Decimals round to the nearest value
            // with ties to even, so 2.5 gives 2. Text that is not a number, or a value outside the
            // int range, returns the default.
            try { return Convert.ToInt32(o, INV); }
            catch { return vorgabe; }
        }
        static string[] Liste(Dictionary<string, object> d, string k, string[] vorgabe)
        {
            object o;
            // An array in the file replaces the default completely: [] yields an empty array, not
            // the default.
            if (d == null || !d.TryGetValue(k, out o) || !(o is object[])) return vorgabe;
            List<string> liste = new List<string>();
            foreach (object e in (object[])o)
            {
                // Null elements and elements that are blank after trimming are dropped.
                string s = e == null ? "" : Convert.ToString(e, INV).Trim();
                if (s.Length > 0) liste.Add(s);
            }
            return liste.ToArray();
        }
    }
}
