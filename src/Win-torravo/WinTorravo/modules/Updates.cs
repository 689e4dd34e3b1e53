using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WinTorravo
{
    // Signiertes Update-Manifest (Schema 1): RSA-SHA256/PKCS1 über die kanonische Fassung
    // (alle Felder außer „signature“, „flach“ als „Feld=Wert“-Zeilen mit Ordinal-Sortierung),
    // https-Adresse per exakter Rechnerliste.
    internal class Manifest
    {
        public const string PRODUKT = "Win-TorraVo";
        public const int SCHEMA = 1;
        public const int HOECHSTENS_BYTES = 65536;
        public const long MSI_HOECHSTENS = 50L * 1024 * 1024;

        public System.Version Version, MindestVersion;
        public string Kanal = "", Msi = "", Sha256 = "", Hinweise = "", SchluesselId = "";
        public long Groesse;
        public DateTime Veroeffentlicht;
        public int RolloutProzent = 100;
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
                js.MaxJsonLength = 131072;
                js.RecursionLimit = 8;
                Dictionary<string, object> d = js.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) { fehler = "Manifest ist kein JSON-Objekt"; return null; }

                object so;
                Dictionary<string, object> sig = d.TryGetValue("signature", out so) ? so as Dictionary<string, object> : null;
                if (sig == null) { fehler = "Manifest ohne Signatur"; return null; }
                string alg = Feld(sig, "alg"), keyId = Feld(sig, "keyId"), value = Feld(sig, "value");
                if (alg != "RS256") { fehler = "Signaturverfahren nicht erlaubt: " + Kurz(alg); return null; }

                string key = Oeffentlich(keyId);
                if (key == null) { fehler = "Signaturschlüssel unbekannt: " + Kurz(keyId); return null; }

                string kanon = Kanonisch(d);
                byte[] sigBytes;
                try { sigBytes = Convert.FromBase64String(value); }
                catch { fehler = "Signatur nicht lesbar"; return null; }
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
                if (!AdresseErlaubt(m.Msi, rechner, ".msi", out grund)) { fehler = "MSI-Adresse: " + grund; return null; }
                m.Groesse = Ganz(d, "size", -1);
                if (m.Groesse <= 0 || m.Groesse > MSI_HOECHSTENS)
                { fehler = "Größe nicht erlaubt: " + Kurz(Feld(d, "size")); return null; }
                m.Sha256 = Feld(d, "sha256").ToLowerInvariant();
                if (!Hex64(m.Sha256)) { fehler = "SHA-256 ungültig"; return null; }

                DateTime vt;
                if (!DateTime.TryParseExact(Feld(d, "published"),
                    new string[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" },
                    INV, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out vt))
                { fehler = "Zeitstempel ungültig: " + Kurz(Feld(d, "published")); return null; }
                if (vt > DateTime.UtcNow.AddDays(1)) { fehler = "Zeitstempel in der Zukunft: " + Kurz(Feld(d, "published")); return null; }
                m.Veroeffentlicht = vt;

                m.Hinweise = Feld(d, "notes");
                if (m.Hinweise.Length > 0 && m.Hinweise.IndexOf("https://", StringComparison.Ordinal) != 0)
                { fehler = "notes ist keine https-Adresse"; return null; }

                object ro;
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
            if (zuletztUtc > DateTime.MinValue && m.Veroeffentlicht < zuletztUtc) return "veraltet";
            if (Vergleich(m.Version, eigene) <= 0) return "aktuell";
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
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) g = Convert.ToString(k.GetValue("MachineGuid") ?? "");
            }
            catch { }
            if (g.Length == 0) g = Environment.MachineName;
            using (SHA256 h = SHA256.Create())
            {
                byte[] x = h.ComputeHash(Encoding.UTF8.GetBytes(g.ToLowerInvariant()));
                return (int)(BitConverter.ToUInt32(x, 0) % 100u) + 1;
            }
        }

        // Feld=Wert-Zeilen ohne „signature“, Ordinal-sortiert. Zahlenfelder: Invariant.
        public static string Kanonisch(Dictionary<string, object> d)
        {
            List<string> zeilen = new List<string>();
            Flach(d, "", zeilen);
            zeilen.Sort(StringComparer.Ordinal);
            return string.Join("\n", zeilen.ToArray());
        }
        private static void Flach(Dictionary<string, object> d, string vor, List<string> zeilen)
        {
            foreach (KeyValuePair<string, object> kv in d)
            {
                if (vor.Length == 0 && kv.Key == "signature") continue;
                string n = kv.Key ?? "";
                if (n.Length == 0 || n.IndexOfAny(new char[] { '.', '=', '\n', '\r' }) >= 0)
                    throw new FormatException("Feldname nicht erlaubt");
                string voll = vor.Length > 0 ? vor + "." + n : n;
                object v = kv.Value;
                if (v == null) throw new FormatException("Feld " + voll + " ist null");
                if (v is Dictionary<string, object>) Flach((Dictionary<string, object>)v, voll, zeilen);
                else
                {
                    string s;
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
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        public static readonly bool PRUEFBAU = false;

        private static string Oeffentlich(string id)
        {
            foreach (string[] s in SCHLUESSEL) if (s[0] == id) return s[1];
            return null;
        }

        public static bool OhneEchtenSchluessel
        {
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
            if (!u.IsDefaultPort || u.UserInfo.Length > 0) { grund = "Port oder Benutzerangabe nicht erlaubt"; return false; }
            if (rechner == null || !rechner.Contains(u.Host.ToLowerInvariant())) { grund = "Rechner nicht erlaubt: " + u.Host; return false; }
            if (endung.Length > 0 && !u.AbsolutePath.EndsWith(endung, StringComparison.OrdinalIgnoreCase))
            { grund = "keine " + endung + "-Datei"; return false; }
            if (u.Query.Length > 0 || u.Fragment.Length > 0) { grund = "Abfrage oder Anker nicht erlaubt"; return false; }
            return true;
        }

        private static string Feld(Dictionary<string, object> d, string k)
        {
            object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, INV) : "";
        }
        private static long Ganz(Dictionary<string, object> d, string k, long vorgabe)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return vorgabe;
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            return vorgabe;
        }
        // Genau vier Zahlen, jede höchstens 65535.
        private static Version Vier(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 30 || s.Split('.').Length != 4) return null;
            foreach (char c in s) if (c != '.' && (c < '0' || c > '9')) return null;
            Version v;
            if (!Version.TryParse(s, out v)) return null;
            if (v.Major > 65535 || v.Minor > 65535 || v.Build > 65535 || v.Revision > 65535) return null;
            return v;
        }
        private static bool Hex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
        private static string Kurz(string s) { s = s ?? ""; return s.Length <= 60 ? s : s.Substring(0, 60) + "…"; }
    }
}
