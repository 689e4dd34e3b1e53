using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WinTorravo
{
    // Signiertes Update-Manifest (Schema 1): RSA-SHA256/PKCS1 über die kanonische Fassung
    // (alle Felder außer „signature“, „flach“ als „Feld=Wert“-Zeilen mit Ordinal-Sortierung),
    // https-Adresse per exakter Rechnerliste.
    internal class Manifest
    {
        /// <summary>
        /// Product and channel are compared ordinally and case-sensitively, so the manifest must
        /// carry these exact strings.
        /// </summary>
        public const string PRODUKT = "Win-TorraVo";
        public const int SCHEMA = 1;
        /// <summary>
        /// The manifest is downloaded with a limit of 65537 bytes. A body of exactly 65537 bytes
        /// therefore reaches this check and is refused as too large, and anything longer already
        /// fails during the download.
        /// </summary>
        public const int HOECHSTENS_BYTES = 65536;
        /// <summary>
        /// 50 MiB, which is 52,428,800 bytes. The signed size must lie in 1..this and then bounds
        /// the MSI download.
        /// </summary>
        public const long MSI_HOECHSTENS = 50L * 1024 * 1024;

        public System.Version Version, MindestVersion;
        public string Kanal = "", Msi = "", Sha256 = "", Hinweise = "", SchluesselId = "";
        public long Groesse;
        public DateTime Veroeffentlicht;
        public int RolloutProzent = 100;
        /// <summary>
        /// Holds the exact text whose signature was verified.
        /// </summary>
        public string Kanonische = "";

        // Die MSI-Version als W.X.Y.Z.
        public static string Text4(Version v)
        {
            return v == null ? "" : v.Major + "." + v.Minor + "."
                + Math.Max(0, v.Build) + "." + Math.Max(0, v.Revision);
        }

        // Liest und prüft das Manifest. fehler wird gesetzt, wenn etwas nicht passt — dann update NIE.
        public static Manifest Lies(string text, string kanal, ICollection<string> rechner, out string fehler)
        {
            fehler = "";
            try
            {
                if (string.IsNullOrEmpty(text)) { fehler = "Manifest leer"; return null; }
                if (Encoding.UTF8.GetByteCount(text) > HOECHSTENS_BYTES)
                { fehler = "Manifest größer als 64 KB"; return null; }

                JavaScriptSerializer js = new JavaScriptSerializer();
                // The byte cap is checked first, and 65536 bytes are at most 65536 characters, so
                // this serializer limit is never the one that trips. The recursion limit bounds
                // the nesting depth.
                js.MaxJsonLength = 131072;
                js.RecursionLimit = 8;
                Dictionary<string, object> d = js.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) { fehler = "Manifest ist kein JSON-Objekt"; return null; }

                object so;
                // "signature" must be a JSON object. A string or array there counts as missing.
                Dictionary<string, object> sig = d.TryGetValue("signature", out so) ? so as Dictionary<string, object> : null;
                if (sig == null) { fehler = "Manifest ohne Signatur"; return null; }
                string alg = Feld(sig, "alg"), keyId = Feld(sig, "keyId"), value = Feld(sig, "value");
                // Only RS256 is accepted, so the alg field cannot select any other verification.
                if (alg != "RS256") { fehler = "Signaturverfahren nicht erlaubt: " + Kurz(alg); return null; }

                // The key comes only from the built-in table, looked up by keyId. An unknown id
                // rejects the manifest.
                string key = Oeffentlich(keyId);
                if (key == null) { fehler = "Signaturschlüssel unbekannt: " + Kurz(keyId); return null; }

                // Kanonisch throws FormatException on a disallowed name or value. The outer catch
                // turns that into "Manifest nicht lesbar".
                string kanon = Kanonisch(d);
                byte[] sigBytes;
                try { sigBytes = Convert.FromBase64String(value); }
                catch { fehler = "Signatur nicht lesbar"; return null; }
                // The signature is verified before any field is interpreted, so every check below
                // reads only signed content.
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(key);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(kanon), sigBytes,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    { fehler = "Signatur ungültig"; return null; }
                }

                Manifest m = new Manifest();
                m.SchluesselId = keyId;
                m.Kanonische = kanon;

                // Ganz returns -1 for a missing or non-integer value, so a schema given as the
                // string "1" is refused as well.
                if (Ganz(d, "schema", -1) != SCHEMA) { fehler = "Schema nicht unterstützt: " + Kurz(Feld(d, "schema")); return null; }
                if (Feld(d, "product") != PRODUKT) { fehler = "Fremdes Produkt: " + Kurz(Feld(d, "product")); return null; }
                m.Kanal = Feld(d, "channel");
                if (m.Kanal != kanal) { fehler = "Kanal " + Kurz(m.Kanal) + " statt " + kanal; return null; }
                m.Version = Vier(Feld(d, "version"));
                if (m.Version == null) { fehler = "Version ungültig: " + Kurz(Feld(d, "version")); return null; }
                string min = Feld(d, "minimumVersion");
                if (min.Length > 0)
                {
                    m.MindestVersion = Vier(min);
                    if (m.MindestVersion == null) { fehler = "minimumVersion ungültig: " + Kurz(min); return null; }
                }

                m.Msi = Feld(d, "msi");
                string grund;
                // The MSI address must pass the same host list as the manifest source, and its
                // path must end in .msi.
                if (!AdresseErlaubt(m.Msi, rechner, ".msi", out grund)) { fehler = "MSI-Adresse: " + grund; return null; }
                m.Groesse = Ganz(d, "size", -1);
                // A missing, zero, negative or oversized size is refused.
                if (m.Groesse <= 0 || m.Groesse > MSI_HOECHSTENS)
                { fehler = "Größe nicht erlaubt: " + Kurz(Feld(d, "size")); return null; }
                // The value is lowercased first, so uppercase hex is accepted. Hex64 then requires
                // exactly 64 lowercase hex digits.
                m.Sha256 = Feld(d, "sha256").ToLowerInvariant();
                if (!Hex64(m.Sha256)) { fehler = "SHA-256 ungültig"; return null; }

                DateTime vt;
                // Only whole seconds or milliseconds with a literal Z are accepted.
                // AssumeUniversal together with AdjustToUniversal keeps the result as UTC.
                if (!DateTime.TryParseExact(Feld(d, "published"),
                    new string[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" },
                    INV, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out vt))
                { fehler = "Zeitstempel ungültig: " + Kurz(Feld(d, "published")); return null; }
                // One day of slack allows for clock differences. Anything published later than
                // that is refused.
                if (vt > DateTime.UtcNow.AddDays(1)) { fehler = "Zeitstempel in der Zukunft: " + Kurz(Feld(d, "published")); return null; }
                m.Veroeffentlicht = vt;

                m.Hinweise = Feld(d, "notes");
                if (m.Hinweise.Length > 0 && m.Hinweise.IndexOf("https://", StringComparison.Ordinal) != 0)
                { fehler = "notes ist keine https-Adresse"; return null; }

                object ro;
                // Without "rollout" the value stays at 100. If present, it must be an object with
                // an integer percent in 0..100. A percent of 0 reaches no machine, because rings
                // start at 1.
                if (d.TryGetValue("rollout", out ro))
                {
                    Dictionary<string, object> r = ro as Dictionary<string, object>;
                    long pr = r == null ? -1 : Ganz(r, "percent", -1);
                    if (pr < 0 || pr > 100) { fehler = "rollout.percent ungültig"; return null; }
                    m.RolloutProzent = (int)pr;
                }
                return m;
            }
            catch (Exception ex) { fehler = "Manifest nicht lesbar: " + ex.Message; return null; }
        }

        // Alles nach PRÜFUNG. ring: stabiler Wert 1..100 der Maschine.
        // „neuer“, „aktuell“, „ring“ oder „veraltet“
        public static string Entscheide(Manifest m, Version eigene, DateTime zuletztUtc, int ring)
        {
            // Checked first: a manifest published before the last installed one is "veraltet" even
            // if its version is higher, so an older signed manifest served again never triggers an
            // install. MinValue means nothing has been installed yet.
            if (zuletztUtc > DateTime.MinValue && m.Veroeffentlicht < zuletztUtc) return "veraltet";
            // An equal or lower version is "aktuell" whatever the rollout says.
            if (Vergleich(m.Version, eigene) <= 0) return "aktuell";
            // Rings run 1..100. With a percent of 30, rings 1..30 get "neuer" and ring 31 gets
            // "ring".
            if (m.RolloutProzent < ring) return "ring";
            return "neuer";
        }

        public static int Vergleich(Version a, Version b)
        {
            int[] x = new int[] { a.Major, a.Minor, Math.Max(0, a.Build), Math.Max(0, a.Revision) };
            int[] y = new int[] { b.Major, b.Minor, Math.Max(0, b.Build), Math.Max(0, b.Revision) };
            for (int i = 0; i < 4; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        // Pro Maschine stabil 1..100: erst wer im Ring ist, bekommt die neue Version.
        public static int Ring()
        {
            string g = "";
            try
            {
                // The 64-bit registry view makes a 32-bit process read the same MachineGuid as a
                // 64-bit one.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) g = Convert.ToString(k.GetValue("MachineGuid") ?? "");
            }
            catch { }
            // Without a readable GUID the machine name is used, so the ring then changes if the
            // machine is renamed.
            if (g.Length == 0) g = Environment.MachineName;
            using (SHA256 h = SHA256.Create())
            {
                // Lowercasing keeps the ring independent of the letter case of the input.
                byte[] x = h.ComputeHash(Encoding.UTF8.GetBytes(g.ToLowerInvariant()));
                // The first four hash bytes are read as a UInt32, reduced modulo 100 and raised by
                // 1, giving 1..100. For example, 4,000,000,123 gives 23, which becomes 24.
                return (int)(BitConverter.ToUInt32(x, 0) % 100u) + 1;
            }
        }

        // Feld=Wert-Zeilen ohne „signature“, Ordinal-sortiert. Zahlenfelder: Invariant.
        public static string Kanonisch(Dictionary<string, object> d)
        {
            List<string> zeilen = new List<string>();
            Flach(d, "", zeilen);
            // Ordinal sorting makes the text independent of the key order in the JSON, and the
            // signer must produce the same text. For example, {"size":5,"a":{"b":true}} becomes
            // "a.b=true\nsize=5".
            zeilen.Sort(StringComparer.Ordinal);
            return string.Join("\n", zeilen.ToArray());
        }
        private static void Flach(Dictionary<string, object> d, string vor, List<string> zeilen)
        {
            foreach (KeyValuePair<string, object> kv in d)
            {
                // Only the top-level "signature" is left out. A nested key with that name is
                // signed like any other.
                if (vor.Length == 0 && kv.Key == "signature") continue;
                string n = kv.Key ?? "";
                // A dot in a name would let the single key "a.b" collide with nested a{b}, and '='
                // or a line break would let one name imitate another line.
                if (n.Length == 0 || n.IndexOfAny(new char[] { '.', '=', '\n', '\r' }) >= 0)
                    throw new FormatException("Feldname nicht erlaubt");
                string voll = vor.Length > 0 ? vor + "." + n : n;
                object v = kv.Value;
                // A null value is rejected rather than skipped, so it cannot be added or removed
                // without breaking the signature.
                if (v == null) throw new FormatException("Feld " + voll + " ist null");
                if (v is Dictionary<string, object>) Flach((Dictionary<string, object>)v, voll, zeilen);
                else
                {
                    string s;
                    // Booleans are written as lowercase true/false and integers invariantly, so
                    // the culture cannot alter the signed text.
                    if (v is bool) s = (bool)v ? "true" : "false";
                    else if (v is int) s = ((int)v).ToString(INV);
                    else if (v is long) s = ((long)v).ToString(INV);
                    else if (v is string)
                    {
                        s = (string)v;
                        if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0) throw new FormatException("Feld " + voll + " enthält einen Zeilenumbruch");
                    }
                    else throw new FormatException("Feld " + voll + " hat einen nicht erlaubten Typ");
                    zeilen.Add(voll + "=" + s);
                }
            }
        }

        // Öffentliche Veröffentlichungsschlüssel als RSAKeyValue-Text, je Kennung.
        private static readonly string[][] SCHLUESSEL = new string[][]
        {
            new string[] { "update-2026", "<RSAKeyValue><Modulus>PUBLIC_KEY_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" },
            new string[] { "update-2026r", "<RSAKeyValue><Modulus>PUBLIC_KEY_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" },
        };
        // Woher der Dienst das Manifest liest, sein Kanal und die Rechner seiner Adressen.
        public const string QUELLE = "https://www.ixretor.example/win-torravo/update/stable.json";
        public const string KANAL = "stable";
        public static readonly string[] RECHNER = new string[] { "www.ixretor.example" };
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        public static readonly bool PRUEFBAU = false;

        private static string Oeffentlich(string id)
        {
            // Matches the key id exactly and ordinally.
            foreach (string[] s in SCHLUESSEL) if (s[0] == id) return s[1];
            return null;
        }

        public static bool OhneEchtenSchluessel
        {
            // True only when every key id starts with "test-", which includes the case of an empty
            // table.
            get { foreach (string[] s in SCHLUESSEL) if (!s[0].StartsWith("test-", StringComparison.Ordinal)) return false; return true; }
        }

        // NUR https, exakt einer der erlaubten Rechner, kein eigener Port, keine Zugangsdaten,
        // keine Abfrage und kein Anker.
        public static bool AdresseErlaubt(string adresse, ICollection<string> rechner, string endung, out string grund)
        {
            grund = "";
            Uri u;
            if (string.IsNullOrEmpty(adresse) || adresse.Length > 500 || !Uri.TryCreate(adresse, UriKind.Absolute, out u))
            { grund = "keine gültige Adresse"; return false; }
            if (u.Scheme != Uri.UriSchemeHttps) { grund = "nur https erlaubt"; return false; }
            // An explicit :443 still counts as the default port for https.
            if (!u.IsDefaultPort || u.UserInfo.Length > 0) { grund = "Port oder Benutzerangabe nicht erlaubt"; return false; }
            // The host is lowercased before the lookup, so the list entries must be lowercase. A
            // null list refuses every address.
            if (rechner == null || !rechner.Contains(u.Host.ToLowerInvariant())) { grund = "Rechner nicht erlaubt: " + u.Host; return false; }
            // Only the path is tested, so an ".msi" inside a query does not count.
            if (endung.Length > 0 && !u.AbsolutePath.EndsWith(endung, StringComparison.OrdinalIgnoreCase))
            { grund = "keine " + endung + "-Datei"; return false; }
            if (u.Query.Length > 0 || u.Fragment.Length > 0) { grund = "Abfrage oder Anker nicht erlaubt"; return false; }
            return true;
        }

        private static string Feld(Dictionary<string, object> d, string k)
        {
            // A missing or null field gives "". Numbers are converted invariantly.
            object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, INV) : "";
        }
        private static long Ganz(Dictionary<string, object> d, string k, long vorgabe)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return vorgabe;
            // Only JSON integers count. Strings and fractional numbers give the default.
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            return vorgabe;
        }
        // Genau vier Zahlen, jede höchstens 65535.
        private static Version Vier(string s)
        {
            // Requires exactly four parts, at most 30 characters, and digits and dots only, so
            // signs and spaces cannot slip through Version.TryParse. Build and Revision of the
            // result are therefore never -1.
            if (string.IsNullOrEmpty(s) || s.Length > 30 || s.Split('.').Length != 4) return null;
            foreach (char c in s) if (c != '.' && (c < '0' || c > '9')) return null;
            Version v;
            if (!Version.TryParse(s, out v)) return null;
            // Each part may be at most 65535, so 1.0.65536.0 is refused.
            if (v.Major > 65535 || v.Minor > 65535 || v.Build > 65535 || v.Revision > 65535) return null;
            return v;
        }
        private static bool Hex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
        /// <summary>
        /// Shortens echoed values to 60 characters plus an ellipsis in messages.
        /// </summary>
        private static string Kurz(string s) { s = s ?? ""; return s.Length <= 60 ? s : s.Substring(0, 60) + "…"; }
    }

    // Der Updater des Dienstes: prüft beim Start und dann in Abständen das Manifest der Quelle
    // und installiert im Modus „auto“ eine neuere Version mit msiexec.
    internal class Aktualisierung
    {
        /// <summary>
        /// Six hours is 21,600,000 ms, which fits in an int.
        /// </summary>
        const int PAUSE_MS = 6 * 3600 * 1000;
        const int NETZ_MS = 30000;
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        readonly object schloss = new object();
        /// <summary>
        /// Several Set calls before the next wait collapse into one early wake-up.
        /// </summary>
        readonly AutoResetEvent wecker = new AutoResetEvent(false);
        Thread faden;
        volatile bool laeuft;
        string stand = "aktuell", neu = "", text = "", modus = "", schluessel = "", geprueft = "";

        // Der geschützte Ordner für die MSI und die Zeit des zuletzt installierten Manifests.
        static string Ordner { get { return Path.Combine(Konfig.Ordner, "update"); } }
        static string ZuletztDatei { get { return Path.Combine(Ordner, "zuletzt.txt"); } }

        public void Start()
        {
            laeuft = true;
            faden = new Thread(delegate()
            {
                // An exception is logged and shown as "fehler". The loop carries on after the
                // pause.
                while (laeuft)
                {
                    try { Pruefe(); }
                    catch (Exception e) { Protokoll.Fehler("Update", e); Setze("fehler", "", e.Message); }
                    wecker.WaitOne(PAUSE_MS);
                }
            });
            faden.IsBackground = true;
            faden.Name = "Update";
            faden.Start();
        }

        public void Stop()
        {
            // The flag is cleared before Set, so the woken loop sees false and ends. A check
            // already running finishes first.
            laeuft = false;
            wecker.Set();
        }

        public void Jetzt() { wecker.Set(); }

        /// <summary>
        /// The lock guarantees that all fields come from the same Setze call.
        /// </summary>
        public Dictionary<string, object> Status()
        {
            lock (schloss)
            {
                Dictionary<string, object> d = Rohr.Antwort(true, text);
                d["stand"] = stand;
                d["neu"] = neu;
                d["quelle"] = Manifest.QUELLE;
                d["modus"] = modus;
                d["schluessel"] = schluessel;
                d["geprueft"] = geprueft;
                return d;
            }
        }

        void Setze(string st, string version, string t)
        {
            lock (schloss) { stand = st; neu = version; text = t; }
        }

        // Prüft das Manifest gegen Kanal und Rechnerliste und entscheidet; leer, wenn es abgelehnt ist.
        public static string Entscheide(string manifest, DateTime zuletztUtc, int ring, out Manifest m, out string fehler)
        {
            m = Manifest.Lies(manifest, Manifest.KANAL, Manifest.RECHNER, out fehler);
            // Programm.Version must parse as a System.Version; otherwise this throws.
            return m == null ? "" : Manifest.Entscheide(m, new Version(Programm.Version), zuletztUtc, ring);
        }

        void Pruefe()
        {
            Konfig k = Konfig.LiesGeschuetzt();
            // When Darf("update") is false, the configured mode is ignored and "auto" applies.
            string md = k.Darf("update") ? k.UpdateModus : "auto";
            lock (schloss) { modus = md; geprueft = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", INV); }
            if (Lizenz.ERZWINGEN && !Lizenz.Hat("update")) { Setze("aus", "", "Updates abgeschaltet (Lizenz)"); return; }
            if (md == "off") { Setze("aus", "", "Updates abgeschaltet"); return; }

            string fehler;
            // One byte above the cap, so that Lies can recognise an oversized manifest.
            byte[] roh = Lade(Manifest.QUELLE, Manifest.HOECHSTENS_BYTES + 1, null, out fehler);
            Manifest m = null;
            string entscheidung = roh == null ? "" : Entscheide(Encoding.UTF8.GetString(roh), Zuletzt(), Manifest.Ring(), out m, out fehler);
            lock (schloss) schluessel = m == null ? "" : m.SchluesselId;
            if (m == null)
            {
                Protokoll.Warn("Update: " + fehler);
                Setze("fehler", "", fehler);
                return;
            }
            string version = Manifest.Text4(m.Version);
            Protokoll.Info("Update: " + entscheidung + " " + version + " (" + md + ")");
            // "ring" and "veraltet" appear only as text, while the state stays "aktuell".
            if (entscheidung != "neuer") { Setze("aktuell", "", entscheidung == "aktuell" ? "" : entscheidung); return; }
            if (md == "notify") { Setze("verfuegbar", version, ""); return; }

            Setze("laedt", version, "");
            // Text4 yields only digits and dots, so the file name stays inside Ordner.
            string msi = Path.Combine(Ordner, "Win-TorraVo-" + version + ".msi");
            try
            {
                Directory.CreateDirectory(Ordner);
                // The folder is protected before anything is written into it. If that fails,
                // nothing is downloaded.
                Ordnerschutz.Unterordner(Ordner);
            }
            catch (Exception ex) { Setze("fehler", version, "Ordner nicht geschützt: " + ex.Message); return; }
            // The limit is the signed size, so a longer body is aborted while downloading.
            if (Lade(m.Msi, m.Groesse, msi, out fehler) == null)
            {
                Protokoll.Warn("Update laden: " + fehler);
                Setze("fehler", version, fehler);
                return;
            }
            string sha;
            using (FileStream f = File.OpenRead(msi))
            using (SHA256 h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            // Both length and hash are compared with the signed values. A mismatching file is
            // deleted.
            if (new FileInfo(msi).Length != m.Groesse || sha != m.Sha256)
            {
                File.Delete(msi);
                Protokoll.Warn("Update: Größe oder SHA-256 der MSI passt nicht");
                Setze("fehler", version, "SHA-256 ungültig");
                return;
            }
            Setze("bereit", version, "");
            // Recorded before msiexec starts. From now on, manifests published earlier are
            // "veraltet".
            File.WriteAllText(ZuletztDatei, m.Veroeffentlicht.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", INV));
            // Uses the full System32 path, not a PATH lookup. /qn shows no UI, /norestart
            // suppresses reboots, and /l*v writes a verbose log into the update folder.
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                "/i \"" + msi + "\" /qn /norestart /l*v \"" + Path.Combine(Ordner, "msiexec.log") + "\"");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            // The process is not awaited. "installiert" means only that it started; the outcome is
            // in msiexec.log.
            using (Process.Start(si)) { }
            Protokoll.Info("Update " + version + ": msiexec gestartet");
            Setze("installiert", version, "");
        }

        // Die Veröffentlichungszeit des zuletzt installierten Manifests, sonst DateTime.MinValue.
        internal static DateTime Zuletzt()
        {
            DateTime z;
            try
            {
                // The format must match what Pruefe writes. Anything else counts as no earlier
                // install.
                if (File.Exists(ZuletztDatei) && DateTime.TryParseExact(File.ReadAllText(ZuletztDatei).Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    INV, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out z)) return z;
            }
            catch (Exception e) { Protokoll.Warn("Update: " + e.Message); }
            return DateTime.MinValue;
        }

        // Lädt höchstens „hoechstens“ Bytes ohne Umleitung, in den Speicher oder in die Datei „ziel“.
        // null mit fehler, wenn es nicht klappt oder mehr kommt.
        static byte[] Lade(string adresse, long hoechstens, string ziel, out string fehler)
        {
            fehler = "";
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(adresse);
                // Redirects are not followed. A 3xx reply is not 200 and is refused, so a download
                // never leaves the checked host.
                r.AllowAutoRedirect = false;
                // Both limits are 30 s: Timeout covers GetResponse, ReadWriteTimeout each read.
                r.Timeout = NETZ_MS;
                r.ReadWriteTimeout = NETZ_MS;
                r.UserAgent = Manifest.PRODUKT + "/" + Programm.Version;
                using (HttpWebResponse a = (HttpWebResponse)r.GetResponse())
                {
                    if (a.StatusCode != HttpStatusCode.OK) { fehler = "HTTP " + (int)a.StatusCode; return null; }
                    using (Stream s = a.GetResponseStream())
                    using (Stream aus = ziel == null ? (Stream)new MemoryStream() : File.Create(ziel))
                    {
                        byte[] puffer = new byte[65536];
                        long gesamt = 0;
                        int n;
                        while ((n = s.Read(puffer, 0, puffer.Length)) > 0)
                        {
                            gesamt += n;
                            // Checked before writing, so at most "hoechstens" bytes ever reach the
                            // stream or file.
                            if (gesamt > hoechstens) { fehler = "Antwort größer als erwartet"; return null; }
                            aus.Write(puffer, 0, n);
                        }
                        // In file mode a non-null empty array signals success.
                        return ziel == null ? ((MemoryStream)aus).ToArray() : new byte[0];
                    }
                }
            }
            catch (Exception e) { fehler = e.Message; return null; }
        }
    }
}
