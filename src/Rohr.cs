using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace WinTorravo
{
    /// <summary>Die Pipe "Win-TorraVo" zum Dienst: je Verbindung ein Auftrag und eine Antwort,
    /// jede ein JSON-Objekt auf einer Zeile in UTF-8. Der Auftrag trägt "befehl" und seine Daten,
    /// die Antwort "ok" und "text".</summary>
    public static class Rohr
    {
        public const string NAME = "Win-TorraVo";
        // Länger ist keine Zeile; die Konfiguration allein darf 1 MB haben.
        private const int GRENZE = 4 * 1024 * 1024;
        // Der Dienst hält stets eine Instanz bereit: länger wird auf das Verbinden nicht gewartet.
        private const int VERBINDEN_MS = 2000;

        /// <summary>Fragt den Dienst und wirft nie: fehlt er, schweigt er oder antwortet er
        /// Unsinn, kommt Antwort(false, Grund) zurück.</summary>
        public static Dictionary<string, object> FrageSicher(string befehl, Dictionary<string, object> daten, int ms)
        {
            DateTime ende = DateTime.UtcNow.AddMilliseconds(ms);
            try
            {
                Dictionary<string, object> auftrag = daten != null
                    ? new Dictionary<string, object>(daten) : new Dictionary<string, object>();
                auftrag["befehl"] = befehl;
                using (NamedPipeClientStream klient = new NamedPipeClientStream(".", NAME,
                                                          PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    try { klient.Connect(Math.Max(0, Math.Min(ms, VERBINDEN_MS))); }
                    catch (Exception e)
                    {
                        Protokoll.Einzelheit("Rohr " + befehl + ": " + e.Message);
                        return Antwort(false, "Dienst nicht erreichbar");
                    }
                    SchreibeZeile(klient, Kodiere(auftrag));
                    string zeile = LiesZeile(klient, (int)(ende - DateTime.UtcNow).TotalMilliseconds);
                    if (zeile == null && DateTime.UtcNow >= ende)
                        return Antwort(false, "Zeitüberschreitung");
                    Dictionary<string, object> antwort = Dekodiere(zeile);
                    if (antwort == null || !antwort.ContainsKey("ok"))
                        return Antwort(false, "Dienst antwortet nicht");
                    return antwort;
                }
            }
            catch (Exception e)
            {
                Protokoll.Einzelheit("Rohr " + befehl + ": " + e.Message);
                return Antwort(false, "Dienst antwortet nicht");
            }
        }

        /// <summary>Liest eine Zeile ohne Zeilenende. null, wenn sie nicht in der Zeit kommt
        /// oder zu lang ist; endet der Strom vorher, das bis dahin Gelesene ("" für nichts).
        /// Was nach dem Zeilenende kommt, ist verworfen: je Verbindung gilt eine Zeile.</summary>
        public static string LiesZeile(Stream s, int ms)
        {
            DateTime ende = DateTime.UtcNow.AddMilliseconds(ms);
            MemoryStream zeile = new MemoryStream();
            byte[] puffer = new byte[4096];
            while (true)
            {
                int rest = (int)(ende - DateTime.UtcNow).TotalMilliseconds;
                if (rest <= 0) return null;
                IAsyncResult ar = s.BeginRead(puffer, 0, puffer.Length, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(rest)) return null;
                int n = s.EndRead(ar);
                if (n <= 0) break;
                int nl = Array.IndexOf(puffer, (byte)'\n', 0, n);
                zeile.Write(puffer, 0, nl >= 0 ? nl : n);
                if (zeile.Length > GRENZE) return null;
                if (nl >= 0) break;
            }
            return Encoding.UTF8.GetString(zeile.GetBuffer(), 0, (int)zeile.Length).TrimEnd('\r');
        }

        public static void SchreibeZeile(Stream s, string zeile)
        {
            byte[] b = new UTF8Encoding(false).GetBytes(zeile + "\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        // Der Serialisierer maskiert Zeilenumbrüche in Texten: das Ergebnis bleibt eine Zeile.
        public static string Kodiere(Dictionary<string, object> d)
        {
            return new JavaScriptSerializer { MaxJsonLength = GRENZE }.Serialize(d);
        }

        /// <summary>Das JSON-Objekt der Zeile, null für alles andere.</summary>
        public static Dictionary<string, object> Dekodiere(string zeile)
        {
            if (string.IsNullOrEmpty(zeile)) return null;
            try { return new JavaScriptSerializer { MaxJsonLength = GRENZE }.DeserializeObject(zeile) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static Dictionary<string, object> Antwort(bool ok, string text)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["ok"] = ok;
            a["text"] = text ?? "";
            return a;
        }

        public static bool Ok(Dictionary<string, object> antwort) { return Bool(antwort, "ok"); }

        public static string Text(Dictionary<string, object> d, string schluessel)
        {
            object o;
            if (d == null || !d.TryGetValue(schluessel, out o) || o == null) return "";
            return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
        }

        public static bool Bool(Dictionary<string, object> d, string schluessel)
        {
            object o;
            return d != null && d.TryGetValue(schluessel, out o) && o is bool && (bool)o;
        }
    }
}
