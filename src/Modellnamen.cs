using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WinTorravo
{
    /// <summary>
    /// Lesbare Geräte- und Herstellernamen aus den Rohwerten des Systems
    /// (SystemManufacturer/SystemProductName/SystemSKU/SystemFamily/SystemVersion, Basisplatine).
    /// Die Zuordnungstabellen stehen in modellnamen.json (eingebaut, ergänzbar durch eine eigene Datei,
    /// deren Einträge zuerst geprüft werden).
    /// </summary>
    public static class Modellnamen
    {
        public const string DATEI = "modellnamen.json";
        private static readonly TimeSpan GRENZE = TimeSpan.FromMilliseconds(200);
        private const RegexOptions OPT = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static List<Dictionary<string, object>> geraete, hersteller;
        private static string zusaetze;
        private static readonly object sperre = new object();
        private static HashSet<string> gemeldet = new HashSet<string>();

        /// <summary>Die Rohfelder, die im Rohtext erscheinen.</summary>
        public static readonly string[] FELDER = new string[] {
            "SystemManufacturer", "SystemProductName", "SystemVersion", "SystemFamily",
            "SystemSKU", "BaseBoardManufacturer", "BaseBoardProduct" };

        public class Ergebnis
        {
            public string Hersteller = "", Modell = "", Anzeige = "", Regel = "";
        }

        public static void Lade(string eigeneDatei)
        {
            lock (sperre)
            {
                geraete = new List<Dictionary<string, object>>();
                hersteller = new List<Dictionary<string, object>>();
                zusaetze = null;
                Dictionary<string, object> eigene = (eigeneDatei != null && File.Exists(eigeneDatei))
                    ? Lies(File.ReadAllText(eigeneDatei, Encoding.UTF8), eigeneDatei) : null;
                Dictionary<string, object> eingebaut = Lies(Eingebaut(), "eingebaut");
                foreach (Dictionary<string, object> t in new Dictionary<string, object>[] { eigene, eingebaut })
                {
                    if (t == null) continue;
                    geraete.AddRange(Liste(t, "devices"));
                    hersteller.AddRange(Liste(t, "manufacturers"));
                    if (zusaetze == null && t.ContainsKey("companySuffixes"))
                        zusaetze = Convert.ToString(t["companySuffixes"]);
                }
                if (zusaetze == null) zusaetze = "";
            }
        }

        private static void Sicher() { lock (sperre) if (geraete == null) Lade(Path.Combine(Konfig.Ordner, DATEI)); }

        private static string Eingebaut()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WinTorravo.modellnamen.json.gz"))
                {
                    if (s == null) return "{}";
                    using (GZipStream z = new GZipStream(s, CompressionMode.Decompress))
                    using (StreamReader r = new StreamReader(z, Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
            catch { return "{}"; }
        }

        private static Dictionary<string, object> Lies(string text, string quelle)
        {
            try { return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception ex) { Melde("Modellnamen (" + quelle + "): " + ex.Message); return null; }
        }

        private static List<Dictionary<string, object>> Liste(Dictionary<string, object> t, string name)
        {
            List<Dictionary<string, object>> erg = new List<Dictionary<string, object>>();
            object o;
            if (t == null || !t.TryGetValue(name, out o) || !(o is IEnumerable) || o is string) return erg;
            foreach (object x in (IEnumerable)o)
            {
                Dictionary<string, object> d = x as Dictionary<string, object>;
                if (d != null) erg.Add(d);
            }
            return erg;
        }

        private static string Wert(Dictionary<string, object> d, string name)
        {
            object o; return (d != null && d.TryGetValue(name, out o) && o != null) ? Convert.ToString(o).Trim() : "";
        }

        // Jede Meldung nur einmal.
        private static void Melde(string text)
        {
            lock (gemeldet) { if (!gemeldet.Add(text)) return; }
            try { Protokoll.Warn(text); } catch { }
        }

        private static bool Passt(string muster, string wert)
        {
            if (muster.Length == 0) return false;
            try { return Regex.IsMatch(wert ?? "", muster, OPT, GRENZE); }
            catch (Exception ex) { Melde("Modellnamen: Muster \"" + muster + "\": " + ex.Message); return false; }
        }

        private static string Ersetze(string wert, string muster, string durch)
        {
            try { return Regex.Replace(wert, muster, durch, OPT, GRENZE); }
            catch (Exception ex) { Melde("Modellnamen: Muster \"" + muster + "\": " + ex.Message); return wert; }
        }

        private static string Feld(IDictionary<string, string> roh, string name)
        {
            string v; return (roh != null && roh.TryGetValue(name, out v) && v != null) ? v.Trim() : "";
        }

        private static string Glatt(string s) { return Regex.Replace(s ?? "", @"\s+", " ").Trim(); }

        /// <summary>Firmenzusatz abschneiden; der Name wird dabei nie ganz weggekürzt.</summary>
        public static string OhneZusatz(string firma)
        {
            Sicher();
            string aktuell = Glatt(firma);
            for (int i = 0; i < 4 && zusaetze.Length > 0; i++)
            {
                string gekuerzt = Ersetze(aktuell, zusaetze, "").Trim();
                if (gekuerzt == aktuell || gekuerzt.Length == 0) break;
                aktuell = gekuerzt;
            }
            return aktuell;
        }

        /// <summary>Der eine Modellname für einen Werteblock.</summary>
        public static Ergebnis Bilde(IDictionary<string, string> roh)
        {
            Sicher();
            Ergebnis erg = new Ergebnis();
            string firma = Feld(roh, "SystemManufacturer"), modell = Feld(roh, "SystemProductName");
            if (firma.Length == 0 && modell.Length == 0) return erg;

            // Geräte-Liste vor Hersteller-Liste.
            foreach (Dictionary<string, object> g in geraete)
            {
                string firmaMuster = Wert(g, "manufacturer"), feld = Wert(g, "field"), muster = Wert(g, "match");
                if (firmaMuster.Length > 0 && !Passt(firmaMuster, firma)) continue;
                if (!Passt(muster, Feld(roh, feld.Length > 0 ? feld : "SystemProductName"))) continue;
                erg.Anzeige = Glatt(Wert(g, "display"));
                erg.Hersteller = firma;
                erg.Modell = erg.Anzeige;
                erg.Regel = "devices";
                if (erg.Anzeige.Length == 0) continue;
                return erg;
            }

            foreach (Dictionary<string, object> h in hersteller)
            {
                if (!Passt(Wert(h, "match"), firma)) continue;
                erg.Hersteller = Wert(h, "name");
                erg.Regel = erg.Hersteller;
                if (erg.Hersteller.Length == 0) erg.Hersteller = OhneZusatz(firma);

                bool getroffen = false;
                foreach (Dictionary<string, object> mm in Liste(h, "models"))
                {
                    string feld = Wert(mm, "field");
                    if (!Passt(Wert(mm, "match"), Feld(roh, feld.Length > 0 ? feld : "SystemProductName"))) continue;
                    erg.Modell = Glatt(Wert(mm, "name"));
                    getroffen = true;
                    break;
                }
                if (!getroffen)
                {
                    string ablehnen = Wert(h, "reject"), erster = "";
                    List<string> felder = new List<string>();
                    object quellen;
                    if (h.TryGetValue("sources", out quellen) && quellen is IEnumerable && !(quellen is string))
                        foreach (object o in (IEnumerable)quellen) felder.Add(Convert.ToString(o));
                    if (felder.Count == 0) felder.Add("SystemProductName");
                    foreach (string feld in felder)
                    {
                        string wert = Feld(roh, feld);
                        if (wert.Length == 0) continue;
                        if (erster.Length == 0) erster = wert;
                        if (ablehnen.Length > 0 && Passt(ablehnen, wert)) continue;
                        erg.Modell = wert;
                        break;
                    }
                    if (erg.Modell.Length == 0) erg.Modell = erster;
                    foreach (object paar in Elemente(h, "replace"))
                    {
                        object[] p = paar as object[];
                        if (p != null && p.Length >= 2)
                            erg.Modell = Ersetze(erg.Modell, Convert.ToString(p[0]), Convert.ToString(p[1]));
                    }
                    erg.Modell = OhneVorsatz(Glatt(erg.Modell), erg.Hersteller);
                }

                erg.Anzeige = Glatt(erg.Hersteller + " " + erg.Modell);
                return erg;
            }

            erg.Hersteller = OhneZusatz(firma);
            erg.Regel = "";
            erg.Modell = OhneVorsatz(Glatt(modell), erg.Hersteller);
            erg.Anzeige = Glatt(erg.Hersteller + " " + erg.Modell);
            return erg;
        }

        // Alle Elemente einer Liste, ohne festen Cast der Elemente.
        private static List<object> Elemente(Dictionary<string, object> t, string name)
        {
            List<object> erg = new List<object>();
            object o;
            if (t.TryGetValue(name, out o) && o is IEnumerable && !(o is string))
                foreach (object x in (IEnumerable)o) erg.Add(x);
            return erg;
        }

        // Firmenvorsatz weg, nur als ganzes Wort am Anfang.
        private static string OhneVorsatz(string modell, string firma)
        {
            if (firma.Length > 0 && modell.StartsWith(firma + " ", StringComparison.OrdinalIgnoreCase))
                return modell.Substring(firma.Length + 1).Trim();
            if (firma.Length > 0 && string.Equals(modell, firma, StringComparison.OrdinalIgnoreCase))
                return "";
            return modell;
        }

        /// <summary>Die Rohfelder als „Feld = Wert“-Zeilen.</summary>
        public static string Rohtext(IDictionary<string, string> roh)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string feld in FELDER)
            {
                string wert = Feld(roh, feld);
                if (wert.Length > 0) sb.Append(sb.Length > 0 ? "\n" : "").Append(feld).Append(" = ").Append(wert);
            }
            return sb.ToString();
        }
    }
}
