/*
 * Collects a support snapshot of the local Windows machine and turns it into numbered report
 * lines, plain text, a saved file and an inventory JSON file. Sammle copies the device facts from
 * Geraetedaten into one Supportdaten object. It then starts thirteen background threads, one per
 * area (hardware, session, network, updates, events, time, antivirus, BitLocker, devices, printer,
 * drives, software, storage). They all write into that same object, and Sammle waits for them
 * against a single shared deadline. Zeilen reads the filled object, gives every line a level of 0,
 * 3 or 4, and puts a summary line in front. Kurzstatus, Text, Volltext, Speichere and
 * InventarSchreiben all work from those lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinTorravo
{
    internal static class Telefon
    {
        /// <summary>
        /// Total time Sammle waits for all collector threads together, not per thread. Once nine
        /// seconds have passed since the first Join, every remaining Join gets 0 ms.
        /// </summary>
        public const int ZEITGRENZE_MS = 9000;
        /// <summary>
        /// The session value -1 together with a zero server handle makes
        /// WTSQuerySessionInformationW describe the caller's own session on the local machine. The
        /// other three constants pick the information class for client name, client address and
        /// protocol type.
        /// </summary>
        private const int WTS_AKTUELL = -1;
        private const int WTS_CLIENTNAME = 10;
        private const int WTS_CLIENTADRESSE = 14;
        private const int WTS_PROTOKOLL = 16;
        /// <summary>
        /// Invariant culture is used for parsing and for machine-readable formatting, so WMI
        /// strings, registry values and file names do not depend on the user's locale. Texts meant
        /// for display use Sprache.Zahlen instead.
        /// </summary>
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        /// <summary>
        /// Kumulativ requires a history title to start with a four-digit year, a hyphen, a
        /// two-digit month and a space. The build pattern takes a number in parentheses with at
        /// least five digits, a dot and more digits. For example, "(22631.3593)" yields the group
        /// value "22631.3593".
        /// </summary>
        private static readonly Regex KUMULATIV_TITEL = new Regex(
            "^(?<jahr>\\d{4})-(?<monat>\\d{2}) ", RegexOptions.CultureInvariant);
        private static readonly Regex KUMULATIV_BUILD = new Regex(
            "\\((?<build>\\d{5,}\\.\\d+)\\)", RegexOptions.CultureInvariant);
        private static readonly Regex KUMULATIV_KB = new Regex(
            "\\((?<kb>KB\\d+)\\)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// A title without a build number still counts if it contains one of these spellings of
        /// "cumulative", matched case-insensitively.
        /// </summary>
        private static readonly Regex KUMULATIV_WORT = new Regex(
            "cumulativ|kumulativ|acumulativ", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// A match here rejects the title even if it looks cumulative. This keeps .NET, Defender,
        /// dynamic and servicing-stack packages from being reported as the monthly update.
        /// </summary>
        private static readonly Regex KUMULATIV_NICHT = new Regex(
            "\\.NET|Defender|Dynamic|Dynamisch|dynamique|dinámica|Servicing Stack|Wartungsstapel",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Only sets the preview flag on the chosen entry; it does not exclude anything.
        /// </summary>
        private static readonly Regex KUMULATIV_VORSCHAU = new Regex(
            "Vorschau|Preview|aperçu|vista previa", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Pairs of update-channel identifier and display name. Software searches for each
        /// identifier inside the joined UpdateChannel and CDNBaseUrl text and takes the first row
        /// that occurs, so row order decides if more than one would match.
        /// </summary>
        private static readonly string[,] KANAELE = {
            { "492350f6-3a01-4f97-b9c0-c7c6ddf67d60", "Current" },
            { "64256afe-f5d9-4f86-8936-8840a6a4f5be", "Current Preview" },
            { "55336b82-a18d-4dd6-b5f6-9e5095c314a6", "Monthly Enterprise" },
            { "7ffbc6bf-bc32-4f92-8982-f9dd17fd3114", "Semi-Annual Enterprise" },
            { "b8f9b850-328d-4355-9145-c59439a0c4cf", "Semi-Annual Preview" },
            { "5440fd1f-7ecb-4221-8110-145efaa6372f", "Beta" },
            { "f2e724c1-748f-4b47-8fb8-8e0d210e9208", "LTSC 2019" },
            { "5030841d-c919-4594-8d2d-84ae4f96e58e", "LTSC 2021" },
            { "7983bac0-e531-40cf-be00-fd24fe66619c", "LTSC 2024" }
        };

        /// <summary>
        /// Field captions for Platzhalter. Index 0 is the summary line, and indexes 1 to 20 are the
        /// same numbers Zeilen gives its Telefonzeile objects, so placeholder and final lines line
        /// up.
        /// </summary>
        private static readonly string[] FELDER = {
            "Auffällig", "Gerät", "Modell/SN", "Sitzung", "Benutzer", "Windows", "Start",
            "Updates", "Verbindung", "IP", "Tests", "Proxy", "Speicher", "Zeit", "Virenschutz",
            "BitLocker", "Ereignisse", "Problemgeräte", "Drucker", "Laufwerke", "Office/Teams" };

        /// <summary>
        /// Shared empty array returned by BueroNetze, BueroWlans and VpnNetze when the feature is
        /// not allowed. Callers can then loop over it and read Length without null checks.
        /// </summary>
        private static readonly string[] KEINE = new string[0];

        /// <summary>
        /// On success the native call allocates the buffer that p points to. Every helper below
        /// releases it with WTSFreeMemory in a finally block.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, int sitzung, int klasse,
            out IntPtr puffer, out int bytes);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr p);

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserNameExW(int format, StringBuilder name, ref uint laenge);

        /// <summary>
        /// Fills the struct with strings allocated by WinHTTP. The caller frees them with
        /// GlobalFree, which is why that import follows.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO info);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr p);

        /// <summary>
        /// Passed by reference to WinHTTP, so the field order must match the native layout: access
        /// type, then the proxy list pointer, then the bypass list pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINHTTP_PROXY_INFO
        {
            public int Zugriff;
            public IntPtr Proxy;
            public IntPtr Ausnahmen;
        }

        /// <summary>Sammelt alle Angaben nebenläufig. Was in <see cref="ZEITGRENZE_MS"/> nicht fertig
        /// ist, wird als nicht gelesen vermerkt – ein hängender Thread verschiebt die Antwort nicht.</summary>
        public static Supportdaten Sammle(Konfig k, Geraetedaten g)
        {
            // The Geraetedaten values are copied before any thread starts, so they are in the
            // result even when every collector times out.
            Supportdaten d = new Supportdaten();
            d.Zeit = DateTime.Now;
            d.Rechner = Environment.MachineName;
            d.Modell = g.HerstellerModell;
            d.Serie = g.Seriennummer;
            d.ModellRoh = g.Rohtext;
            d.Windows = g.Betriebssystem;
            d.Build = g.Build;
            d.Beitritt = g.Beitritt;
            d.Entra = g.EntraMandant;

            // Each Los call starts its thread at once, so all collectors run in parallel and write
            // into d. BitLocker alone asks for an STA apartment because its fallback path creates
            // the Shell.Application COM object.
            List<Thread> ths = new List<Thread>();
            Los(ths, "Geraet", false, delegate { Wmi(d); });
            Los(ths, "Sitzung", false, delegate { Sitzung(d, k); Benutzer(d); });
            Los(ths, "Netz", false, delegate { Netzwerk(d, k); });
            Los(ths, "Updates", false, delegate { Updates(d); });
            Los(ths, "Ereignisse", false, delegate { Ereignisse(d); });
            Los(ths, "Zeit", false, delegate { Zeit(d, k); });
            Los(ths, "Virenschutz", false, delegate { Virenschutz(d); });
            Los(ths, "BitLocker", true, delegate { BitLocker(d); });
            // The device thread also fills the touch diagnostics and the digitizer list through
            // the Touch class, so a hang there also marks "Geraete" as late.
            Los(ths, "Geraete", false, delegate { Problemgeraete(d); d.Touch = Touch.Diagnosetext(); d.Digitizer = Touch.Digitizer(); });
            Los(ths, "Drucker", false, delegate { Drucker(d); });
            Los(ths, "Laufwerke", false, delegate { Laufwerke(d); });
            Los(ths, "Software", false, delegate { Software(d); });
            Los(ths, "Speicher", false, delegate { Speicher(d); Proxy(d); });

            // One deadline for all joins: each Join waits only for the time still left. If the
            // first threads together take 7 s, the next one gets at most 2 s. Any thread after the
            // deadline gets 0 ms, which only checks whether it has already finished.
            DateTime ende = DateTime.UtcNow.AddMilliseconds(ZEITGRENZE_MS);
            foreach (Thread t in ths)
            {
                // A late thread is only recorded by name in Offen, under a lock. It is a
                // background thread, so it does not keep the process alive. Zeilen uses these
                // names to show "nicht gelesen" instead of "nicht verfügbar".
                if (!t.Join(Math.Max(0, (int)(ende - DateTime.UtcNow).TotalMilliseconds))) lock (d.Offen) d.Offen.Add(t.Name);
            }
            if (d.Offen.Count > 0)
                Protokoll.Warn("Support-Info: nicht rechtzeitig gelesen: " + string.Join(", ", d.Offen.ToArray()));
            return d;
        }

        /// <summary>
        /// Wraps the work so any exception is logged with the thread name and never leaves the
        /// thread. This is why collectors may throw freely, for example on a failed WMI query. The
        /// name is what Sammle and Tests put into Offen or wait on.
        /// </summary>
        private static void Los(List<Thread> l, string name, bool sta, ThreadStart a)
        {
            Thread t = new Thread(() =>
            {
                try { a(); }
                catch (Exception ex) { Protokoll.Warn("Support-Info " + name + ": " + ex.Message); }
            });
            t.IsBackground = true;
            t.Name = name;
            // The apartment state can only be set before Start, so it comes first.
            if (sta) t.SetApartmentState(ApartmentState.STA);
            t.Start();
            l.Add(t);
        }

        /// <summary>
        /// Notes can arrive from several collector threads at once. Volltext takes the same lock
        /// when it reads the list.
        /// </summary>
        private static void Hinweis(Supportdaten d, string s) { lock (d.Hinweise) d.Hinweise.Add(s); }

        /// <summary>
        /// With ReturnImmediately false, Get waits for results instead of returning at once, and
        /// Timeout limits that wait. Each collector passes its own number of seconds.
        /// </summary>
        private static EnumerationOptions Wmioptionen(int sekunden)
        {
            EnumerationOptions o = new EnumerationOptions();
            o.Timeout = TimeSpan.FromSeconds(sekunden);
            o.ReturnImmediately = false;
            return o;
        }

        /// <summary>
        /// A property missing from the result throws on access, and a null value has no text. Both
        /// become "". Other values are converted with the invariant culture and trimmed, so callers
        /// can compare against plain strings such as "true" or "22".
        /// </summary>
        private static string WText(ManagementBaseObject m, string name)
        {
            try
            {
                object o = m[name];
                return o == null ? "" : Convert.ToString(o, INV).Trim();
            }
            catch { return ""; }
        }

        /// <summary>Hersteller, Modell, Seriennummer, Gehäuse, letzter Start, Neustart, Schnellstart.</summary>
        private static void Wmi(Supportdaten d)
        {
            // The same 6-second options object serves all four queries in this method.
            EnumerationOptions opt = Wmioptionen(6);
            string hersteller = "", modell = "";
            // Only the first Win32_ComputerSystem row is read. If the query returns nothing, maker
            // and model stay empty.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem", opt))
                foreach (ManagementObject m in s.Get()) { hersteller = WText(m, "Manufacturer"); modell = WText(m, "Model"); break; }
            // The BIOS serial is only queried when Geraetedaten delivered none.
            if (d.Serie.Length == 0)
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\cimv2", "SELECT SerialNumber FROM Win32_BIOS", opt))
                    foreach (ManagementObject m in s.Get()) { d.Serie = WText(m, "SerialNumber"); break; }
            // Avoids repeating the maker. Maker "M" with model "M 5" gives "M 5", while model "5"
            // gives "M 5". An empty maker always passes the StartsWith test, so the model stands
            // alone.
            if (d.Modell.Length == 0)
                d.Modell = (modell.StartsWith(hersteller, StringComparison.OrdinalIgnoreCase) ? modell : hersteller + " " + modell).Trim();

            // Keyword matching on the lowercased maker and model decides "VM" first. The enclosure
            // query only runs when no keyword matched.
            string h = (hersteller + " " + modell).ToLowerInvariant();
            if (h.Contains("virtual") || h.Contains("vmware") || h.Contains("virtualbox") || h.Contains("kvm")
                || h.Contains("qemu") || h.Contains("xen") || h.Contains("parallels")) d.Gehaeuse = "VM";
            else
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure", opt))
                    foreach (ManagementObject m in s.Get())
                    {
                        // Only the first chassis type counts. A value in none of the three lists
                        // leaves Gehaeuse unchanged, so the report then shows no enclosure.
                        ushort[] a = m["ChassisTypes"] as ushort[];
                        if (a == null || a.Length == 0) break;
                        int t = a[0];
                        if (t == 8 || t == 9 || t == 10 || t == 14 || t == 31 || t == 32) d.Gehaeuse = "Notebook";
                        else if (t == 30) d.Gehaeuse = "Tablet";
                        else if (t == 3 || t == 4 || t == 5 || t == 6 || t == 7 || t == 13 || t == 15 || t == 16 || t == 35 || t == 36) d.Gehaeuse = "Desktop";
                        break;
                    }

            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem", opt))
                foreach (ManagementObject m in s.Get())
                {
                    // LastBootUpTime arrives as a CIM datetime string. If conversion fails, Start
                    // is left as it was so the fallback below applies.
                    string b = WText(m, "LastBootUpTime");
                    if (b.Length > 0) { try { d.Start = ManagementDateTimeConverter.ToDateTime(b); } catch { } }
                    break;
                }
            // When WMI gave no boot time, the current time minus Geraet.Betriebszeit is used
            // instead.
            if (d.Start == DateTime.MinValue) d.Start = DateTime.Now - Geraet.Betriebszeit();

            try
            {
                // Any non-zero DWORD gives 1 and zero gives 0. A missing value or one of another
                // type gives -1, which Zeilen skips. A registry exception leaves the field
                // untouched.
                object v = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", null);
                d.Schnellstart = v is int ? ((int)v == 0 ? 0 : 1) : -1;
            }
            catch { }
            d.Neustart = Geraet.NeustartAusstehend();
        }

        /// <summary>Textangabe der aktuellen Sitzung; bei Fehler leer.</summary>
        private static string WtsText(int klasse)
        {
            // A failed call or a null buffer yields "" instead of an exception. Callers treat ""
            // as unknown.
            IntPtr p;
            int n;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTS_AKTUELL, klasse, out p, out n) || p == IntPtr.Zero)
                return "";
            // The buffer is released in finally even if the string conversion throws.
            try { return (Marshal.PtrToStringUni(p) ?? "").Trim(); }
            finally { WTSFreeMemory(p); }
        }

        /// <summary>
        /// Reads the protocol type as a 16-bit value. On failure it returns -1, which matches
        /// neither 1 nor 2 in Sitzung, so the SESSIONNAME prefix decides alone.
        /// </summary>
        private static int WtsProtokoll()
        {
            IntPtr p;
            int n;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTS_AKTUELL, WTS_PROTOKOLL, out p, out n) || p == IntPtr.Zero)
                return -1;
            try { return Marshal.ReadInt16(p); }
            finally { WTSFreeMemory(p); }
        }

        /// <summary>
        /// The native record holds a 4-byte address family followed by the address bytes. Only
        /// family 2 (IPv4) is decoded, and its four octets sit two bytes into the address array, at
        /// offsets 6 to 9. IPv6 clients and an all-zero address both give "".
        /// </summary>
        private static string WtsAdresse()
        {
            IntPtr p;
            int n;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTS_AKTUELL, WTS_CLIENTADRESSE, out p, out n) || p == IntPtr.Zero)
                return "";
            try
            {
                int familie = Marshal.ReadInt32(p);
                if (familie != 2) return "";
                byte[] a = new byte[4];
                for (int i = 0; i < 4; i++) a[i] = Marshal.ReadByte(p, 6 + i);
                string s = new IPAddress(a).ToString();
                return s == "0.0.0.0" ? "" : s;
            }
            finally { WTSFreeMemory(p); }
        }

        /// <summary>Sitzungsbezogene Umgebungsvariable aus HKEY_CURRENT_USER\Volatile Environment,
        /// sonst aus der Umgebung des Prozesses.</summary>
        private static string Fluechtig(string name)
        {
            // A registry error falls through to the process environment. A value that exists but
            // is empty returns "" without looking at the environment.
            try
            {
                object v = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Volatile Environment", name, null);
                if (v != null) return Convert.ToString(v, INV).Trim();
            }
            catch { }
            return (Environment.GetEnvironmentVariable(name) ?? "").Trim();
        }

        /// <summary>
        /// The order of checks decides the session type. Horizon client variables win first. Citrix
        /// comes next (protocol 1 or SESSIONNAME starting with "ICA"), then RDP (protocol 2 or
        /// "RDP"). Everything else, including the console, is "lokal".
        /// </summary>
        private static void Sitzung(Supportdaten d, Konfig k)
        {
            string sitzungsname = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "";
            int protokoll = WtsProtokoll();
            string horizon = Fluechtig("ViewClient_Machine_Name");
            if (horizon.Length > 0)
            {
                d.Sitzung = "Horizon";
                d.ClientName = horizon;
                d.ClientIp = Fluechtig("ViewClient_IP_Address");
                d.ClientProtokoll = Fluechtig("ViewClient_Protocol");
            }
            else if (protokoll == 1 || sitzungsname.StartsWith("ICA", StringComparison.OrdinalIgnoreCase))
            {
                d.Sitzung = "Citrix ICA";
                d.ClientName = WtsText(WTS_CLIENTNAME);
                d.ClientIp = WtsAdresse();
                d.ClientProtokoll = "HDX";
            }
            else if (protokoll == 2 || sitzungsname.StartsWith("RDP", StringComparison.OrdinalIgnoreCase))
            {
                // Azure Virtual Desktop or Windows 365 is assumed purely from the presence of the
                // RDInfraAgent key. Without it the session is plain RDP.
                bool avd = false;
                try
                {
                    using (RegistryKey kk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\RDInfraAgent"))
                        avd = kk != null;
                }
                catch { }
                d.Sitzung = avd ? "AVD/Windows 365" : "RDP";
                d.ClientName = WtsText(WTS_CLIENTNAME);
                d.ClientIp = WtsAdresse();
                d.ClientProtokoll = "RDP";
            }
            else d.Sitzung = "lokal";
            // Fern is true for every session type except "lokal". Zeilen then describes this
            // machine as the session host and judges the network by the client IP.
            d.Fern = d.Sitzung != "lokal";

            if (d.Fern && d.ClientIp.Length > 0)
            {
                if (ImNetz(d.ClientIp, BueroNetze(k))) d.ClientOrt = "BUERO";
                else if (ImNetz(d.ClientIp, VpnNetze(k))) d.ClientOrt = "VPN";
                else d.ClientOrt = "EXTERN";
            }
        }

        private static void Benutzer(Supportdaten d)
        {
            // If the Windows identity cannot be read, the plain user name from the environment is
            // used.
            try { d.Anmeldename = WindowsIdentity.GetCurrent().Name; }
            catch { d.Anmeldename = Environment.UserName; }
            try
            {
                StringBuilder sb = new StringBuilder(512);
                uint n = 512;
                // n carries the buffer size in and the length out. On failure Upn keeps its
                // previous value, and Zeilen then shows only the logon name.
                if (GetUserNameExW(8, sb, ref n)) d.Upn = sb.ToString();
            }
            catch { }
            // Errors from the membership check are ignored, so LokalerAdmin keeps whatever value
            // it had.
            try { d.LokalerAdmin = Einrichtung.AdminMitglied(); }
            catch { }
        }

        // ----------------------------------------------------------------- Netze

        /// <summary>Liegt die Adresse im angegebenen Netz? Netz als CIDR, z.&#160;B. "192.168.1.0/24".</summary>
        public static bool ImNetz(string adresse, string[] netze)
        {
            // Only IPv4 is compared. An IPv6 or unparsable address, a null list or an empty
            // address returns false. An entry without "/" is treated as /32, so it matches only
            // that exact address.
            if (netze == null || string.IsNullOrEmpty(adresse)) return false;
            IPAddress a;
            if (!IPAddress.TryParse(adresse, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            uint z = Zahl(a);
            foreach (string n in netze)
            {
                string[] tw = n.Trim().Split('/');
                int prefix = 32;
                IPAddress basis;
                if (!IPAddress.TryParse(tw[0], out basis) || basis.AddressFamily != AddressFamily.InterNetwork) continue;
                // Entries with an unreadable base address or a prefix outside 0 to 32 are skipped
                // instead of failing the whole check.
                if (tw.Length > 1 && (!int.TryParse(tw[1], NumberStyles.Integer, INV, out prefix)
                        || prefix < 0 || prefix > 32)) continue;
                uint maske = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                if ((z & maske) == (Zahl(basis) & maske)) return true;
            }
            return false;
        }

        private static uint Zahl(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// A case-insensitive substring match. Empty patterns are skipped because "" occurs in
        /// every text and would match everything.
        /// </summary>
        private static bool Passt(string[] muster, string text)
        {
            if (muster == null || string.IsNullOrEmpty(text)) return false;
            foreach (string m in muster)
                if (m.Length > 0 && text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A whole-string, case-insensitive comparison. Only the list entries are trimmed, not the
        /// text being compared.
        /// </summary>
        private static bool Gleich(string[] liste, string text)
        {
            if (liste == null || string.IsNullOrEmpty(text)) return false;
            foreach (string m in liste)
                if (string.Equals(m.Trim(), text, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Netzkategorie je Windows-Schnittstelle; NetworkCategory 2 heißt Domäne.</summary>
        private static Dictionary<string, int> Kategorien()
        {
            // Keys ignore case because Netzwerk looks them up by adapter name. If an alias
            // repeats, the last row wins. On any error the dictionary comes back empty, so the
            // category counts as unknown (-1).
            Dictionary<string, int> liste = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\StandardCimv2", "SELECT InterfaceAlias, NetworkCategory FROM MSFT_NetConnectionProfile", Wmioptionen(4)))
                    foreach (ManagementObject m in s.Get())
                    {
                        string name = WText(m, "InterfaceAlias");
                        int k;
                        if (name.Length > 0 && int.TryParse(WText(m, "NetworkCategory"), NumberStyles.Integer, INV, out k))
                            liste[name] = k;
                    }
            }
            catch (Exception ex) { Protokoll.Warn("Netzkategorie: " + ex.Message); }
            return liste;
        }

        private static void Netzwerk(Supportdaten d, Konfig k)
        {
            // The order of Netz.Lies decides which adapters count: the first non-VPN entry becomes
            // the physical link and the first VPN entry the tunnel. Later adapters appear only in
            // the full text.
            List<Verbindung> alle = Netz.Lies(k);
            d.Netz = alle;
            Verbindung phys = null, vpn = null;
            foreach (Verbindung v in alle)
            {
                if (v.Art == "VPN") { if (vpn == null) vpn = v; }
                else if (phys == null) phys = v;
            }
            // Category 2 on the physical adapter later counts as an office network on its own,
            // even when neither address nor SSID is configured.
            Dictionary<string, int> kat = Kategorien();
            int netzbereich = -1;
            if (phys != null && kat.ContainsKey(phys.Name)) netzbereich = kat[phys.Name];

            d.Vpn = vpn != null;
            if (vpn != null) { d.VpnName = Vpnname(vpn, k); d.VpnAdresse = vpn.Adresse; }
            // With no physical link the profile is "VPN" or "OFFLINE". The tests still run, with
            // phys null, so the gateway test is skipped.
            if (phys == null) { d.Profil = d.Vpn ? "VPN" : "OFFLINE"; Tests(d, k, null); return; }

            d.Medium = phys.Art;
            d.Ssid = phys.Ssid;
            d.Signal = phys.Signal;
            d.Funk = phys.Funk;
            // The machine counts as in the office if any one of three signals holds: the address
            // is in an office network, the SSID equals a configured office WLAN, or Windows
            // reports the domain category.
            bool buero = ImNetz(phys.Adresse, BueroNetze(k)) || Gleich(BueroWlans(k), phys.Ssid)
                || netzbereich == 2;
            // Only a WLAN can be a hotspot. It is detected by a configured SSID pattern or by one
            // of two fixed gateway addresses.
            d.Hotspot = phys.Art == "WLAN"
                && (Passt(k.HotspotSsids, phys.Ssid) || phys.Gateway == "172.20.10.1" || phys.Gateway == "192.168.43.1");
            bool mobil = phys.Art == "WWAN" || d.Hotspot;
            // True only when the machine is not in the office and no office networks or WLANs are
            // available. Zeilen then explains that "EXTERN-OHNE-VPN" may simply come from missing
            // configuration.
            d.BueroUnbekannt = !buero && BueroNetze(k).Length == 0 && BueroWlans(k).Length == 0;
            // WWAN maps to an empty medium, so an office match over mobile data would give just
            // "BUERO-".
            string medium = phys.Art == "WLAN" ? "WLAN" : phys.Art == "WWAN" ? "" : "LAN";

            // Examples: WLAN in the office with VPN gives "BUERO-WLAN+VPN". Ethernet at home with
            // VPN gives "HOME-LAN+VPN". A hotspot or WWAN with VPN gives "MOBIL+VPN". Any
            // non-office link without VPN gives "EXTERN-OHNE-VPN".
            if (buero) d.Profil = "BUERO-" + medium + (d.Vpn ? "+VPN" : "");
            else if (!d.Vpn) d.Profil = "EXTERN-OHNE-VPN";
            else d.Profil = mobil ? "MOBIL+VPN" : "HOME-" + medium + "+VPN";

            d.Adresse = phys.Adresse;
            d.Dhcp = phys.Dhcp;
            d.Gateway = phys.Gateway;
            d.Dns = phys.Dns;
            // When the tunnel has its own DNS servers they replace the physical ones in the
            // report, and DnsUeberVpn marks the line with "(VPN)".
            if (vpn != null && vpn.Dns.Length > 0) { d.Dns = vpn.Dns; d.DnsUeberVpn = true; }

            Tests(d, k, phys);
        }

        private static string Vpnname(Verbindung v, Konfig k)
        {
            // Patterns of three characters or fewer are ignored. The first pattern found in the
            // adapter description or name is returned, so the configured pattern itself becomes
            // the VPN name. Otherwise the adapter name is used, or the description if the name is
            // empty.
            foreach (string m in k.VpnMuster)
                if (m.Length > 3 && (v.Beschreibung.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0
                    || v.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) return m;
            return v.Name.Length > 0 ? v.Name : v.Beschreibung;
        }

        // ----------------------------------------------------------------- Tests

        /// <summary>Jeder Test bekommt ein eigenes Zeitlimit; was bis dahin nicht da ist, wird nicht gewartet.</summary>
        private static void Tests(Supportdaten d, Konfig k, Verbindung phys)
        {
            // The five checks are set up before any thread starts, so each one has a name and
            // target even if its thread never finishes.
            Pruefung gw = new Pruefung();
            gw.Name = "Gateway";
            gw.Ziel = phys != null ? phys.Gateway : "";
            Pruefung dns = new Pruefung();
            dns.Name = "DNS";
            Pruefung inet = new Pruefung();
            inet.Name = "Internet";
            inet.Ziel = k.InternetTestUrl;
            Pruefung intra = new Pruefung();
            intra.Name = "Intranet";
            intra.Ziel = k.IntranetUrl;
            Pruefung dc = new Pruefung();
            dc.Name = "DC";

            Uri u;
            dns.Ziel = k.DnsTestName.Length > 0 ? k.DnsTestName
                : k.IntranetUrl.Length > 0 && Uri.TryCreate(k.IntranetUrl, UriKind.Absolute, out u) ? u.Host
                : "www.microsoft.com";
            // Leading backslashes are stripped from LOGONSERVER. The DC test only runs when that
            // names a different machine; a local logon names this machine itself and gets "lokale
            // Anmeldung".
            string lds = (Environment.GetEnvironmentVariable("LOGONSERVER") ?? "").TrimStart('\\');
            if (lds.Length > 0 && !string.Equals(lds, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                dc.Ziel = lds;

            // Each test runs in its own thread. A test without a target gets its reason at once
            // and no thread, so it cannot time out.
            List<Thread> ths = new List<Thread>();
            if (gw.Ziel.Length > 0) Los(ths, "Test Gateway", false, delegate { Ping(gw); });
            else gw.Grund = "kein Gateway";
            Los(ths, "Test DNS", false, delegate { Namensaufloesung(dns); });
            if (inet.Ziel.Length > 0) Los(ths, "Test Internet", false, delegate { Internet(inet); });
            else inet.Grund = "nicht konfiguriert";
            if (intra.Ziel.Length > 0)
                Los(ths, "Test Intranet", false, delegate
                {
                    string w;
                    intra.Ergebnis = Erreichbarkeit.Pruefe(intra.Ziel, out w) ? 1 : 0;
                    intra.Grund = Grund(w);
                });
            else intra.Grund = "nicht konfiguriert";
            if (dc.Ziel.Length > 0) Los(ths, "Test DC", false, delegate { Anmeldeserver(dc); });
            else dc.Grund = "lokale Anmeldung";

            // The 4-second deadline is shared across all test threads, in the same way as in
            // Sammle.
            DateTime ende = DateTime.UtcNow.AddMilliseconds(4000);
            foreach (Thread t in ths)
                t.Join(Math.Max(0, (int)(ende - DateTime.UtcNow).TotalMilliseconds));

            // A test whose result is still negative and has no reason is set to 0 with "Timeout".
            // Afterwards, a failed gateway ping is lowered to -1 if DNS or Internet worked.
            // Okfehler prints -1 as "–", and Zeilen counts only 0 as an error, so a gateway that
            // just drops ICMP does not raise level 4.
            foreach (Pruefung p in new Pruefung[] { gw, dns, inet, intra, dc })
                if (p.Ergebnis < 0 && p.Grund.Length == 0) { p.Ergebnis = 0; p.Grund = "Timeout"; }
            // Einzelne ICMP-Pakete gehen verloren; Namensauflösung und Internet sprechen für funktionierendes Netz.
            if (gw.Ergebnis == 0 && (dns.Ergebnis == 1 || inet.Ergebnis == 1))
            { gw.Ergebnis = -1; gw.Grund = "antwortet nicht auf Ping"; }

            // This fixed order is the order of the Tests line and of the Tests section in the full
            // text.
            d.Tests = new List<Pruefung>(new Pruefung[] { gw, dns, inet, intra, dc });
        }

        /// <summary>
        /// Turns WebExceptionStatus names into German reasons, including the text coming back from
        /// Erreichbarkeit.Pruefe. Unknown names pass through unchanged; the report later translates
        /// all reasons through T.
        /// </summary>
        private static string Grund(string g)
        {
            switch (g)
            {
                case "Timeout": return "Timeout";
                case "ConnectFailure": return "keine Verbindung";
                case "NameResolutionFailure": return "Name unbekannt";
                default: return g;
            }
        }

        private static void Ping(Pruefung p)
        {
            try
            {
                using (Ping png = new Ping())
                {
                    // Two tries of 1000 ms each, so one lost packet is not reported as a failure.
                    // On success the reason carries the round-trip time, for example "3 ms".
                    PingReply r = png.Send(p.Ziel, 1000);
                    if (r.Status != IPStatus.Success) r = png.Send(p.Ziel, 1000);
                    p.Ergebnis = r.Status == IPStatus.Success ? 1 : 0;
                    p.Grund = r.Status == IPStatus.Success ? r.RoundtripTime.ToString(INV) + " ms"
                        : r.Status == IPStatus.TimedOut ? "keine Antwort" : r.Status.ToString();
                }
            }
            catch (Exception ex) { p.Ergebnis = 0; p.Grund = ex.InnerException != null ? ex.InnerException.Message : ex.Message; }
        }

        private static IPAddress[] Aufloesen(string name, int ms, out string grund)
        {
            grund = "";
            try
            {
                // Starts an asynchronous lookup and waits at most ms for it. On timeout the lookup
                // is left running and the caller gets null with "Timeout". A missing host becomes
                // "Name unbekannt", and other socket errors are shown by error name.
                IAsyncResult ar = Dns.BeginGetHostAddresses(name, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ms)) { grund = "Timeout"; return null; }
                return Dns.EndGetHostAddresses(ar);
            }
            catch (SocketException ex) { grund = ex.SocketErrorCode == SocketError.HostNotFound ? "Name unbekannt" : ex.SocketErrorCode.ToString(); return null; }
            catch (Exception ex) { grund = ex.Message; return null; }
        }

        private static void Namensaufloesung(Pruefung p)
        {
            string w;
            // Allows 2500 ms. On success the reason holds the first resolved address, which
            // Volltext shows next to the target.
            IPAddress[] a = Aufloesen(p.Ziel, 2500, out w);
            p.Ergebnis = a != null && a.Length > 0 ? 1 : 0;
            p.Grund = p.Ergebnis == 1 ? a[0].ToString() : w;
        }

        private static void Internet(Pruefung p)
        {
            try
            {
                // Redirects are not followed, so a login portal that redirects shows up as a 3xx
                // code instead of a silent success. Both timeouts are 3 s, and the user agent
                // carries the program version.
                HttpWebRequest h = (HttpWebRequest)WebRequest.Create(p.Ziel);
                h.Timeout = 3000;
                h.ReadWriteTimeout = 3000;
                h.AllowAutoRedirect = false;
                h.UserAgent = "Win-TorraVo/" + Programm.Version;
                using (HttpWebResponse r = (HttpWebResponse)h.GetResponse())
                using (StreamReader s = new StreamReader(r.GetResponseStream()))
                {
                    // Reads at most 200 characters, and a single Read may return fewer. That is
                    // enough for the connect-test body check below.
                    char[] b = new char[200];
                    int n = s.Read(b, 0, b.Length);
                    string inhalt = new string(b, 0, Math.Max(0, n));
                    // Any success code other than 200 fails the test. A 3xx code suggests a login
                    // page, and anything else is shown as "HTTP n", for example "HTTP 204".
                    if (r.StatusCode != HttpStatusCode.OK)
                    { int c = (int)r.StatusCode; p.Ergebnis = 0; p.Grund = c >= 300 && c < 400 ? "Umleitung (Anmeldeseite?)" : "HTTP " + c; return; }
                    // For the Windows connectivity test URL the trimmed body must equal "Microsoft
                    // Connect Test". Any other content, even with 200, is treated as a probable
                    // login page.
                    if (p.Ziel.IndexOf("msftconnecttest", StringComparison.OrdinalIgnoreCase) >= 0
                        && inhalt.Trim() != "Microsoft Connect Test")
                    { p.Ergebnis = 0; p.Grund = "Anmeldeseite?"; return; }
                    p.Ergebnis = 1;
                }
            }
            catch (WebException ex)
            {
                // For error codes such as 404 the WebException carries the response, which is
                // closed after its code is read. Without a response, the exception status name
                // goes through Grund, so for example ConnectFailure becomes "keine Verbindung".
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r != null) { int c = (int)r.StatusCode; r.Close(); p.Ergebnis = 0; p.Grund = c >= 300 && c < 400 ? "Umleitung (Anmeldeseite?)" : "HTTP " + c; }
                else { p.Ergebnis = 0; p.Grund = Grund(ex.Status.ToString()); }
            }
            catch (Exception ex) { p.Ergebnis = 0; p.Grund = ex.Message; }
        }

        private static void Anmeldeserver(Pruefung p)
        {
            string w;
            // Resolves with a 1500 ms limit and prefers the first IPv4 address, falling back to
            // the first address of any family. It then tries a plain TCP connect to port 389
            // (LDAP) with another 1500 ms limit. A completed handshake counts as success, and no
            // LDAP data is exchanged.
            IPAddress[] a = Aufloesen(p.Ziel, 1500, out w);
            if (a == null || a.Length == 0) { p.Ergebnis = 0; p.Grund = w; return; }
            IPAddress ziel = a[0];
            foreach (IPAddress x in a)
                if (x.AddressFamily == AddressFamily.InterNetwork) { ziel = x; break; }
            try
            {
                using (TcpClient c = new TcpClient(ziel.AddressFamily))
                {
                    IAsyncResult ar = c.BeginConnect(ziel, 389, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(1500)) { p.Ergebnis = 0; p.Grund = "Timeout"; return; }
                    c.EndConnect(ar);
                    p.Ergebnis = 1;
                }
            }
            catch (Exception ex) { p.Ergebnis = 0; p.Grund = ex is SocketException ? ((SocketException)ex).SocketErrorCode.ToString() : ex.Message; }
        }

        // ----------------------------------------------------------------- Geräte und Speicher

        private static void Proxy(Supportdaten d)
        {
            try
            {
                // Both strings are copied or skipped and then freed with GlobalFree. Only access
                // type 3 with a non-empty proxy list is shown as that list; every other answer is
                // "direkt". If the call itself fails, ProxyWinHttp is left unset and Zeilen leaves
                // it out.
                WINHTTP_PROXY_INFO i = new WINHTTP_PROXY_INFO();
                if (WinHttpGetDefaultProxyConfiguration(ref i))
                {
                    string proxy = i.Proxy != IntPtr.Zero ? Marshal.PtrToStringUni(i.Proxy) : "";
                    if (i.Proxy != IntPtr.Zero) GlobalFree(i.Proxy);
                    if (i.Ausnahmen != IntPtr.Zero) GlobalFree(i.Ausnahmen);
                    d.ProxyWinHttp = i.Zugriff == 3 && !string.IsNullOrEmpty(proxy) ? proxy : "direkt";
                }
            }
            catch (Exception ex) { Protokoll.Warn("WinHTTP-Proxy: " + ex.Message); }

            try
            {
                // User settings add up to several parts: a PAC URL, a manual proxy (only when
                // ProxyEnable is a non-zero DWORD and a server is set), and WPAD. The parts are
                // joined with " · ", and no parts gives "direkt". If the key is missing the method
                // returns without setting ProxyBenutzer.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (k == null) return;
                    List<string> teile = new List<string>();
                    string pac = Convert.ToString(k.GetValue("AutoConfigURL") ?? "", INV);
                    if (pac.Length > 0) teile.Add("PAC " + pac);
                    object pe = k.GetValue("ProxyEnable");
                    string ps = Convert.ToString(k.GetValue("ProxyServer") ?? "", INV);
                    if (pe is int && (int)pe != 0 && ps.Length > 0) teile.Add(ps);
                    using (RegistryKey v = k.OpenSubKey("Connections"))
                    {
                        byte[] b = v == null ? null : v.GetValue("DefaultConnectionSettings") as byte[];
                        // The length check guards the index. The code takes bit value 8 of byte 8
                        // in DefaultConnectionSettings as the automatic-detection marker.
                        if (b != null && b.Length > 8 && (b[8] & 8) != 0) teile.Add("WPAD");
                    }
                    d.ProxyBenutzer = teile.Count > 0 ? string.Join(" · ", teile.ToArray()) : "direkt";
                }
            }
            catch (Exception ex) { Protokoll.Warn("Proxy: " + ex.Message); }
        }

        private static void Speicher(Supportdaten d)
        {
            try
            {
                // The root of the system directory is used, for example "C:\". It is stored
                // without the trailing backslash, so Zeilen can compare it with BitLocker drive
                // letters such as "C:".
                string laufwerk = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                DriveInfo di = new DriveInfo(laufwerk);
                d.Systemlaufwerk = laufwerk.TrimEnd('\\');
                // Space is only read from a ready drive. Otherwise Frei and Gesamt keep their
                // earlier values.
                if (di.IsReady) { d.Frei = di.AvailableFreeSpace; d.Gesamt = di.TotalSize; }
            }
            catch { }
            long belegt, gesamt;
            // Win32.Speicher reports used and total memory, and free is derived as total minus
            // used.
            Win32.Speicher(out belegt, out gesamt);
            d.RamGesamt = gesamt;
            d.RamFrei = gesamt - belegt;
            try
            {
                PowerStatus p = SystemInformation.PowerStatus;
                d.AmNetz = p.PowerLineStatus != PowerLineStatus.Offline;
                // A charge is recorded only when a system battery exists and the fraction is at
                // most 1. For example, 0.874 becomes 87. Otherwise Akku stays as it was.
                if ((p.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0 && p.BatteryLifePercent <= 1f)
                    d.Akku = (int)Math.Round(p.BatteryLifePercent * 100f);
            }
            catch { }
        }

        private static void Updates(Supportdaten d)
        {
            try
            {
                // The Windows Update agent is late-bound through its ProgID and InvokeMember. The
                // success date is taken as UTC and shown in local time. Dates up to the year 2000
                // are ignored as unset. The COM object is released in finally even when a property
                // read throws.
                Type au = Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate");
                if (au != null)
                {
                    object u = Activator.CreateInstance(au);
                    try
                    {
                        object ergebnisse = u.GetType().InvokeMember("Results",
                            BindingFlags.GetProperty, null, u, null);
                        object datum = ergebnisse.GetType().InvokeMember("LastInstallationSuccessDate",
                            BindingFlags.GetProperty, null, ergebnisse, null);
                        if (datum is DateTime && ((DateTime)datum).Year > 2000)
                            d.LetztesUpdate = DateTime.SpecifyKind((DateTime)datum, DateTimeKind.Utc).ToLocalTime();
                    }
                    finally { Marshal.FinalReleaseComObject(u); }
                }
            }
            catch (Exception ex) { Protokoll.Warn("Windows Update: " + ex.Message); }

            // Kumulativ catches its own errors, so the hotfix list below is read either way.
            Kumulativ(d);

            try
            {
                List<string> liste = new List<string>();
                DateTime neuestes = DateTime.MinValue;
                // Each hotfix becomes "ID  description  date". Dates that parse under the
                // invariant culture are rewritten as yyyy-MM-dd, and unparsable ones keep their
                // raw text. The list is sorted ordinally, which sorts by hotfix ID because the ID
                // comes first.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\cimv2", "SELECT HotFixID, Description, InstalledOn FROM Win32_QuickFixEngineering", Wmioptionen(6)))
                    foreach (ManagementObject m in s.Get())
                    {
                        string datum = WText(m, "InstalledOn");
                        DateTime dt;
                        bool ok = DateTime.TryParse(datum, INV, DateTimeStyles.AssumeLocal, out dt);
                        if (ok && dt > neuestes) neuestes = dt;
                        liste.Add(WText(m, "HotFixID") + "  " + WText(m, "Description") + "  " + (ok ? dt.ToString("yyyy-MM-dd", INV) : datum));
                    }
                liste.Sort(StringComparer.Ordinal);
                d.Hotfixes = liste;
                // The newest parsed hotfix date is used only when the update agent gave no date.
                if (d.LetztesUpdate == DateTime.MinValue) d.LetztesUpdate = neuestes;
            }
            catch (Exception ex) { Protokoll.Warn("Hotfixes: " + ex.Message); }
        }

        /// <summary>Neuestes monatliches kumulatives Update aus dem Windows-Update-Verlauf mit KB-Nummer und Build.</summary>
        private static void Kumulativ(Supportdaten d)
        {
            try
            {
                // If the ProgID is not registered, the method returns quietly and all cumulative
                // fields stay unset.
                Type t = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (t == null) return;
                object sitz = Activator.CreateInstance(t);
                try
                {
                    object s = sitz.GetType().InvokeMember("CreateUpdateSearcher", BindingFlags.InvokeMethod, null, sitz, null);
                    // Zero or a negative history count ends early. Otherwise at most the first 300
                    // entries are fetched, starting at index 0.
                    int n = (int)s.GetType().InvokeMember("GetTotalHistoryCount", BindingFlags.InvokeMethod, null, s, null);
                    if (n <= 0) return;
                    object fund = s.GetType().InvokeMember("QueryHistory", BindingFlags.InvokeMethod, null, s, new object[] { 0, Math.Min(n, 300) });
                    int z = (int)fund.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, fund, null);
                    for (int i = 0; i < z; i++)
                    {
                        object eintrag = fund.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, fund, new object[] { i });
                        // Only entries with ResultCode 2 and Operation 1 go on to the title
                        // checks.
                        if ((int)eintrag.GetType().InvokeMember("ResultCode", BindingFlags.GetProperty, null, eintrag, null) != 2) continue;
                        if ((int)eintrag.GetType().InvokeMember("Operation", BindingFlags.GetProperty, null, eintrag, null) != 1) continue;

                        string titel = Convert.ToString(eintrag.GetType().InvokeMember("Title",
                            BindingFlags.GetProperty, null, eintrag, null), INV);
                        // The title must start with year and month and must not match the
                        // exclusion pattern. It must then carry a build number or the word
                        // cumulative. The first entry that passes everything, in history order, is
                        // taken and the loop ends.
                        Match tm = KUMULATIV_TITEL.Match(titel);
                        if (!tm.Success || KUMULATIV_NICHT.IsMatch(titel)) continue;
                        Match bm = KUMULATIV_BUILD.Match(titel);
                        if (!bm.Success && !KUMULATIV_WORT.IsMatch(titel)) continue;

                        int jahr = int.Parse(tm.Groups["jahr"].Value, INV), monat = int.Parse(tm.Groups["monat"].Value, INV);
                        // Plausibility check before building the month: the year must be at least
                        // 2015 and the month 1 to 12, so a stray number cannot produce an invalid
                        // DateTime.
                        if (jahr < 2015 || monat < 1 || monat > 12) continue;
                        d.KumulativMonat = new DateTime(jahr, monat, 1);
                        Match km = KUMULATIV_KB.Match(titel);
                        // The KB number is uppercased, or "" when there is none. The build is ""
                        // when the title qualified only through the cumulative word.
                        d.KumulativKb = km.Success ? km.Groups["kb"].Value.ToUpperInvariant() : "";
                        d.KumulativBuild = bm.Success ? bm.Groups["build"].Value : "";
                        d.KumulativVorschau = KUMULATIV_VORSCHAU.IsMatch(titel);
                        // The entry date is read separately, so a failure there keeps the fields
                        // already set.
                        try
                        {
                            object datum = eintrag.GetType().InvokeMember("Date", BindingFlags.GetProperty, null, eintrag, null);
                            if (datum is DateTime) d.KumulativDatum = (DateTime)datum;
                        }
                        catch { }
                        return;
                    }
                }
                finally { Marshal.FinalReleaseComObject(sitz); }
            }
            catch (Exception ex) { Protokoll.Warn("Windows Update (Verlauf): " + ex.Message); }
        }

        /// <summary>
        /// Compares dotted numbers part by part, with missing parts counted as 0. For example,
        /// "22631.3593" against "22631.3447" gives 1, and "22631" against "22631.0" gives 0. Any
        /// non-numeric part makes the result 0, so Zeilen then does not report a pending restart.
        /// </summary>
        private static int BuildVergleich(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p, q;
                if (!int.TryParse(i < x.Length ? x[i] : "0", NumberStyles.Integer, INV, out p)
                    || !int.TryParse(i < y.Length ? y[i] : "0", NumberStyles.Integer, INV, out q)) return 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        /// <summary>Gesetzter Zeitserver, sonst was ein Domänenmitglied aus der Registrierung entnimmt.</summary>
        private static void Zeit(Supportdaten d, Konfig k)
        {
            try
            {
                // The zone name follows daylight saving time. The sign is added by hand because
                // the hh\:mm format of a TimeSpan drops it, so an offset of minus five hours shows
                // as "(UTC-05:00)".
                TimeZoneInfo tz = TimeZoneInfo.Local;
                TimeSpan versatz = tz.GetUtcOffset(DateTime.Now);
                d.Zeitzone = (tz.IsDaylightSavingTime(DateTime.Now) ? tz.DaylightName : tz.StandardName)
                    + " (UTC" + (versatz < TimeSpan.Zero ? "-" : "+") + versatz.ToString("hh\\:mm", INV) + ")";
            }
            catch { }

            // A configured time server takes priority over anything in the registry.
            string ziel = k.Zeitserver;
            if (ziel.Length == 0)
            {
                // Mitglied einer Domäne nimmt die Zeit vom authentifizierenden Controller; sonst steht der Server in der Registrierung.
                string art = "", ntp = "";
                try
                {
                    using (RegistryKey k2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters"))
                    {
                        if (k2 != null) { art = Convert.ToString(k2.GetValue("Type") ?? "", INV); ntp = Convert.ToString(k2.GetValue("NtpServer") ?? "", INV); }
                    }
                }
                catch { }
                string lds = (Environment.GetEnvironmentVariable("LOGONSERVER") ?? "").TrimStart('\\');
                // With sync type NT5DS and a logon server other than this machine, that server is
                // used as the time source.
                if (art.Equals("NT5DS", StringComparison.OrdinalIgnoreCase) && lds.Length > 0
                    && !string.Equals(lds, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    ziel = lds;
                else
                {
                    // Takes the first space-separated entry and cuts it before a comma, so
                    // "srv1,0x9 srv2" gives "srv1". A leading comma leaves the token whole. An
                    // empty result falls back to time.windows.com.
                    string erster = ntp.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 0
                        ? ntp.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0] : "";
                    int komma = erster.IndexOf(',');
                    ziel = komma > 0 ? erster.Substring(0, komma) : erster;
                    if (ziel.Length == 0) ziel = "time.windows.com";
                }
            }
            d.Zeitserver = ziel;

            try
            {
                string f;
                // If the lookup fails, its reason goes to ZeitGrund and Abweichung is not set.
                // Zeilen then prints "Abweichung nicht messbar" with that reason.
                IPAddress[] a = Aufloesen(ziel, 1500, out f);
                if (a == null || a.Length == 0) { d.ZeitGrund = f; return; }
                IPAddress ip = null;
                foreach (IPAddress x in a)
                    if (x.AddressFamily == AddressFamily.InterNetwork) { ip = x; break; }
                if (ip == null) ip = a[0];

                // A 48-byte NTP request whose first byte 0x1B sets leap indicator 0, version 3 and
                // client mode. All other bytes stay zero.
                byte[] frage = new byte[48];
                frage[0] = 0x1B;
                using (UdpClient udp = new UdpClient(ip.AddressFamily))
                {
                    // If nothing arrives within 1500 ms, Receive throws a SocketException with
                    // TimedOut, which the handler turns into "keine Antwort".
                    udp.Client.ReceiveTimeout = 1500;
                    udp.Connect(new IPEndPoint(ip, 123));
                    DateTime gesendet = DateTime.UtcNow;
                    udp.Send(frage, frage.Length);
                    IPEndPoint quelle = null;
                    byte[] antwort = udp.Receive(ref quelle);
                    DateTime erhalten = DateTime.UtcNow;
                    if (antwort.Length < 48) { d.ZeitGrund = "Antwort zu kurz"; return; }
                    // The server's receive timestamp sits at offset 32 and its transmit timestamp
                    // at 40. The clock offset is ((T2 − T1) + (T3 − T4)) / 2. Example: sent at
                    // 0.000 s, server received at 5.050 s, server sent at 5.060 s, reply at 0.110
                    // s, which gives (5.05 + 4.95) / 2 = +5.0 s, so the server is 5 s ahead.
                    DateTime empfang = Ntpzeit(antwort, 32), antwortzeit = Ntpzeit(antwort, 40);
                    d.Abweichung = ((empfang - gesendet).TotalSeconds + (antwortzeit - erhalten).TotalSeconds) / 2.0;
                }
            }
            catch (SocketException ex) { d.ZeitGrund = ex.SocketErrorCode == SocketError.TimedOut ? "keine Antwort" : ex.SocketErrorCode.ToString(); }
            catch (Exception ex) { d.ZeitGrund = ex.Message; }
        }

        /// <summary>
        /// Both halves are read as 32-bit big-endian values: whole seconds since the 1900 NTP epoch
        /// and a fraction in units of 1/2^32 s. A fraction of 0x80000000 adds 500 ms.
        /// </summary>
        private static DateTime Ntpzeit(byte[] b, int o)
        {
            ulong sek = ((ulong)b[o] << 24) | ((ulong)b[o + 1] << 16) | ((ulong)b[o + 2] << 8) | b[o + 3];
            ulong bruchteil = ((ulong)b[o + 4] << 24) | ((ulong)b[o + 5] << 16) | ((ulong)b[o + 6] << 8) | b[o + 7];
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddMilliseconds(sek * 1000.0 + (bruchteil * 1000.0) / 4294967296.0);
        }

        private static void Virenschutz(Supportdaten d)
        {
            // Each product is kept as "name|active|current" so the loop below and Zeilen can split
            // it again.
            List<string> liste = new List<string>();
            bool aus = false, alt = false, gelesen = false;
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct", Wmioptionen(4)))
                    foreach (ManagementObject m in s.Get())
                    {
                        gelesen = true;
                        string name = WText(m, "displayName");
                        int st;
                        // An unreadable productState still lists the product by name only. Such an
                        // entry cannot make aktiv true.
                        if (!int.TryParse(WText(m, "productState"), NumberStyles.Integer, INV, out st))
                        { liste.Add(name); continue; }
                        // Bits 12 to 15 equal to 1 mean active, and bits 4 to 7 equal to 0 mean
                        // current. Example: 0x61000 is active and current, while 0x61010 is active
                        // but outdated.
                        bool akt = ((st >> 12) & 0xF) == 1, stand = ((st >> 4) & 0xF) == 0;
                        liste.Add(name + "|" + (akt ? "1" : "0") + "|" + (stand ? "1" : "0"));
                    }
            }
            catch (Exception ex) { Protokoll.Einzelheit("SecurityCenter2: " + ex.Message); }
            // Aktiv means any product is active, and aktuell means an active one is current. Aus
            // and alt are only set when SecurityCenter2 returned at least one row.
            bool aktiv = false, aktuell = false;
            foreach (string s in liste)
            {
                string[] t = s.Split('|');
                if (t.Length == 3 && t[1] == "1") { aktiv = true; if (t[2] == "1") aktuell = true; }
            }
            if (gelesen) { aus = !aktiv; alt = aktiv && !aktuell; }

            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                    "SELECT AntivirusSignatureLastUpdated, AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus", Wmioptionen(4)))
                    foreach (ManagementObject m in s.Get())
                    {
                        // The Defender signature date is always taken from the first row.
                        // Defender's own on/off state is used only when SecurityCenter2 gave
                        // nothing. Its entry is always marked current, because staleness is judged
                        // by the date check below.
                        string t = WText(m, "AntivirusSignatureLastUpdated");
                        if (t.Length > 0) { try { d.Signaturen = ManagementDateTimeConverter.ToDateTime(t); } catch { } }
                        if (gelesen) break;
                        gelesen = true;
                        bool an = WText(m, "AntivirusEnabled").ToLowerInvariant() == "true"
                            && WText(m, "RealTimeProtectionEnabled").ToLowerInvariant() == "true";
                        liste.Add("Microsoft Defender Antivirus|" + (an ? "1" : "0") + "|1");
                        aus = !an;
                        break;
                    }
            }
            catch (Exception ex) { Protokoll.Einzelheit("Defender: " + ex.Message); }
            // Signatures older than three days make the result outdated, whatever SecurityCenter2
            // said.
            if (d.Signaturen != DateTime.MinValue && (DateTime.Now - d.Signaturen).TotalDays > 3) alt = true;
            d.Virenschutz = liste;
            d.VirenschutzAus = aus;
            d.VirenschutzAlt = alt;
            d.VirenschutzGelesen = gelesen;
        }

        private static void BitLocker(Supportdaten d)
        {
            object v = null;
            // Secure Boot is "an" or "aus" from a DWORD. A missing value gives "", which Zeilen
            // leaves out.
            try { v = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null); }
            catch { }
            d.SecureBoot = v is int ? ((int)v != 0 ? "an" : "aus") : "";

            // The helper is asked through Rohr with a 6-second limit. If it answers with non-empty
            // BitLocker text, that text and the TPM text are used. If its BitLocker text is empty,
            // the TPM value is kept and the Explorer fallback runs.
            Dictionary<string, object> helfer = Rohr.FrageSicher("supportinfo.basis", null, 6000);
            if (Rohr.Ok(helfer))
            {
                d.BitLocker = Rohr.Text(helfer, "bitlocker");
                d.Tpm = Rohr.Text(helfer, "tpm");
                d.BitLockerQuelle = "Dienst";
                if (d.BitLocker.Length > 0) return;
            }

            List<string> teile = new List<string>();
            try
            {
                // Fallback through the Shell COM object: each fixed drive letter is looked up in
                // shell namespace 17 and its BitLockerProtection property is read.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                try
                {
                    object ordner = shell.GetType().InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { 17 });
                    foreach (DriveInfo di in DriveInfo.GetDrives())
                    {
                        if (di.DriveType != DriveType.Fixed) continue;
                        string buchstabe = di.Name.TrimEnd('\\');
                        object wert = null;
                        try
                        {
                            object punkt = ordner.GetType().InvokeMember("ParseName", BindingFlags.InvokeMethod, null, ordner, new object[] { buchstabe });
                            if (punkt != null) wert = punkt.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, punkt,
                                new object[] { "System.Volume.BitLockerProtection" });
                        }
                        catch { }
                        // The shell value is mapped to "letter|stufe|schalter", in the same
                        // positions Zeilen reads as conversion and protection. Value 1 or 6 gives
                        // "1|1" (encrypted). Value 5 or 8 gives "1|0" (shown as suspended). Value
                        // 2 gives "0|0". Value 3 gives "2|-1" and 4 gives "3|-1". Anything else
                        // gives "-1|-1".
                        int zahl = -1;
                        if (wert != null) { try { zahl = Convert.ToInt32(wert, INV); } catch { } }
                        bool ausgesetzt = zahl == 1 || zahl == 6;
                        int schalter = (zahl == 5 || zahl == 8 || zahl == 2) ? 0 : (ausgesetzt ? 1 : -1);
                        int stufe = zahl == 1 || zahl == 5 ? 1 : zahl == 6 || zahl == 8 ? 1 : zahl == 4 ? 3 : zahl == 3 ? 2 : zahl == 2 ? 0 : -1;
                        teile.Add(buchstabe + "|" + stufe.ToString(INV) + "|" + schalter.ToString(INV));
                    }
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch (Exception ex) { Protokoll.Warn("BitLocker (Explorer): " + ex.Message); }
            // Even an empty list is stored, with the source "Explorer", so Zeilen can tell it
            // apart from the helper's data.
            d.BitLocker = string.Join(";", teile.ToArray());
            d.BitLockerQuelle = "Explorer";
        }

        /// <summary>
        /// Builds an answer dictionary with the keys bitlocker and tpm, in the formats that
        /// BitLocker and Zeilen parse. Errors go into the extra keys fehler and fehlerTpm instead
        /// of being thrown.
        /// </summary>
        public static Dictionary<string, object> Basis()
        {
            Dictionary<string, object> a = Rohr.Antwort(true, "");
            List<string> tl = new List<string>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\cimv2\Security\MicrosoftVolumeEncryption",
                    "SELECT DriveLetter, ProtectionStatus, ConversionStatus, VolumeType FROM Win32_EncryptableVolume",
                    Wmioptionen(5)))
                    foreach (ManagementObject m in s.Get())
                    {
                        string buchstabe = WText(m, "DriveLetter"), typ = WText(m, "VolumeType");
                        // Volumes without a drive letter are skipped. A non-empty VolumeType other
                        // than 0 or 1 is also skipped, while an empty type is kept.
                        if (buchstabe.Length == 0 || (typ.Length > 0 && typ != "0" && typ != "1")) continue;
                        string konvertiert = WText(m, "ConversionStatus"), schutz = WText(m, "ProtectionStatus");
                        string verfahren = "";
                        try
                        {
                            // The encryption method is taken only when ReturnValue is 0. Zeilen
                            // turns the number into text through Verfahren.
                            ManagementBaseObject r = m.InvokeMethod("GetEncryptionMethod", null, null);
                            if (r != null && Convert.ToUInt32(r["ReturnValue"], INV) == 0)
                                verfahren = Convert.ToString(r["EncryptionMethod"], INV);
                        }
                        catch (Exception ex) { Protokoll.Einzelheit("GetEncryptionMethod " + buchstabe + ": " + ex.Message); }
                        string rest = "";
                        // The remaining suspend count is only asked for when the volume is fully
                        // converted but its protection is off, which is the case Zeilen shows as
                        // suspended.
                        if (konvertiert == "1" && schutz == "0")
                            try
                            {
                                ManagementBaseObject r = m.InvokeMethod("GetSuspendCount", null, null);
                                if (r != null && Convert.ToUInt32(r["ReturnValue"], INV) == 0)
                                    rest = Convert.ToString(r["SuspendCount"], INV);
                            }
                            catch (Exception ex) { Protokoll.Einzelheit("GetSuspendCount " + buchstabe + ": " + ex.Message); }
                        // Each entry is "letter|conversion|protection|method|count". Missing
                        // values and protection 2 become -1. Example: "C:|1|0|7|2" is shown as
                        // encrypted and suspended, with XTS-AES 256 and two more restarts.
                        tl.Add(buchstabe + "|" + (konvertiert.Length > 0 ? konvertiert : "-1") + "|"
                            + (schutz == "2" ? "-1" : schutz.Length > 0 ? schutz : "-1") + "|" + verfahren + "|" + rest);
                    }
            }
            catch (Exception ex) { a["fehler"] = "BitLocker: " + ex.Message; }
            a["bitlocker"] = string.Join(";", tl.ToArray());

            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    @"root\cimv2\Security\MicrosoftTpm", "SELECT SpecVersion, IsEnabled_InitialValue, IsActivated_InitialValue FROM Win32_Tpm", Wmioptionen(5)))
                    foreach (ManagementObject m in s.Get())
                    {
                        // Only the part of SpecVersion before the first comma is kept, for example
                        // "2.0" from "2.0, 0, 1.59". The result is "version|enabled|activated"
                        // with 1 or 0, from the first TPM row only.
                        string sv = WText(m, "SpecVersion");
                        int komma = sv.IndexOf(',');
                        string vor = komma > 0 ? sv.Substring(0, komma) : sv;
                        a["tpm"] = vor + "|" + (WText(m, "IsEnabled_InitialValue").ToLowerInvariant() == "true" ? "1" : "0")
                            + "|" + (WText(m, "IsActivated_InitialValue").ToLowerInvariant() == "true" ? "1" : "0");
                        break;
                    }
            }
            catch (Exception ex) { a["fehlerTpm"] = ex.Message; }
            // The tpm key is always present, empty when nothing was read, so callers need not test
            // for it.
            if (!a.ContainsKey("tpm")) a["tpm"] = "";
            return a;
        }

        private static void Ereignisse(Supportdaten d)
        {
            int systemzahl = 0, appzahl = 0;
            Dictionary<string, int> arten = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> auff = new List<string>();
            List<string> zeilen = new List<string>();
            // System is read before Application. A failure in one log does not stop the other.
            foreach (string log in new string[] { "System", "Application" })
            {
                try
                {
                    // Critical and error events of the last 86,400,000 ms (24 hours), read newest
                    // first. At most 500 per log are counted, so the counts shown are capped at
                    // 500.
                    EventLogQuery q = new EventLogQuery(log, PathType.LogName, "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]");
                    q.ReverseDirection = true;
                    using (EventLogReader r = new EventLogReader(q))
                    {
                        for (int i = 0; i < 500; i++)
                        {
                            using (EventRecord e = r.ReadEvent())
                            {
                                if (e == null) break;
                                string quelle = Kurzquelle(e.ProviderName ?? "");
                                if (log == "System") systemzahl++; else appzahl++;
                                arten[quelle] = arten.ContainsKey(quelle) ? arten[quelle] + 1 : 1;
                                string programm = "";
                                // Application events 1000 and 1002 take the program from the first
                                // event property as a crash entry, and 1002 is marked as hanging.
                                if (log == "Application" && (e.Id == 1000 || e.Id == 1002) && e.Properties.Count > 0)
                                { programm = Convert.ToString(e.Properties[0].Value, INV); auff.Add(programm + (e.Id == 1002 ? " (hängt)" : "")); }
                                // In System, event 41 from Kernel-Power and event 1001 from
                                // WER-SystemErrorReporting are added as crashes. The Kernel-Power
                                // check relies on Kurzquelle having cut the prefix.
                                if (log == "System" && e.Id == 41 && quelle == "Kernel-Power") auff.Add("Kernel-Power 41 (unerwartet aus)");
                                else if (log == "System" && e.Id == 1001 && (e.ProviderName ?? "").IndexOf("WER-SystemErrorReporting", StringComparison.OrdinalIgnoreCase) >= 0) auff.Add("Bluescreen");
                                // At most 40 detail lines in total. Because System is read first,
                                // its events can fill all 40.
                                if (zeilen.Count < 40) zeilen.Add((e.TimeCreated.HasValue ? e.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm:ss", INV) : "") + "  " + log + "  " + quelle + "  " + e.Id.ToString(INV) + (programm.Length > 0 ? "  " + programm : ""));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Hinweis(d, "Ereignisse " + log + ": " + ex.Message);
                    // A count of -1 marks the log as unreadable. If both logs fail, Zeilen shows
                    // "nicht verfügbar" or "nicht gelesen".
                    if (log == "System") systemzahl = -1; else appzahl = -1;
                }
            }
            // The three sources with the most events, highest count first. List.Sort is not
            // stable, so sources with equal counts have no fixed order.
            List<KeyValuePair<string, int>> rang = new List<KeyValuePair<string, int>>(arten);
            rang.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            List<string> quellen = new List<string>();
            foreach (KeyValuePair<string, int> z in rang) { if (quellen.Count >= 3) break; quellen.Add(z.Key); }
            Dictionary<string, int> haeufig = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> reihen = new List<string>();
            // Duplicates are merged in first-seen order with a counter. Three entries for the same
            // program become one "program ×3".
            foreach (string x in auff) { if (!haeufig.ContainsKey(x)) { haeufig[x] = 0; reihen.Add(x); } haeufig[x]++; }
            List<string> geordnet = new List<string>();
            foreach (string x in reihen) geordnet.Add(haeufig[x] > 1 ? x + " ×" + haeufig[x].ToString(INV) : x);
            d.FehlerSystem = systemzahl; d.FehlerAnwendung = appzahl; d.FehlerQuellen = quellen; d.Abstuerze = geordnet; d.Ereignisliste = zeilen;
        }

        private static string Kurzquelle(string p)
        {
            // 18 is the length of "Microsoft-Windows-". For example,
            // "Microsoft-Windows-Kernel-Power" becomes "Kernel-Power".
            if (p.StartsWith("Microsoft-Windows-", StringComparison.OrdinalIgnoreCase)) p = p.Substring(18);
            if (p.StartsWith("Service Control Manager", StringComparison.OrdinalIgnoreCase)) return "Dienste";
            if (p.StartsWith("DistributedCOM", StringComparison.OrdinalIgnoreCase)) return "DCOM";
            return p;
        }

        private static void Problemgeraete(Supportdaten d)
        {
            List<string> a = new List<string>(), ab = new List<string>();
            // Only devices with a non-zero error code are fetched. Code 22 goes to the deactivated
            // list and does not count as a problem. GeraeteGelesen is set only after the query
            // completes, so a throw leaves the line as not read.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", Wmioptionen(6)))
                foreach (ManagementObject m in s.Get())
                {
                    string n = WText(m, "Name"), code = WText(m, "ConfigManagerErrorCode");
                    if (n.Length == 0) n = "?";
                    if (code == "22") ab.Add(n);
                    else a.Add(n + " (Code " + code + ")");
                }
            d.Problemgeraete = a; d.Deaktiviert = ab; d.GeraeteGelesen = true;
        }

        private static void Drucker(Supportdaten d)
        {
            // Only the default printer is read, and only its first row. DruckerGelesen is set even
            // when no default printer exists, so Zeilen can show "kein Standarddrucker".
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT Name, WorkOffline, PrinterStatus, DetectedErrorState FROM Win32_Printer WHERE Default = TRUE", Wmioptionen(6)))
                foreach (ManagementObject m in s.Get())
                {
                    d.Drucker = WText(m, "Name");
                    // The printer counts as offline if any of the three signals is set. Offline
                    // wins over every other state text.
                    bool offline = WText(m, "WorkOffline").ToLowerInvariant() == "true" || WText(m, "PrinterStatus") == "7" || WText(m, "DetectedErrorState") == "9";
                    // The DetectedErrorState value indexes this table. Empty entries, an
                    // out-of-range value or an unparsable one (which leaves code at 0) all fall
                    // back to "bereit".
                    string[] zustaende = { "", "", "", "Papier fast leer", "kein Papier", "Toner fast leer", "kein Toner", "Klappe offen", "Papierstau", "", "Wartung nötig", "Ablage voll" };
                    int code; int.TryParse(WText(m, "DetectedErrorState"), NumberStyles.Integer, INV, out code);
                    string z = code >= 0 && code < zustaende.Length ? zustaende[code] : "";
                    d.DruckerZustand = offline ? "OFFLINE" : z.Length > 0 ? z : "bereit";
                    d.DruckerProblem = offline || code == 4 || code == 6 || code == 7 || code == 8 || code == 10 || code == 11;
                    break;
                }
            d.DruckerGelesen = true;
        }

        private static void Laufwerke(Supportdaten d)
        {
            List<Netzlaufwerk> liste = new List<Netzlaufwerk>();
            // Only connections with a local drive name are kept. Each one is checked in its own
            // background thread, because Directory.Exists on an unreachable share can block for a
            // long time.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT LocalName, RemoteName FROM Win32_NetworkConnection", Wmioptionen(5)))
                foreach (ManagementObject m in s.Get())
                {
                    Netzlaufwerk v = new Netzlaufwerk();
                    v.Buchstabe = WText(m, "LocalName");
                    v.Pfad = WText(m, "RemoteName");
                    if (v.Buchstabe.Length > 0) liste.Add(v);
                }
            List<Thread> ths = new List<Thread>();
            foreach (Netzlaufwerk v in liste)
            {
                // A per-iteration copy, so each thread's delegate checks its own drive.
                Netzlaufwerk x = v;
                Thread t = new Thread(delegate() { try { x.Ok = Directory.Exists(x.Buchstabe + "\\"); } catch { } });
                t.IsBackground = true;
                t.Start();
                ths.Add(t);
            }
            // The 2.5-second deadline is shared. A drive still being checked is reported with
            // whatever Ok holds at that moment.
            DateTime ende = DateTime.UtcNow.AddMilliseconds(2500);
            foreach (Thread t in ths) t.Join(Math.Max(0, (int)(ende - DateTime.UtcNow).TotalMilliseconds));
            liste.Sort(delegate(Netzlaufwerk a, Netzlaufwerk b) { return string.Compare(a.Buchstabe, b.Buchstabe, StringComparison.OrdinalIgnoreCase); });
            d.Laufwerke = liste; d.LaufwerkeGelesen = true;
        }

        private static void Software(Supportdaten d)
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so the Click-to-Run key is found
                // even from a 32-bit process. The product becomes "Microsoft 365 Apps" when the
                // release IDs contain O365, else the first release ID, else "Office".
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(
                    @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                {
                    if (k != null)
                    {
                        string v = Convert.ToString(k.GetValue("VersionToReport") ?? "", INV);
                        string ids = Convert.ToString(k.GetValue("ProductReleaseIds") ?? "", INV);
                        string kanal = Convert.ToString(k.GetValue("UpdateChannel") ?? "", INV) + " " + Convert.ToString(k.GetValue("CDNBaseUrl") ?? "", INV);
                        string art = ids.IndexOf("O365", StringComparison.OrdinalIgnoreCase) >= 0 ? "Microsoft 365 Apps"
                            : ids.Length > 0 ? ids.Split(',')[0] : "Office";
                        if (v.Length > 0) d.Office = art + " " + v;
                        // The channel is found by searching for each known identifier in the
                        // joined channel and CDN text. It stays empty when none occurs.
                        for (int i = 0; i < KANAELE.GetLength(0); i++)
                            if (kanal.IndexOf(KANAELE[i, 0], StringComparison.OrdinalIgnoreCase) >= 0)
                            { d.OfficeKanal = KANAELE[i, 1]; break; }
                    }
                }
            }
            catch (Exception ex) { Protokoll.Einzelheit("Office: " + ex.Message); }
            try
            {
                using (RegistryKey pk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
                {
                    // The second underscore-separated part of an MSTeams_ package name is taken as
                    // the version. If several packages exist, the last one listed wins.
                    if (pk != null)
                        foreach (string n in pk.GetSubKeyNames())
                            if (n.StartsWith("MSTeams_", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] tw = n.Split('_');
                                if (tw.Length > 1) d.Teams = tw[1];
                            }
                }
                // Only when no package was found is the per-user classic Teams.exe checked, and
                // its file version is marked "(classic)".
                if (d.Teams.Length == 0)
                {
                    string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Teams\current\Teams.exe");
                    if (File.Exists(exe)) d.Teams = FileVersionInfo.GetVersionInfo(exe).FileVersion + " (classic)";
                }
            }
            catch (Exception ex) { Protokoll.Einzelheit("Teams: " + ex.Message); }
            try
            {
                // The current user is checked before the machine, and the first non-empty Version
                // ends the search.
                foreach (RegistryKey basis in new RegistryKey[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
                using (RegistryKey k = basis.OpenSubKey(@"Software\Microsoft\OneDrive"))
                {
                    string v = k != null ? Convert.ToString(k.GetValue("Version") ?? "", INV).Trim() : "";
                    if (v.Length > 0) { d.OneDrive = v; break; }
                }
            }
            catch (Exception ex) { Protokoll.Einzelheit("OneDrive: " + ex.Message); }
            try
            {
                // Four registry locations are read: machine 64-bit, machine 32-bit, user 64-bit
                // and user 32-bit. Names are sorted case-insensitively. A name found again
                // overwrites the version, so the last location wins. Entries marked
                // SystemComponent 1 or without a display name are skipped. Each location has its
                // own try, so one failure does not hide the others.
                SortedDictionary<string, string> liste = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                    foreach (RegistryView sicht in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        try
                        {
                            using (RegistryKey basis = RegistryKey.OpenBaseKey(hive, sicht))
                            using (RegistryKey baum = basis.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                            {
                                if (baum == null) continue;
                                foreach (string n in baum.GetSubKeyNames())
                                    using (RegistryKey eintrag = baum.OpenSubKey(n))
                                    {
                                        if (eintrag == null) continue;
                                        string anzeige = Convert.ToString(eintrag.GetValue("DisplayName") ?? "", INV).Trim();
                                        object teil = eintrag.GetValue("SystemComponent");
                                        if (anzeige.Length == 0 || (teil is int && (int)teil == 1)) continue;
                                        liste[anzeige] = Convert.ToString(eintrag.GetValue("DisplayVersion") ?? "", INV).Trim();
                                    }
                            }
                        }
                        catch { }
                    }
                List<string> ergebnis = new List<string>();
                foreach (KeyValuePair<string, string> p in liste)
                    ergebnis.Add(p.Key + (p.Value.Length > 0 ? "  " + p.Value : ""));
                d.Software = ergebnis;
            }
            catch (Exception ex) { Protokoll.Warn("Installierte Software: " + ex.Message); }
        }

        // ----------------------------------------------------------------- Anzeige- und Ausgabetexte

        private static string Buchstabiert(string s, Konfig k)
        {
            // The configured spelling table is used only when the feature is allowed; otherwise
            // "nato".
            return Buchstabiertafeln.Buchstabiert(s, k != null && k.Darf("buchstabiertafel") ? k.Buchstabiertafel : "nato");
        }

        private static string T(string s) { return Sprache.T(s); }

        private static string Datum(DateTime t)
        {
            return t.ToString("d", Sprache.Zahlen);
        }

        /// <summary>
        /// Maps the number from GetEncryptionMethod to a name, and only the hardware text is
        /// translated. Unknown or empty codes give "", so Zeilen adds no method.
        /// </summary>
        private static string Verfahren(string code)
        {
            switch ((code ?? "").Trim())
            {
                case "1": return "AES 128 + Diffuser";
                case "2": return "AES 256 + Diffuser";
                case "3": return "AES 128";
                case "4": return "AES 256";
                case "5": return T("Hardwareverschlüsselung");
                case "6": return "XTS-AES 128";
                case "7": return "XTS-AES 256";
                default: return "";
            }
        }

        /// <summary>
        /// Counts calendar days, not 24-hour spans, so an event yesterday at 23:59 reads "gestern"
        /// even minutes later. A date in the future shows "heute".
        /// </summary>
        private static string Vor(DateTime t)
        {
            int tage = (int)Math.Floor((DateTime.Now.Date - t.Date).TotalDays);
            return tage > 0 ? (tage == 1 ? T("gestern") : Sprache.T("vor {0} Tagen", tage)) : T("heute");
        }

        /// <summary>
        /// Only 1 and 0 are results; -1, used for the gateway that ignores ping and for unset
        /// tests, prints as a dash.
        /// </summary>
        private static string Okfehler(int e)
        {
            return e == 1 ? "OK" : e == 0 ? T("FEHLER") : "–";
        }

        /// <summary>Zeilen des Berichts mit Stufe (0 = unauffällig, 3 = Hinweis, 4 = Fehler). <paramref name="buchstabieren"/>
        /// hängt Gerätename und Seriennummer zusätzlich buchstabiert an.</summary>
        public static List<Telefonzeile> Zeilen(Supportdaten d, Konfig k, bool buchstabieren)
        {
            List<Telefonzeile> l = new List<Telefonzeile>();
            // Collects pairs of level ("3" or "4") and short text while the lines are built. They
            // become the summary line at the end.
            List<string[]> merk = new List<string[]>();

            // Used where a collector may have timed out, as opposed to "nicht verfügbar" where it
            // ran but found nothing.
            string fehlt = T("nicht gelesen");
            string gehaeuse = d.Gehaeuse.Length > 0 ? T(d.Gehaeuse) : "";
            l.Add(new Telefonzeile(1, T("Gerät"), d.Rechner + (buchstabieren ? " (" + Buchstabiert(d.Rechner, k) + ")" : "")
                + (gehaeuse.Length > 0 ? " · " + gehaeuse : "") + (d.Fern ? " · " + T("Sitzungsrechner, nicht das Endgerät") : ""), 0));
            string sn = d.Serie.Length > 0 ? d.Serie + (buchstabieren ? " (" + Buchstabiert(d.Serie, k) + ")" : "") : T("nicht verfügbar");
            l.Add(new Telefonzeile(2, T("Modell/SN"), (d.Modell.Length > 0 ? d.Modell : T("nicht verfügbar")) + " · SN " + sn, 0));

            string sitzung = d.Sitzung.Length == 0 ? fehlt : d.Sitzung == "lokal" ? T("lokal") : d.Sitzung;
            if (d.Fern)
            {
                if (d.ClientName.Length > 0) sitzung += " · " + T("Endgerät") + " " + d.ClientName;
                if (d.ClientIp.Length > 0) sitzung += " · Client-IP " + d.ClientIp + (d.ClientOrt.Length > 0 ? " (" + d.ClientOrt + ")" : "");
                if (d.ClientProtokoll.Length > 0 && d.ClientProtokoll != d.Sitzung) sitzung += " · " + d.ClientProtokoll;
            }
            l.Add(new Telefonzeile(3, T("Sitzung"), sitzung, 0));

            // The UPN is shown only when it differs from the logon name, ignoring case.
            string benutzer = d.Anmeldename
                + (d.Upn.Length > 0 && !d.Upn.Equals(d.Anmeldename, StringComparison.OrdinalIgnoreCase) ? " · " + d.Upn : "")
                + (d.Beitritt.Length > 0 ? " · " + T(d.Beitritt) : "")
                + (d.Entra.Length > 0 ? " (" + d.Entra + ")" : "")
                + " · " + T("lokaler Admin") + ": " + T(d.LokalerAdmin ? "ja" : "nein");
            l.Add(new Telefonzeile(4, T("Benutzer"), benutzer, 0));
            l.Add(new Telefonzeile(5, "Windows", d.Windows + " · Build " + d.Build, 0));

            int startstufe = 0;
            string start;
            if (d.Start == DateTime.MinValue) start = fehlt;
            else
            {
                start = d.Start.ToString("g", Sprache.Zahlen) + " (" + Vor(d.Start) + ")";
                if (d.Schnellstart >= 0) start += " · " + T("Schnellstart") + ": " + T(d.Schnellstart == 1 ? "an" : "aus");
                start += " · " + T("Neustart ausstehend") + ": " + T(d.Neustart ? "JA" : "nein");
                // Whole days since boot. A pending restart and an uptime of 14 days or more each
                // raise the line to level 3 and each adds its own summary entry.
                int tage = (int)(DateTime.Now - d.Start).TotalDays;
                if (d.Neustart) { startstufe = 3; merk.Add(new string[] { "3", T("Neustart ausstehend") }); }
                if (tage >= 14) { startstufe = 3; merk.Add(new string[] { "3", Sprache.T("seit {0} Tagen kein Neustart", tage) }); }
            }
            l.Add(new Telefonzeile(6, T("Start"), start, startstufe));

            int ustufe = 0;
            string updates;
            // "nicht gelesen" only when the Updates thread is listed as late; otherwise "nicht
            // verfügbar".
            if (d.LetztesUpdate == DateTime.MinValue) updates = d.Offen.Contains("Updates") ? fehlt : T("nicht verfügbar");
            else
            {
                updates = T("letzte Installation") + " " + Datum(d.LetztesUpdate) + " (" + Vor(d.LetztesUpdate) + ")";
                // More than 40 days since the last installation raises level 3.
                if ((DateTime.Now - d.LetztesUpdate).TotalDays > 40)
                {
                    ustufe = 3;
                    merk.Add(new string[] { "3", Sprache.T("seit {0} Tagen keine Updates",
                        (int)(DateTime.Now - d.LetztesUpdate).TotalDays) });
                }
            }
            if (d.KumulativMonat != DateTime.MinValue)
            {
                string kum = d.KumulativMonat.ToString("MMMM yyyy", Sprache.Zahlen)
                    + (d.KumulativVorschau ? " " + T("Vorschau") : "") + (d.KumulativKb.Length > 0 ? " (" + d.KumulativKb + ")" : "");
                // If the cumulative update's build is newer than the running build, a pending
                // restart is added. The running build must contain a dot for this check to run.
                // Example: "22631.3593" against "22631.3447" adds the note.
                if (d.KumulativBuild.Length > 0 && d.Build.IndexOf('.') > 0 && BuildVergleich(d.KumulativBuild, d.Build) > 0)
                    kum += ", " + T("Neustart ausstehend");
                updates = (d.LetztesUpdate == DateTime.MinValue ? "" : updates + " · ") + kum;
            }
            l.Add(new Telefonzeile(7, T("Updates"), updates, ustufe));

            int netzstufe = 0;
            string verbindung;
            // In a remote session the place comes from the client IP, mapped to BUERO, VPN,
            // EXTERN-GATEWAY or "?". The session host's own profile follows as "Netz der VM".
            if (d.Fern)
            {
                string ort = d.ClientOrt == "BUERO" ? "BUERO" : d.ClientOrt == "VPN" ? "VPN"
                    : d.ClientOrt == "EXTERN" ? "EXTERN-GATEWAY" : "?";
                verbindung = ort + " · " + T("aus der Client-IP") + (d.ClientIp.Length > 0 ? " " + d.ClientIp : "")
                    + (BueroNetze(k).Length == 0 && VpnNetze(k).Length == 0 ? " · " + T("Büronetze nicht konfiguriert") : "")
                    + " · " + T("Netz der VM") + ": " + (d.Profil.Length > 0 ? d.Profil + (d.Medium == "WLAN" ? " (WLAN)" : "") : fehlt);
            }
            else if (d.Profil.Length == 0) verbindung = fehlt;
            else
            {
                verbindung = d.Profil;
                // OFFLINE is a level-4 error. Being outside without VPN, checked below, is a
                // level-3 hint.
                if (d.Profil == "OFFLINE") { netzstufe = 4; merk.Add(new string[] { "4", T("kein Netz") }); }
                if (d.Medium == "WLAN") verbindung += " · WLAN „" + d.Ssid + "“"
                    + (d.Signal >= 0 ? " (" + T("Signal") + " " + d.Signal.ToString(INV) + " %" + (d.Funk.Length > 0 ? ", " + d.Funk : "") + ")" : "");
                else if (d.Medium == "LAN") verbindung += " · Ethernet";
                else if (d.Medium == "WWAN") verbindung += " · " + T("Mobilfunk");
                if (d.Hotspot) verbindung += " · " + T("vermutlich Hotspot");
                if (d.Vpn) verbindung += " · VPN " + d.VpnName + " " + T("verbunden") + (d.VpnAdresse.Length > 0 ? " (" + d.VpnAdresse + ")" : "");
                else if (d.Profil == "EXTERN-OHNE-VPN")
                { netzstufe = 3; verbindung += " · " + T("kein VPN"); merk.Add(new string[] { "3", T("außerhalb ohne VPN") }); }
                if (d.BueroUnbekannt && d.Profil == "EXTERN-OHNE-VPN") verbindung += " · " + T("Büronetze nicht konfiguriert");
            }
            l.Add(new Telefonzeile(8, T("Verbindung"), verbindung, netzstufe));

            // With no address, "nicht gelesen" shows only if no profile was set, since the network
            // thread always sets one when it finishes.
            string adresse = d.Adresse.Length == 0 ? (d.Profil.Length == 0 ? fehlt : T("keine"))
                : d.Adresse + " (" + T(d.Dhcp ? "DHCP" : "manuell") + ")"
                + (d.Gateway.Length > 0 ? " · GW " + d.Gateway : "")
                + (d.Dns.Length > 0 ? " · DNS " + d.Dns + (d.DnsUeberVpn ? " (VPN)" : "") : "");
            l.Add(new Telefonzeile(9, "IP", adresse, 0));

            int tstufe = 0;
            string tests;
            if (d.Tests.Count == 0) tests = fehlt;
            else
            {
                List<string> teile = new List<string>();
                foreach (Pruefung p in d.Tests)
                {
                    teile.Add(p.Name + " " + Okfehler(p.Ergebnis) + (p.Ergebnis != 1 && p.Grund.Length > 0 ? " (" + T(p.Grund) + ")" : ""));
                    // Every test with result 0 raises level 4 and adds its own summary entry. A
                    // test at -1 shows a dash and is not counted.
                    if (p.Ergebnis == 0) { tstufe = 4; merk.Add(new string[] { "4", Sprache.T("{0} nicht erreichbar", p.Name) }); }
                }
                tests = string.Join(" · ", teile.ToArray());
            }
            l.Add(new Telefonzeile(10, T("Tests"), tests, tstufe));

            string proxy = (d.ProxyWinHttp.Length > 0 ? "WinHTTP " + T(d.ProxyWinHttp) : "")
                + (d.ProxyBenutzer.Length > 0 ? (d.ProxyWinHttp.Length > 0 ? " · " : "") + T("Benutzer") + " " + T(d.ProxyBenutzer) : "");
            l.Add(new Telefonzeile(11, "Proxy", proxy.Length > 0 ? proxy : fehlt, 0));

            int speicherstufe = 0;
            // Integer percentage: 20 GB free of 250 GB gives 8 %. Below the configured warning
            // threshold the line becomes level 4. A negative Frei means the disk was not read.
            string plattenz = d.Frei < 0 ? fehlt
                : d.Systemlaufwerk + " " + Sprache.T("{0} frei von {1}", Sprache.GB(d.Frei), Sprache.GB(d.Gesamt))
                  + " (" + (d.Gesamt > 0 ? (int)(d.Frei * 100 / d.Gesamt) : 0).ToString(INV) + " %)";
            if (d.Frei >= 0 && d.Gesamt > 0 && (int)(d.Frei * 100 / d.Gesamt) < k.WarnUnterProzentFrei)
            { speicherstufe = 4; merk.Add(new string[] { "4", d.Systemlaufwerk + " " + (int)(d.Frei * 100 / d.Gesamt) + " % " + T("frei") }); }
            string speicher = plattenz + " · RAM " + Sprache.GB(d.RamGesamt) + ", " + Sprache.GB(d.RamFrei) + " " + T("frei")
                + " · " + (d.Akku >= 0 ? Sprache.T("Akku {0} %", d.Akku) + (d.AmNetz ? ", " + T("am Netz") : "") : T("Netz"));
            // A charge under 15 % while not plugged in raises at least level 3, without lowering a
            // disk error.
            if (d.Akku >= 0 && d.Akku < 15 && !d.AmNetz) { speicherstufe = Math.Max(speicherstufe, 3); merk.Add(new string[] { "3", Sprache.T("Akku {0} %", d.Akku) }); }
            l.Add(new Telefonzeile(12, T("Speicher"), speicher, speicherstufe));

            int zeitstufe = 0;
            string zeit = d.Zeit.ToString("T", Sprache.Zahlen);
            // NaN means no measurement. Offsets under 10 s show one decimal (−0.42 gives "-0.4")
            // and larger ones none (15.6 gives "+16"). More than 120 s either way is level 4.
            if (!double.IsNaN(d.Abweichung))
            {
                zeit += " · " + T("Abweichung") + " " + (d.Abweichung >= 0 ? "+" : "")
                    + d.Abweichung.ToString(Math.Abs(d.Abweichung) < 10 ? "0.0" : "0", Sprache.Zahlen) + " s (" + d.Zeitserver + ")";
                if (Math.Abs(d.Abweichung) > 120)
                { zeitstufe = 4; merk.Add(new string[] { "4", Sprache.T("Uhr weicht {0} s ab", (int)Math.Round(d.Abweichung)) }); }
            }
            else if (d.Zeitserver.Length > 0)
                zeit += " · " + T("Abweichung nicht messbar") + " (" + d.Zeitserver + (d.ZeitGrund.Length > 0 ? ": " + T(d.ZeitGrund) : "") + ")";
            if (d.Zeitzone.Length > 0) zeit += " · " + d.Zeitzone;
            l.Add(new Telefonzeile(13, T("Zeit"), zeit, zeitstufe));

            int vstufe = 0;
            string viren;
            // As with updates, "nicht gelesen" only when the Virenschutz thread is listed as late.
            if (!d.VirenschutzGelesen) viren = d.Offen.Contains("Virenschutz") ? fehlt : T("nicht verfügbar");
            else
            {
                List<string> teile = new List<string>();
                foreach (string e in d.Virenschutz)
                {
                    string[] tw = e.Split('|');
                    teile.Add(tw.Length == 3 ? tw[0] + " " + T(tw[1] == "1" ? "aktiv" : "inaktiv") : tw[0]);
                }
                viren = string.Join(" · ", teile.ToArray());
                if (d.Signaturen != DateTime.MinValue) viren += ", " + Sprache.T("Signaturen vom {0}", Datum(d.Signaturen));
                // Antivirus off is level 4, and outdated signatures are level 3 only when it is
                // not off.
                if (d.VirenschutzAus) { vstufe = 4; merk.Add(new string[] { "4", T("Virenschutz aus") }); }
                else if (d.VirenschutzAlt) { vstufe = 3; merk.Add(new string[] { "3", T("Virensignaturen alt") }); }
            }
            l.Add(new Telefonzeile(14, T("Virenschutz"), viren, vstufe));

            int bstufe = 0;
            List<string> bl = new List<string>();
            string blrest = null;
            // Helper and Explorer data share the format
            // "letter|conversion|protection[|method|count]". Entries with fewer than three parts
            // are skipped.
            if (d.BitLocker.Length > 0)
                foreach (string e in d.BitLocker.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] tw = e.Split('|');
                    if (tw.Length < 3) continue;
                    string ko = tw[1], schutz = tw[2];
                    // Suspended means fully converted with protection 0. The method is shown for
                    // every state except not encrypted.
                    bool ausgesetzt = ko == "1" && schutz == "0";
                    string stand = (ko == "1" && schutz == "1") ? T("verschlüsselt") : ausgesetzt ? T("verschlüsselt, Schutz ausgesetzt")
                        : ko == "1" ? T("verschlüsselt") : ko == "0" ? T("nicht verschlüsselt") : ko == "2" ? T("wird verschlüsselt")
                        : ko == "3" ? T("wird entschlüsselt") : ko == "4" || ko == "5" ? T("angehalten") : T("unbekannt");
                    List<string> zusatz = new List<string>();
                    string verfahren = tw.Length > 3 ? Verfahren(tw[3]) : "", rest = "";
                    if (verfahren.Length > 0 && ko != "0") zusatz.Add(verfahren);
                    if (ausgesetzt)
                    {
                        if (tw.Length > 4 && int.TryParse(tw[4], NumberStyles.Integer, INV, out int zahl) && zahl >= 0)
                            rest = zahl == 1 ? T("noch 1 Neustart") : zahl == 0 ? T("bis zum Einschalten") : Sprache.T("noch {0} Neustarts", zahl);
                        if (rest.Length > 0) zusatz.Add(rest);
                    }
                    // Only the system drive can raise the warning, when it is not encrypted or
                    // suspended. Zeilen writes BitLockerAus into d here, so the flag stays true
                    // after any later call.
                    if (string.Equals(tw[0], d.Systemlaufwerk, StringComparison.OrdinalIgnoreCase) && (ko == "0" || ausgesetzt))
                    {
                        d.BitLockerAus = true;
                        // A non-null blrest marks suspension, as opposed to no encryption, for the
                        // summary text.
                        if (ausgesetzt) blrest = rest;
                    }
                    bl.Add(tw[0] + " " + stand + (zusatz.Count > 0 ? " (" + string.Join(", ", zusatz.ToArray()) + ")" : ""));
                }
            string umfang = bl.Count > 0 ? string.Join(" · ", bl.ToArray()) : (d.Offen.Contains("BitLocker") ? fehlt : T("nicht verfügbar"));
            if (d.BitLockerQuelle == "Explorer" && bl.Count > 0) umfang += " (" + T("ohne Dienst") + ")";
            if (d.SecureBoot.Length > 0) umfang += " · Secure Boot " + T(d.SecureBoot);
            // TPM is called inactive when either the enabled or the activated flag is not "1".
            if (d.Tpm.Length > 0)
            {
                string[] tw = d.Tpm.Split('|');
                umfang += " · TPM " + tw[0] + (tw.Length == 3 && (tw[1] != "1" || tw[2] != "1") ? " " + T("inaktiv") : "");
            }
            if (d.BitLockerAus)
            {
                bstufe = 3;
                merk.Add(new string[] { "3", d.Systemlaufwerk + " " + (blrest != null
                    ? T("BitLocker ausgesetzt") + (blrest.Length > 0 ? ", " + blrest : "") : T("ohne BitLocker-Schutz")) });
            }
            l.Add(new Telefonzeile(15, "BitLocker", umfang, bstufe));

            int estufe = 0, gstufe = 0, dstufe = 0, lstufe = 0;
            string ereignisse;
            // Only when both logs failed is the line unavailable. A single failed log is shown as
            // 0 errors.
            if (d.FehlerSystem < 0 && d.FehlerAnwendung < 0)
                ereignisse = d.Offen.Contains("Ereignisse") ? fehlt : T("nicht verfügbar");
            else
            {
                ereignisse = Sprache.T("{0} Fehler System", Math.Max(0, d.FehlerSystem)) + " · "
                    + Sprache.T("{0} Fehler Anwendung", Math.Max(0, d.FehlerAnwendung));
                if (d.FehlerQuellen.Count > 0) ereignisse += " (" + string.Join(", ", d.FehlerQuellen.ToArray()) + ")";
                // Any crash entry raises level 3. The summary counts distinct entries, not
                // occurrences.
                if (d.Abstuerze.Count > 0) { ereignisse += " · " + T("Abstürze") + ": " + string.Join(", ", d.Abstuerze.ToArray()); estufe = 3; merk.Add(new string[] { "3", d.Abstuerze.Count == 1 ? T("1 Absturz") : Sprache.T("{0} Abstürze", d.Abstuerze.Count) }); }
                ereignisse += " · 24 h";
            }
            l.Add(new Telefonzeile(16, T("Ereignisse"), ereignisse, estufe));

            string geraete = !d.GeraeteGelesen ? fehlt
                : d.Problemgeraete.Count == 0 ? T("keine")
                : string.Join(" · ", d.Problemgeraete.ToArray());
            if (d.GeraeteGelesen && d.Problemgeraete.Count > 0) { gstufe = 4; merk.Add(new string[] { "4", d.Problemgeraete.Count == 1 ? T("1 Problemgerät") : Sprache.T("{0} Problemgeräte", d.Problemgeraete.Count) }); }
            l.Add(new Telefonzeile(17, T("Problemgeräte"), geraete, gstufe));

            string druck;
            if (!d.DruckerGelesen) druck = fehlt;
            else if (d.Drucker.Length == 0) druck = T("kein Standarddrucker");
            else
            {
                druck = T("Standard") + " " + d.Drucker + " → " + T(d.DruckerZustand);
                if (d.DruckerProblem) { dstufe = 3; merk.Add(new string[] { "3", T("Drucker") + " " + T(d.DruckerZustand) }); }
            }
            l.Add(new Telefonzeile(18, T("Drucker"), druck, dstufe));

            string laufwerke;
            if (!d.LaufwerkeGelesen) laufwerke = fehlt;
            else if (d.Laufwerke.Count == 0) laufwerke = T("keine");
            else
            {
                List<string> lt = new List<string>();
                foreach (Netzlaufwerk z in d.Laufwerke)
                    lt.Add(z.Buchstabe + " " + (z.Ok ? "OK" : T("FEHLER") + " (" + z.Pfad + ")"));
                laufwerke = string.Join(" · ", lt.ToArray());
                // Every unreachable drive adds its own level-4 summary entry.
                foreach (Netzlaufwerk z in d.Laufwerke) if (!z.Ok) { lstufe = 4; merk.Add(new string[] { "4", Sprache.T("Laufwerk {0} fehlt", z.Buchstabe) }); }
            }
            l.Add(new Telefonzeile(19, T("Laufwerke"), laufwerke, lstufe));

            string software = (d.Office.Length > 0 ? d.Office + (d.OfficeKanal.Length > 0 ? " (" + d.OfficeKanal + ")" : "") : T("Office nicht gefunden"))
                + " · Teams " + (d.Teams.Length > 0 ? d.Teams : T("nicht gefunden"))
                + " · OneDrive " + (d.OneDrive.Length > 0 ? d.OneDrive : T("nicht gefunden"));
            l.Add(new Telefonzeile(20, "Office/Teams", software, 0));

            // Erst die Fehler, dann die Hinweise.
            List<string> fehler = new List<string>();
            // Errors are listed before hints in the summary, each group in the order it was found.
            foreach (string[] z in merk) if (z[0] == "4") fehler.Add(z[1]);
            foreach (string[] z in merk) if (z[0] == "3") fehler.Add(z[1]);
            int bildstufe = 0;
            // The summary line gets the highest level collected, so one error makes it level 4.
            foreach (string[] z in merk) bildstufe = Math.Max(bildstufe, int.Parse(z[0], INV));
            string auffaellig = fehler.Count > 0 ? string.Join(" · ", fehler.ToArray()) : T("nichts");
            // Names of late collectors are appended so the caller sees which lines may be
            // incomplete.
            if (d.Offen.Count > 0) auffaellig += " · " + T("nicht gelesen") + ": " + string.Join(", ", d.Offen.ToArray());
            // Inserted at index 0 so the summary comes first, with number 0 as in FELDER.
            l.Insert(0, new Telefonzeile(0, T("Auffällig"), auffaellig, bildstufe));
            return l;
        }

        /// <summary>
        /// Builds one "Wird gelesen…" line per FELDER entry, numbered like Zeilen's final lines, so
        /// they can be shown before collection finishes.
        /// </summary>
        public static List<Telefonzeile> Platzhalter()
        {
            List<Telefonzeile> l = new List<Telefonzeile>();
            for (int i = 0; i < FELDER.Length; i++) l.Add(new Telefonzeile(i, T(FELDER[i]), T("Wird gelesen…"), 0));
            return l;
        }

        public static string Kurzstatus(Supportdaten d, List<Telefonzeile> z)
        {
            int rot = 0, gelb = 0;
            foreach (Telefonzeile t in z)
            {
                if (t.Nr == 0) continue;
                if (t.Stufe == 4) rot++; else if (t.Stufe == 3) gelb++;
            }
            string profil = d.Profil.Length > 0 ? d.Profil : "";
            string lage = rot > 0 ? Sprache.T("{0} Fehler", rot) : gelb > 0 ? Sprache.T("{0} Hinweise", gelb) : T("unauffällig");
            return (profil.Length > 0 ? profil + " · " : "") + lage;
        }

        public static string Kopf(Supportdaten d)
        {
            return T("SUPPORT-INFO") + " Win-TorraVo v" + Programm.VersionKurz + "   " + d.Zeit.ToString("g", Sprache.Zahlen);
        }

        /// <summary>Kopf und nummerierte Zeilen als Klartext.</summary>
        public static string Text(Supportdaten d, List<Telefonzeile> z)
        {
            // Field captions are padded to the longest one, giving aligned "nn caption : value"
            // rows.
            int w = 0;
            foreach (Telefonzeile t in z) w = Math.Max(w, t.Feld.Length);
            StringBuilder s = new StringBuilder();
            s.AppendLine(Kopf(d));
            foreach (Telefonzeile t in z)
                s.Append(t.Nr.ToString(INV).PadLeft(2)).Append(' ').Append(t.Feld.PadRight(w)).Append(" : ").AppendLine(t.Wert);
            return s.ToString();
        }

        /// <summary>
        /// The numbered lines come first, then detail sections built only from the collected data.
        /// Sections come out even when empty, except the collection notes, which appear only when
        /// there are late threads or notes.
        /// </summary>
        public static string Volltext(Supportdaten d, List<Telefonzeile> zeilen)
        {
            StringBuilder s = new StringBuilder();
            s.Append(Text(d, zeilen));
            s.AppendLine();
            Abschnitt(s, T("Netzwerkadapter"));
            foreach (Verbindung v in d.Netz)
            {
                s.AppendLine(v.Name + " (" + v.Beschreibung + ")");
                Feld(s, T("Art"), v.Art + (v.Primaer ? ", " + T("primär") : ""));
                Feld(s, "MAC", v.Mac);
                Feld(s, "IPv4", v.Adresse + (v.Maske.Length > 0 ? " / " + v.Maske : "") + " (" + T(v.Dhcp ? "DHCP" : "manuell") + ")");
                Feld(s, T("DHCP-Server"), v.DhcpServer);
                Feld(s, T("Gateway"), v.Gateway);
                Feld(s, "DNS", v.Dns);
                Feld(s, "IPv6", string.Join(", ", v.Ipv6.ToArray()) + (v.Ipv6LinkLocal.Length > 0 ? (v.Ipv6.Count > 0 ? ", " : "") + v.Ipv6LinkLocal : ""));
                if (v.Ssid.Length > 0) Feld(s, "SSID", v.Ssid + (v.Signal >= 0 ? ", " + T("Signal") + " " + v.Signal.ToString(INV) + " %" : "") + (v.Funk.Length > 0 ? ", " + v.Funk : ""));
            }
            Abschnitt(s, T("Tests"));
            foreach (Pruefung p in d.Tests)
                s.AppendLine("  " + p.Name.PadRight(9) + Okfehler(p.Ergebnis).PadRight(8) + p.Ziel + (p.Grund.Length > 0 ? "  (" + T(p.Grund) + ")" : ""));
            Abschnitt(s, "BIOS");
            foreach (string z in d.ModellRoh.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) s.AppendLine("  " + z);
            Abschnitt(s, T("Proxy"));
            Feld(s, "WinHTTP", d.ProxyWinHttp);
            Feld(s, T("Benutzer"), d.ProxyBenutzer);
            Abschnitt(s, T("Ereignisse") + " (24 h)");
            foreach (string z in d.Ereignisliste) s.AppendLine("  " + z);
            Abschnitt(s, T("Problemgeräte"));
            foreach (string z in d.Problemgeraete) s.AppendLine("  " + z);
            foreach (string z in d.Deaktiviert) s.AppendLine("  " + z + " (" + T("deaktiviert") + ")");
            Abschnitt(s, "Touch");
            if (d.Touch.Length > 0) s.AppendLine("  " + d.Touch);
            foreach (string z in d.Digitizer) s.AppendLine("  " + z);
            Abschnitt(s, T("Laufwerke"));
            foreach (Netzlaufwerk l in d.Laufwerke) s.AppendLine("  " + l.Buchstabe + "  " + l.Pfad + "  " + (l.Ok ? "OK" : T("FEHLER")));
            Abschnitt(s, T("Updates") + " (Hotfixes)");
            if (d.KumulativMonat != DateTime.MinValue)
                s.AppendLine("  " + T("kumulatives Update") + ": " + d.KumulativMonat.ToString("yyyy-MM", INV) + "  " + d.KumulativKb
                    + (d.KumulativVorschau ? "  " + T("Vorschau") : "") + (d.KumulativBuild.Length > 0 ? "  " + d.KumulativBuild : "")
                    + (d.KumulativDatum != DateTime.MinValue ? "  " + d.KumulativDatum.ToString("yyyy-MM-dd", INV) : ""));
            foreach (string z in d.Hotfixes) s.AppendLine("  " + z);
            Abschnitt(s, T("Installierte Software"));
            foreach (string z in d.Software) s.AppendLine("  " + z);
            if (d.Hinweise.Count > 0 || d.Offen.Count > 0)
            {
                Abschnitt(s, T("Hinweise zur Erhebung"));
                foreach (string z in d.Offen) s.AppendLine("  " + T("nicht rechtzeitig gelesen") + ": " + z);
                lock (d.Hinweise) foreach (string z in d.Hinweise) s.AppendLine("  " + z);
            }
            return s.ToString();
        }

        /// <summary>
        /// A blank line and then a "== title ==" heading.
        /// </summary>
        private static void Abschnitt(StringBuilder s, string t) { s.AppendLine(); s.AppendLine("== " + t + " =="); }
        /// <summary>
        /// Skips null or empty values, so a detail field only appears when it holds data.
        /// </summary>
        private static void Feld(StringBuilder s, string k, string v) { if (!string.IsNullOrEmpty(v)) s.Append("  ").Append(k.PadRight(12)).Append(": ").AppendLine(v); }

        /// <summary>
        /// Reports are kept under the user's local application data, in a reports subfolder.
        /// </summary>
        public static string Verlaufsordner
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordwerk\\Win-TorraVo"), "reports"); }
        }

        /// <summary>Datei im Verlaufsordner; zusätzlich eine Kopie auf dem Schreibtisch, wenn das erlaubt ist.</summary>
        public static string Speichere(Supportdaten d, List<Telefonzeile> z, Konfig k)
        {
            string text = Volltext(d, z);
            UTF8Encoding utf8 = new UTF8Encoding(false);
            // The base name joins the machine name, with invalid characters replaced, and the
            // date. The history file adds the time, so several reports per day are kept.
            string name = "Support-Info_" + Dateiname(d.Rechner) + "_" + d.Zeit.ToString("yyyy-MM-dd", INV);
            string ordner = Verlaufsordner;
            Directory.CreateDirectory(ordner);
            string erst = Path.Combine(ordner, name + "_" + d.Zeit.ToString("HHmmss", INV) + ".txt");
            File.WriteAllText(erst, text, utf8);
            try
            {
                // Keeps only the last 20 files in ordinal name order. For one machine name this is
                // chronological, so the oldest are deleted first. Failures to delete are ignored.
                List<string> alt = new List<string>(Directory.GetFiles(ordner, "Support-Info_*.txt"));
                alt.Sort(StringComparer.Ordinal);
                for (int i = 0; i < alt.Count - 20; i++)
                {
                    try { File.Delete(alt[i]); }
                    catch { }
                }
            }
            catch { }
            // Without permission for a desktop file, or without a desktop folder, the history path
            // is returned.
            if (!k.TelefonDatei) return erst;
            string tisch = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (tisch.Length == 0 || !Directory.Exists(tisch)) return erst;
            // The desktop copy has no time part, so a second report on the same day overwrites it.
            // The desktop path is returned when it was written.
            string zweit = Path.Combine(tisch, name + ".txt");
            File.WriteAllText(zweit, text, utf8);
            return zweit;
        }

        /// <summary>
        /// These three return the configured lists only when the connection-profile feature is
        /// allowed, else the shared empty array.
        /// </summary>
        private static string[] BueroNetze(Konfig k) { return k.Darf("verbindungsprofil") ? k.BueroNetze : KEINE; }
        private static string[] BueroWlans(Konfig k) { return k.Darf("verbindungsprofil") ? k.BueroSsids : KEINE; }
        private static string[] VpnNetze(Konfig k) { return k.Darf("verbindungsprofil") ? k.VpnNetze : KEINE; }
        /// <summary>
        /// Each character not allowed in file names is replaced with "_", so the machine name can
        /// serve as a file name.
        /// </summary>
        private static string Dateiname(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>Schreibt die Angaben als JSON-Datei je Rechner in den Inventarpfad.</summary>
        public static void InventarSchreiben(Konfig k, Geraetedaten g)
        {
            // Does nothing when no inventory path is set or inventory is not allowed. Otherwise it
            // runs a full Sammle, so it can take up to ZEITGRENZE_MS.
            if (k.InventarPfad.Length == 0 || !k.Darf("inventar")) return;
            try
            {
                Supportdaten d = Sammle(k, g);
                List<Telefonzeile> z = Zeilen(d, k, false);
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["host"] = d.Rechner;
                o["user"] = d.Anmeldename;
                o["upn"] = d.Upn;
                // The time is written as UTC in ISO form with a Z suffix, independent of locale.
                o["time"] = d.Zeit.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", INV);
                o["version"] = Programm.Version;
                o["serial"] = d.Serie;
                o["model"] = d.Modell;
                o["profile"] = d.Profil;
                List<object> zl = new List<object>();
                foreach (Telefonzeile t in z)
                {
                    Dictionary<string, object> e = new Dictionary<string, object>();
                    e["nr"] = t.Nr;
                    e["field"] = t.Feld;
                    e["value"] = t.Wert;
                    e["level"] = t.Stufe;
                    zl.Add(e);
                }
                o["lines"] = zl;
                // Environment variables in the configured path are expanded, and the folder is
                // created if needed. One file per machine name is overwritten on every run.
                string ziel = Environment.ExpandEnvironmentVariables(k.InventarPfad);
                Directory.CreateDirectory(ziel);
                File.WriteAllText(Path.Combine(ziel, Dateiname(d.Rechner) + ".json"),
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(o),
                    new UTF8Encoding(false));
                Protokoll.Info("Inventar geschrieben: " + ziel);
            }
            catch (Exception ex) { Protokoll.Warn("Inventar: " + ex.Message); }
        }
    }
}
