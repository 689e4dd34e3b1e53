using System;
using System.Net;

namespace WinTorravo
{
    /// <summary>Antwortet eine Adresse über HTTP(S)?</summary>
    public static class Erreichbarkeit
    {
        private const int ZEIT_MS = 3000;

        /// <summary>true, wenn der Server antwortet; eine Fehlerseite unter 500 (Anmeldung,
        /// Verbot, unbekannte Seite) zählt als Antwort. grund: "" oder "HTTP nnn", sonst der
        /// Name des WebExceptionStatus (Timeout, ConnectFailure, NameResolutionFailure …).</summary>
        public static bool Pruefe(string adresse, out string grund)
        {
            grund = "";
            HttpWebRequest h = null;
            try { h = WebRequest.Create(adresse) as HttpWebRequest; }
            catch { }
            if (h == null) { grund = "Adresse ungültig"; return false; }
            try
            {
                h.Timeout = ZEIT_MS;
                h.ReadWriteTimeout = ZEIT_MS;
                h.AllowAutoRedirect = false;
                h.UserAgent = "Win-TorraVo/" + Programm.Version;
                using (HttpWebResponse r = (HttpWebResponse)h.GetResponse())
                    return Status((int)r.StatusCode, out grund);
            }
            catch (WebException ex)
            {
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null) { grund = ex.Status.ToString(); return false; }
                int c = (int)r.StatusCode;
                r.Close();
                return Status(c, out grund);
            }
            catch (Exception ex) { grund = ex.Message; return false; }
        }

        private static bool Status(int c, out string grund)
        {
            grund = c >= 400 ? "HTTP " + c : "";
            return c < 500;
        }
    }
}
