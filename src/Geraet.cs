/*
 * Gathers a description of the local Windows machine in two stages and offers a few live queries
 * alongside. Schnell builds a Geraetedaten object from the registry and the environment alone.
 * Langsam later adds what only WMI supplies, such as the serial number and core count, and then
 * marks the object complete. Both stages pass the raw baseboard and system fields in Roh through
 * Benenne, which asks Modellnamen for a display name and otherwise falls back to the raw
 * manufacturer and product values. Betriebszeit, NeustartAusstehend and Laufwerke do not depend on
 * either stage and can be called at any time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinTorravo
{
    /// <summary>
    /// String fields start as "" rather than null, so callers can test Length without a null check.
    /// </summary>
    public class Geraetedaten
    {
        public string Rechnername = "", Hersteller = "", Modell = "", Seriennummer = "";
        public string Domaene = "", Beitritt = "", Benutzer = "", Cpu = "";
        public string Betriebssystem = "", Build = "";
        public int Kerne; public long RamGesamt;
        /// <summary>
        /// Vollstaendig is set to true only at the end of Geraet.Langsam, and it is set even when
        /// the WMI queries there failed.
        /// </summary>
        public bool EntraBeigetreten, DomaeneBeigetreten, Vollstaendig;

        // Gebildeter Anzeigename; leer, wenn keiner gebildet werden konnte.
        public string Anzeige = "";

        // --- Microsoft Entra ID / Intune ----------------------------------------------
        // Aus der Registry (JoinInfo / TenantInfo) — kein WMI und keine Internetverbindung
        // nötig. Nur beim Entra-Beitritt gefüllt, sonst bleiben die Werte leer bzw.
        // EntraSync steht auf DateTime.MinValue.
        public string EntraMandant = "", EntraMandantId = "";
        public string EntraBenutzer = "";
        public DateTime EntraSync = DateTime.MinValue;

        /// <summary>
        /// Passes the current Roh dictionary to Modellnamen.Rohtext on every read, so the text
        /// reflects whatever Roh holds at that moment.
        /// </summary>
        public string Rohtext { get { return Modellnamen.Rohtext(Roh); } }

        public string HerstellerModell
        {
            get
            {
                // Gebildeter Anzeigename, soweit vorhanden.
                if (Anzeige.Length > 0) return Anzeige;
                // Bezeichnung, bei der der Hersteller bereits im Modell steht, nicht doppelt
                // voranstellen (z. B. Hersteller "HP", Modell "HP EliteBook 850 G7" →
                // nur das Modell), sonst "Hersteller Modell".
                string h = Hersteller, m = Modell;
                if (m.Length > 0 && h.Length > 0 && m.StartsWith(h, StringComparison.OrdinalIgnoreCase))
                    return m;
                // Trim removes the joining space when one part is empty, e.g. an empty
                // manufacturer and model "X1" give "X1".
                return (h + " " + m).Trim();
            }
        }

        // Rohdaten zur Modellbildung (Modellnamen.FELDER) — case-insensitiv, damit der
        // Nachschlag auch greift wenn das Gerät die Felder anders schreibt.
        public Dictionary<string, string> Roh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Free and total space of one drive in bytes, as reported by DriveInfo.
    /// </summary>
    public class Laufwerk
    {
        public string Name = "";
        public long Frei, Gesamt;
        /// <summary>
        /// Integer division truncates: 50 free of 200 gives 25, and 1 of 3 gives 33. A zero or
        /// negative total yields 0 instead of dividing by zero.
        /// </summary>
        public int ProzentFrei { get { return Gesamt <= 0 ? 0 : (int)(Frei * 100 / Gesamt); } }
    }

    internal static class Geraet
    {
        // InvariantCulture, damit Zahlen unabhängig von der Ländereinstellung umgewandelt werden.
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        #region Registry

        /// <summary>
        /// A missing key, a missing value or any exception yields "", so callers never receive
        /// null.
        /// </summary>
        static string Reg(RegistryKey wurzel, string pfad, string name)
        {
            try
            {
                using (RegistryKey k = wurzel.OpenSubKey(pfad))
                {
                    if (k == null) return "";
                    object v = k.GetValue(name);
                    return v == null ? "" : Convert.ToString(v, INV).Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Only values stored as a 32-bit integer (DWORD) are returned; other value types, missing
        /// entries and errors give 0.
        /// </summary>
        static int RegZahl(RegistryKey wurzel, string pfad, string name)
        {
            try
            {
                using (RegistryKey k = wurzel.OpenSubKey(pfad))
                {
                    if (k == null) return 0;
                    object v = k.GetValue(name);
                    return (v is int) ? (int)v : 0;
                }
            }
            catch { return 0; }
        }
        #endregion

        #region Erstanzeige

        /// <summary>
        /// First stage, using only the registry and the environment, with no WMI query.
        /// </summary>
        public static Geraetedaten Schnell()
        {
            Geraetedaten d = new Geraetedaten();
            d.Rechnername = Environment.MachineName;
            // If WindowsIdentity throws, the plain user name from Environment is used instead.
            try { d.Benutzer = WindowsIdentity.GetCurrent().Name; } catch { d.Benutzer = Environment.UserName; }

            // Baseboard-Felder rein aus der Registry.
            foreach (string feld in Modellnamen.FELDER)
                d.Roh[feld] = Saeubere(Reg(Registry.LocalMachine,
                    @"HARDWARE\DESCRIPTION\System\BIOS", feld));
            // Names the device from the registry fields only; Langsam calls Benenne again once WMI
            // has filled gaps.
            Benenne(d);

            d.Cpu = CpuName(Reg(Registry.LocalMachine,
                @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));

            long frei, gesamt;
            // Only the total from Win32.Speicher is kept; the free value is discarded here.
            Win32.Speicher(out frei, out gesamt);
            d.RamGesamt = gesamt;

            const string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string produkt = Reg(Registry.LocalMachine, cv, "ProductName");
            string version = Reg(Registry.LocalMachine, cv, "DisplayVersion");
            // ReleaseId is the fallback when DisplayVersion is absent.
            if (version.Length == 0) version = Reg(Registry.LocalMachine, cv, "ReleaseId");
            string build = Reg(Registry.LocalMachine, cv, "CurrentBuildNumber");
            int ubr = RegZahl(Registry.LocalMachine, cv, "UBR");

            // ProductName meldet auch unter Windows 11 noch "Windows 10".
            int b; int.TryParse(build, NumberStyles.Integer, INV, out b);
            // An unparsable build leaves b at 0, so no rename happens. With build 22631, "Windows
            // 10 Pro" becomes "Windows 11 Pro", because Substring(10) keeps everything after the
            // ten characters of "Windows 10".
            if (b >= 22000 && produkt.StartsWith("Windows 10", StringComparison.Ordinal))
                produkt = "Windows 11" + produkt.Substring(10);

            d.Betriebssystem = (produkt + " " + version).Trim();
            // Build "22631" with UBR 4037 gives "22631.4037"; with UBR 0 or a missing UBR it stays
            // "22631".
            d.Build = build + (ubr > 0 ? "." + ubr.ToString(INV) : "");

            try { d.Domaene = IPGlobalProperties.GetIPGlobalProperties().DomainName ?? ""; }
            catch { }
            // This is a preliminary value; Langsam overwrites both the domain and the flag from
            // PartOfDomain.
            d.DomaeneBeigetreten = d.Domaene.Length > 0;

            try
            {
                using (RegistryKey info = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo"))
                {
                    // A JoinInfo key with at least one subkey is treated as an Entra join.
                    d.EntraBeigetreten = info != null && info.SubKeyCount > 0;
                    if (d.EntraBeigetreten)
                    {
                        // Only the first subkey that opens is read, because the loop breaks after
                        // it.
                        foreach (string id in info.GetSubKeyNames())
                        using (RegistryKey k = info.OpenSubKey(id))
                        {
                            if (k == null) continue;
                            d.EntraMandantId  = Convert.ToString(k.GetValue("TenantId") ?? "", INV);
                            d.EntraBenutzer   = Convert.ToString(k.GetValue("UserEmail") ?? "", INV);
                            var sync = k.GetValue("LastSyncTime");      // Unix-Sekunden (UTC)
                            // LastSyncTime is taken as seconds after the Unix epoch in UTC and
                            // then converted to local time, so 3600 means one hour after the
                            // epoch. An unconvertible value leaves EntraSync at DateTime.MinValue.
                            try { if (sync != null)
                                d.EntraSync = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                                    .AddSeconds(Convert.ToInt64(sync, INV)).ToLocalTime();
                            } catch { }
                            break;
                        }
                        // The tenant's display name lives under a TenantInfo subkey named after
                        // the tenant id, so it is looked up only once an id is known.
                        if (d.EntraMandantId.Length > 0)
                            d.EntraMandant = Reg(Registry.LocalMachine,
                                @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\TenantInfo\" + d.EntraMandantId,
                                "DisplayName");
                    }
                }
            }
            catch { }

            // Based on the preliminary flags; Langsam recomputes it after correcting
            // DomaeneBeigetreten.
            d.Beitritt = Beitrittstext(d);
            return d;
        }

        static string Beitrittstext(Geraetedaten d)
        {
            // The combined case is tested first. With neither flag set, the text is the workgroup
            // label.
            if (d.DomaeneBeigetreten && d.EntraBeigetreten) return "Hybrid (Domäne und Entra ID)";
            if (d.DomaeneBeigetreten) return "Domäne";
            if (d.EntraBeigetreten) return "Entra ID";
            return "Arbeitsgruppe";
        }
        #endregion

        #region WMI

        /// <summary>
        /// Second stage, to be run on an object from Schnell. Each query waits up to 15 seconds.
        /// Any exception stops the remaining queries and is logged as a warning, yet Beitritt and
        /// Vollstaendig are still set afterwards.
        /// </summary>
        public static void Langsam(Geraetedaten d)
        {
            try
            {
                EnumerationOptions opt = new EnumerationOptions();
                opt.Timeout = TimeSpan.FromSeconds(15);
                opt.ReturnImmediately = false;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT Manufacturer, Model, Domain, PartOfDomain, Workgroup FROM Win32_ComputerSystem", opt))
                foreach (ManagementObject o in s.Get())
                {
                    // Ergaenze fills only missing or empty fields, so values already read from the
                    // registry take precedence over WMI.
                    Ergaenze(d, "SystemManufacturer", Saeubere(Text(o, "Manufacturer")));
                    Ergaenze(d, "SystemProductName", Saeubere(Text(o, "Model")));

                    object pod = o["PartOfDomain"];
                    // Only a genuine boolean true counts as domain membership; otherwise Domaene
                    // receives the workgroup name.
                    bool mitDomaene = (pod is bool) && (bool)pod;
                    d.DomaeneBeigetreten = mitDomaene;
                    d.Domaene = mitDomaene ? Text(o, "Domain") : Text(o, "Workgroup");
                    // Only the first returned instance is read.
                    break;
                }

                // Produktversion — bei manchen Geräten die einzige Spur des Modells.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT Version FROM Win32_ComputerSystemProduct", opt))
                foreach (ManagementObject o in s.Get())
                {
                    Ergaenze(d, "SystemVersion", Saeubere(Text(o, "Version")));
                    break;
                }
                // Renames the device now that SystemVersion may have been added to Roh.
                Benenne(d);

                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT SerialNumber FROM Win32_BIOS", opt))
                foreach (ManagementObject o in s.Get())
                {
                    d.Seriennummer = Saeubere(Text(o, "SerialNumber"));
                    break;
                }

                // Kerne über alle Prozessoren.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT NumberOfCores, Name FROM Win32_Processor", opt))
                foreach (ManagementObject o in s.Get())
                {
                    object kerne = o["NumberOfCores"];
                    // Core counts are summed over every processor, so two processors reporting 8
                    // each give 16. The WMI name is used only when the registry gave no CPU name.
                    if (kerne != null) d.Kerne += Convert.ToInt32(kerne, INV);
                    if (d.Cpu.Length == 0) d.Cpu = CpuName(Text(o, "Name"));
                }
            }
            catch (Exception ex) { Protokoll.Warn("WMI: " + ex.Message); }

            d.Beitritt = Beitrittstext(d);
            d.Vollstaendig = true;
        }

        static void Ergaenze(Geraetedaten d, string feld, string wert)
        {
            // Empty values are ignored, and so is any field that already holds a non-empty value.
            string vorhanden; if (wert.Length == 0
                || (d.Roh.TryGetValue(feld, out vorhanden) && !string.IsNullOrEmpty(vorhanden))) return;
            // Roh is replaced by a new case-insensitive copy instead of being changed in place, so
            // any reference taken to the previous dictionary keeps its old contents.
            Dictionary<string, string> r = new Dictionary<string, string>(d.Roh, StringComparer.OrdinalIgnoreCase);
            r[feld] = wert;
            d.Roh = r;
        }

        static void Benenne(Geraetedaten d)
        {
            string h; d.Roh.TryGetValue("SystemManufacturer", out h);
            string m; d.Roh.TryGetValue("SystemProductName", out m);
            string hersteller = h ?? "", modell = m ?? "";
            string anzeige = "";
            try
            {
                // The result from Modellnamen is used only if it has a display name. If it has
                // none, or Bilde throws, the raw manufacturer and product stay in place and
                // Anzeige becomes "".
                Modellnamen.Ergebnis e = Modellnamen.Bilde(d.Roh);
                if (e.Anzeige.Length > 0)
                {
                    hersteller = e.Hersteller; modell = e.Modell; anzeige = e.Anzeige;
                }
            }
            catch (Exception ex) { Protokoll.Warn("Modellnamen: " + ex.Message); }
            // All three fields are assigned together, so Hersteller and Modell always match the
            // current Anzeige.
            d.Hersteller = hersteller; d.Modell = modell; d.Anzeige = anzeige;
        }

        // Lesbare Prozessorbezeichnung ("AMD Ryzen 7 PRO 4750G with Radeon Graphics").
        static string CpuName(string s)
        {
            // Worked trace: "Vendor(R) Model(TM) X1 CPU @ 2.40GHz" loses the marks, giving "Vendor
            // Model X1 CPU @ 2.40GHz". Then " CPU" is removed, then " @ 2.40GHz", and the result
            // is "Vendor Model X1".
            s = Regex.Replace(s ?? "", @"\((R|TM|tm|r)\)", "");
            s = Regex.Replace(s, @"\s+CPU\b", "");
            s = Regex.Replace(s, @"\s*@\s*[\d.,]+\s*GHz", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns "" for a null property and also when reading the property throws.
        /// </summary>
        static string Text(ManagementObject m, string name)
        {
            try
            {
                object v = m[name];
                return v == null ? "" : Convert.ToString(v, INV).Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Placeholder texts are compared in lower case and become "", e.g. " Default String "
        /// gives "". Any real value keeps its original casing, only trimmed.
        /// </summary>
        static string Saeubere(string s)
        {
            s = (s ?? "").Trim();
            string b = s.ToLowerInvariant();
            if (b.Length == 0 || b.Contains("to be filled") || b == "system manufacturer"
                || b == "system product name" || b == "default string" || b == "none"
                || b == "o.e.m." || b == "oem")
                return "";
            return s;
        }
        #endregion

        #region Betriebszeit, Neustart, Laufwerke

        /// <summary>
        /// Uptime is the millisecond count from Win32.GetTickCount64; if the call throws, the
        /// result is zero.
        /// </summary>
        public static TimeSpan Betriebszeit()
        {
            try { return TimeSpan.FromMilliseconds(Win32.GetTickCount64()); }
            catch { return TimeSpan.Zero; }
        }

        /// <summary>
        /// Each check runs in turn and the first match returns true. A PendingFileRenameOperations
        /// value counts only as a multi-string with at least one entry, and any exception gives
        /// false.
        /// </summary>
        public static bool NeustartAusstehend()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    if (k != null) return true;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                    if (k != null) return true;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager"))
                    if (k != null)
                    {
                        object v = k.GetValue("PendingFileRenameOperations");
                        if (v is string[] && ((string[])v).Length > 0) return true;
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The output keeps the input order. Drives that are not ready, or whose query throws, are
        /// left out without an error.
        /// </summary>
        public static List<Laufwerk> Laufwerke(string[] namen)
        {
            List<Laufwerk> liste = new List<Laufwerk>();
            foreach (string n in namen)
                try
                {
                    // DriveInfo receives the root form, so "C:" becomes "C:\", while Name stores
                    // it without the trailing backslash, so "C:\" is listed as "C:".
                    string ziel = n.EndsWith("\\") ? n : n + "\\";
                    DriveInfo di = new DriveInfo(ziel);
                    if (!di.IsReady) continue;
                    Laufwerk l = new Laufwerk();
                    l.Name = n.TrimEnd('\\');
                    l.Frei = di.AvailableFreeSpace;
                    l.Gesamt = di.TotalSize;
                    liste.Add(l);
                }
                catch { }
            return liste;
        }
        #endregion
    }
}
