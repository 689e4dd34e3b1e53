/*
 * Holds the data of one support snapshot and fills it on a background thread. Telefonzeile turns a
 * numbered field and value into one text line. Pruefung and Netzlaufwerk each describe one check
 * and one network drive, and Supportdaten gathers them with many scalar fields and lists.
 * Telefonsammler runs Telefon.Sammle on a new thread, stores the result in Ergebnis and then sets
 * Fertig, so a caller should wait for Fertig before reading Ergebnis.
 */
namespace WinTorravo
{
    public class Telefonzeile
    {
        public int Nr;
        public int Stufe;
        public string Feld = "";
        public string Wert = "";

        /// <summary>
        /// A null Wert is stored as an empty string, while Feld is stored as given. Stufe is kept
        /// but plays no part in Text.
        /// </summary>
        public Telefonzeile(int nr, string feld, string wert, int stufe)
        {
            Nr = nr;
            Feld = feld;
            Wert = wert ?? "";
            Stufe = stufe;
        }

        /// <summary>
        /// Joins number, field and value: for example Nr 3, Feld "Rechner" and Wert "PC1" give "3
        /// Rechner: PC1". The invariant culture keeps the number's formatting independent of the
        /// thread's culture.
        /// </summary>
        public string Text
        {
            get
            {
                return Nr.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     + " " + Feld + ": " + Wert;
            }
        }
    }

    public class Pruefung
    {
        public string Name = "";
        public string Ziel = "";
        public string Grund = "";
        /// <summary>
        /// Starts at -1, so a check whose result was never set can be told apart from one that was
        /// set to 0.
        /// </summary>
        public int Ergebnis = -1;
    }

    public class Netzlaufwerk
    {
        public bool Ok;
        public string Buchstabe = "";
        public string Pfad = "";
    }

    public class Supportdaten
    {
        public System.DateTime Zeit;

        public bool Fern;
        public bool LokalerAdmin;
        public bool Neustart;
        public bool Vpn;
        public bool Hotspot;
        public bool BueroUnbekannt;
        public bool Dhcp;
        public bool DnsUeberVpn;
        public bool VirenschutzAus;
        public bool VirenschutzAlt;
        public bool VirenschutzGelesen;
        public bool BitLockerAus;
        public bool GeraeteGelesen;
        public bool DruckerProblem;
        public bool DruckerGelesen;
        public bool LaufwerkeGelesen;
        public bool KumulativVorschau;

        public string Rechner = "";
        public string Gehaeuse = "";
        public string Modell = "";
        public string Serie = "";
        public string ModellRoh = "";
        public string Sitzung = "";
        public string ClientName = "";
        public string ClientIp = "";
        public string ClientProtokoll = "";
        public string ClientOrt = "";
        public string Anmeldename = "";
        public string Upn = "";
        public string Beitritt = "";
        public string Entra = "";
        public string Windows = "";
        public string Build = "";
        /// <summary>
        /// DateTime fields here start at MinValue, and Schnellstart at -1, so a value that was
        /// never assigned can be recognised by comparing with these defaults.
        /// </summary>
        public System.DateTime Start = System.DateTime.MinValue;
        public int Schnellstart = -1;
        public System.DateTime LetztesUpdate = System.DateTime.MinValue;
        public string Profil = "";
        public string Medium = "";
        public string Ssid = "";
        public string Funk = "";
        public string VpnName = "";
        public string VpnAdresse = "";
        public int Signal = -1;
        public string Adresse = "";
        public string Gateway = "";
        public string Dns = "";

        /// <summary>
        /// Every list is created with the object, so readers can enumerate them without a null
        /// check, including on the fallback instance built in Telefonsammler.
        /// </summary>
        public System.Collections.Generic.List<Pruefung> Tests =
            new System.Collections.Generic.List<Pruefung>();

        public string ProxyWinHttp = "";
        public string ProxyBenutzer = "";

        public string Systemlaufwerk = "C:";
        public long Gesamt;
        /// <summary>
        /// Starts at -1 while Gesamt starts at 0, so a free-space value that was never read differs
        /// from a full drive.
        /// </summary>
        public long Frei = -1;
        public long RamGesamt;
        public long RamFrei;
        public int Akku = -1;
        public bool AmNetz = true;

        /// <summary>
        /// Starts as NaN, and every comparison with NaN is false, so code testing whether it was
        /// set must use double.IsNaN.
        /// </summary>
        public double Abweichung = System.Double.NaN;
        public string Zeitserver = "";
        public string Zeitzone = "";
        public string ZeitGrund = "";

        public System.Collections.Generic.List<string> Virenschutz =
            new System.Collections.Generic.List<string>();
        public System.DateTime Signaturen = System.DateTime.MinValue;
        public string BitLocker = "";
        public string BitLockerQuelle = "";
        public string Tpm = "";
        public string SecureBoot = "";

        public int FehlerSystem = -1;
        public int FehlerAnwendung = -1;
        public System.Collections.Generic.List<string> FehlerQuellen =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Abstuerze =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Ereignisliste =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Problemgeraete =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Deaktiviert =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Digitizer =
            new System.Collections.Generic.List<string>();
        public string Touch = "";
        public string Drucker = "";
        public string DruckerZustand = "";

        public System.Collections.Generic.List<Netzlaufwerk> Laufwerke =
            new System.Collections.Generic.List<Netzlaufwerk>();

        public string Office = "";
        public string OfficeKanal = "";
        public string Teams = "";
        public string OneDrive = "";

        public System.DateTime KumulativMonat = System.DateTime.MinValue;
        public System.DateTime KumulativDatum = System.DateTime.MinValue;
        public string KumulativKb = "";
        public string KumulativBuild = "";

        public System.Collections.Generic.List<Verbindung> Netz =
            new System.Collections.Generic.List<Verbindung>();
        public System.Collections.Generic.List<string> Hotfixes =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Software =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Offen =
            new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Hinweise =
            new System.Collections.Generic.List<string>();
    }

    // Liest im Hintergrund und meldet fertig über Fertig.
    internal class Telefonsammler
    {
        public Supportdaten Ergebnis;
        /// <summary>
        /// Volatile, so a polling thread sees the worker's write. It is written after Ergebnis, so
        /// a reader that sees true also sees the finished result.
        /// </summary>
        public volatile bool Fertig;
        private volatile bool laeuft;
        public bool Laeuft { get { return laeuft; } }

        public void Starte(Konfig k, Geraetedaten g)
        {
            // A second call while a run is active returns without starting another thread. laeuft
            // is cleared only as the worker's last step.
            if (laeuft) return;
            laeuft = true;
            Fertig = false;
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                Supportdaten s = null;
                // An exception from collecting is logged and leaves s null, which falls through to
                // the fallback below.
                try { s = Telefon.Sammle(k, g); }
                catch (System.Exception ex) { Protokoll.Fehler("Support-Info", ex); }
                if (s == null)
                {
                    // Notfallzeile: nie wieder eine leere Support-Info.
                    s = new Supportdaten();
                    s.Zeit = System.DateTime.Now;
                    s.Hinweise.Add("Lesen fehlgeschlagen, siehe Protokoll");
                }
                // The order is Ergebnis, then Fertig, then laeuft, so by the time Laeuft reads
                // false the previous result is already published.
                Ergebnis = s;
                Fertig = true;
                laeuft = false;
            });
            // A background thread does not keep the process alive if it is still collecting at
            // exit.
            t.IsBackground = true;
            t.Name = "Support-Info";
            t.Start();
        }
    }
}
