/*
 * Spells text out word by word using spelling tables that are read from a gzip-compressed JSON
 * resource embedded in the assembly. Alle reads the list on its first call, under a lock, and
 * keeps it, so every caller gets the same list object. Finde picks a table by id and falls back to
 * the default table. Buchstabiert walks the trimmed text, looks each character up in that table
 * and groups the words into lines of four, joined by " / ". If the resource gives no usable table,
 * a built-in NATO table is used instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace WinTorravo
{
    /// <summary>Die eingebauten Buchstabiertafeln, gepackt eingebettet unter
    /// WinTorravo.buchstabiertafeln.json.gz.</summary>
    public static class Buchstabiertafeln
    {
        /// <summary>
        /// Default table id, used by Finde as its first fallback and as the id of the built-in
        /// fallback table.
        /// </summary>
        public const string VORGABE = "nato";

        /// <summary>
        /// Name maps a language code to a display name. Buchstaben maps an upper-case character,
        /// held as a one-character string, to its spoken word.
        /// </summary>
        public class Tafel
        {
            public string                  Id       = "";
            public Dictionary<string,string> Name   = new Dictionary<string, string>();
            public Dictionary<string,string> Buchstaben = new Dictionary<string, string>();
        }

        private static readonly object sperre = new object();
        /// <summary>
        /// Null until the first call to Alle. After that it holds the cached result of Lies.
        /// </summary>
        private static List<Tafel> tafeln = null;

        public static List<Tafel> Alle()
        {
            // Lies catches its own errors and always returns a list, so the cache is filled on the
            // first call.
            lock (sperre) { if (tafeln == null) tafeln = Lies(); return tafeln; }
        }

        /// <summary>Name in der eingestellten Sprache, sonst Deutsch, sonst der Bezeichner.</summary>
        public static string Name(Tafel t)
        {
            string n;
            // An empty name counts as missing, so a blank entry for the current language falls
            // through to German and then to the id.
            if (t.Name.TryGetValue(Sprache.Code, out n) && n.Length > 0) return n;
            if (t.Name.TryGetValue("de", out n) && n.Length > 0) return n;
            return t.Id;
        }

        public static Tafel Finde(string id)
        {
            List<Tafel> alle = Alle();
            // A null id is treated as empty. Ids are compared without regard to case, and with
            // duplicate ids the first table wins.
            foreach (Tafel t in alle) if (String.Equals(t.Id, id ?? "", StringComparison.OrdinalIgnoreCase)) return t;
            foreach (Tafel t in alle) if (t.Id == VORGABE) return t;
            // An empty Tafel has no letters, so each character would be spelled as itself.
            return alle.Count > 0 ? alle[0] : new Tafel();
        }

        /// <summary>Leerzeichen entfallen. Bindestrich, Punkt, Unterstrich und
        /// Schrägstrich als gesprochenes Wort in eigener Zeile. Umlaute und ß als
        /// Ausweichwort, wenn die Tafel sie nicht kennt; je vier Wörter in einer Zeile.</summary>
        public static string Buchstabiert(string s, string tafel)
        {
            if (String.IsNullOrEmpty(s)) return "";
            Tafel t = Finde(tafel);
            var zeilen = new List<string>();
            var zeile  = new List<string>();

            string text = s.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                // ToUpperInvariant leaves ß unchanged, so the capital ẞ is folded onto ß here to
                // give both one key.
                char ch = text[i] == 'ß' || text[i] == 'ẞ' ? 'ß' : Char.ToUpperInvariant(text[i]);

                // Before a separator is written, any partly filled line is flushed, so the
                // separator's translated word always stands on a line of its own.
                if (ch == '-' || ch == '.' || ch == '_' || ch == '/')
                {
                    if (zeile.Count > 0) { zeilen.Add(String.Join(" ", zeile.ToArray())); zeile.Clear(); }
                    zeilen.Add(Sprache.T(ch == '-' ? "Strich" : ch == '.' ? "Punkt" :
                                         ch == '_' ? "Unterstrich" : "Schrägstrich"));
                    continue;
                }
                // Only the plain space is skipped. Other whitespace goes through the lookup and is
                // emitted as the character itself.
                if (ch == ' ') continue;

                string wort;
                if (!t.Buchstaben.TryGetValue(ch.ToString(), out wort))
                {
                    // This fallback is used only when the table has no entry for the umlaut. With
                    // the NATO table, Ä becomes "Alfa Umlaut".
                    if (ch == 'Ä' || ch == 'Ö' || ch == 'Ü')
                        wort = Wort(t, ch == 'Ä' ? 'A' : ch == 'Ö' ? 'O' : 'U') + " Umlaut";
                    else if (ch == 'ß')
                        wort = Sprache.Deutsch ? "Eszett" : "sharp S";
                    else
                        wort = ch.ToString();
                }
                zeile.Add(wort);
                // Example with the NATO table: "ab-cdefg" gives "Alfa Bravo / (word for Strich) /
                // Charlie Delta Echo Foxtrot / Golf".
                if (zeile.Count == 4) { zeilen.Add(String.Join(" ", zeile.ToArray())); zeile.Clear(); }
            }
            if (zeile.Count > 0) zeilen.Add(String.Join(" ", zeile.ToArray()));
            return String.Join(" / ", zeilen.ToArray());
        }

        private static string Wort(Tafel t, char c)
        {
            string w;
            // If the table lacks the base letter, the letter itself is used.
            return t.Buchstaben.TryGetValue(c.ToString(), out w) ? w : c.ToString();
        }

        private static List<Tafel> Lies()
        {
            var tafeln = new List<Tafel>();
            try
            {
                string json;
                // A missing resource gives a null stream, which makes the GZipStream constructor
                // throw. The catch below handles that.
                using (Stream raw = Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("WinTorravo.buchstabiertafeln.json.gz"))
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                using (var r  = new StreamReader(gz, Encoding.UTF8))
                    json = r.ReadToEnd();

                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>. The
                // root must be such an object with a "tables" entry that can be enumerated.
                var wurzel = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object liste;
                if (wurzel != null && wurzel.TryGetValue("tables", out liste) && liste is System.Collections.IEnumerable)
                {
                    foreach (object o in (System.Collections.IEnumerable)liste)
                    {
                        var roh = o as Dictionary<string, object>;
                        if (roh == null) continue;
                        var t = new Tafel();
                        t.Id = Convert.ToString(roh.ContainsKey("id") ? roh["id"] : "");
                        Abbilden(roh, "name",    t.Name);
                        Abbilden(roh, "letters", t.Buchstaben);
                        // Tables without an id or without letters are dropped. Duplicate ids are
                        // kept as they come.
                        if (t.Id.Length > 0 && t.Buchstaben.Count > 0) tafeln.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                // Tables already added before the exception stay in the list. The NATO fallback is
                // used only if none were added.
                Protokoll.Warn("Buchstabiertafeln nicht lesbar: " + ex.Message);
            }

            // sollte die Datei fehlen oder nicht lesbar sein, gilt die NATO-Tafel
            if (tafeln.Count == 0)
            {
                var nato = new Tafel();
                nato.Id = VORGABE; nato.Name["de"] = "NATO";
                string[] worte = { "Alfa","Bravo","Charlie","Delta","Echo","Foxtrot","Golf","Hotel","India","Juliett",
                                   "Kilo","Lima","Mike","November","Oscar","Papa","Quebec","Romeo","Sierra","Tango",
                                   "Uniform","Victor","Whiskey","X-ray","Yankee","Zulu" };
                // Builds the keys "A" to "Z". For example, i = 0 gives "A" → "Alfa".
                for (int i = 0; i < 26; i++) nato.Buchstaben[((char)('A' + i)).ToString()] = worte[i];
                tafeln.Add(nato);
            }
            return tafeln;
        }

        private static void Abbilden(Dictionary<string, object> e, string name,
            Dictionary<string, string> ziel)
        {
            object o;
            // Entries that are missing or not a JSON object are ignored. Null values are skipped,
            // the others are converted to trimmed strings, and a repeated key overwrites the
            // earlier value.
            var roh = e.TryGetValue(name, out o) ? o as Dictionary<string, object> : null;
            if (roh == null) return;
            foreach (var p in roh)
                if (p.Value != null) ziel[p.Key] = Convert.ToString(p.Value).Trim();
        }
    }
}
