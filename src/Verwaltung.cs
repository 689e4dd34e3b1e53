/*
 * Detects whether the device is managed by Intune or the Configuration Manager client and starts
 * their synchronisation, reporting success as an empty string and failure as an error text rather
 * than throwing. Intune registrations are found by scanning enrollment subkeys in the local
 * machine registry. That list feeds both the system-context sync, which runs one scheduled task
 * per registration through the late-bound Aufgabe helper, and the status reader, which merges the
 * timestamps of all registrations. A user-context sync opens the management extension's protocol
 * handler, and a session sync drives the MDM session API by reflection when its type resolves.
 * Configuration Manager schedules are looked up in a key table and triggered over WMI, and
 * gpupdate runs as a child process whose output is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace WinTorravo
{
    /// <summary>
    /// Geräteverwaltung: Richtlinien erzwingen, Intune- und
    /// Configuration-Manager-Zeitpläne starten.
    /// </summary>
    public static class Verwaltung
    {
        /// <summary>
        /// Aggregated sync state across all Intune registrations, filled by IntuneStand. Each
        /// timestamp stays DateTime.MinValue when no registration supplied a parseable value.
        /// </summary>
        public class Intunestand
        {
            /// <summary>
            /// Set as soon as any registration has a ConnInfo key, even if none of its timestamps
            /// parse.
            /// </summary>
            public bool Vorhanden;
            public DateTime Zugriff = DateTime.MinValue;
            public DateTime Erfolg = DateTime.MinValue;
            public DateTime Fehler = DateTime.MinValue;
            /// <summary>
            /// Upn and Kennung come from the registration with the newest access time, so they can
            /// belong to a different registration than the one that supplied Erfolg or Fehler.
            /// </summary>
            public string Upn = "";
            public string Kennung = "";
            /// <summary>Die zuletzt erfolgreiche Synchronisierung liegt nach
            /// dem letzten Fehler.</summary>
            public bool ZuletztErfolgreich
            { get { return Erfolg != DateTime.MinValue && Erfolg >= Fehler; } }
        }

        /// <summary>Registrierungen des Geräts bei Intune.</summary>
        public static List<string> IntuneRegistrierungen()
        {
            // On a registry error the problem is logged and whatever was collected so far is
            // returned, so callers get a possibly empty list rather than an exception.
            List<string> regs = new List<string>();
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Enrollments"))
                {
                    // A missing Enrollments key means no registrations, so the empty list is
                    // returned.
                    if (k == null) return regs;
                    foreach (string name in k.GetSubKeyNames())
                    {
                        Guid g;
                        // Only subkeys whose names parse as GUIDs are considered; other entries
                        // under Enrollments are skipped.
                        if (!Guid.TryParse(name, out g)) continue;
                        // The subkey is disposed in the finally block, which also runs when
                        // continue leaves the loop body early.
                        RegistryKey r = k.OpenSubKey(name);
                        try
                        {
                            if (r == null) continue;
                            // Nur echte Intune-Registrierungen (keine EntDM)
                            string anbieter = Convert.ToString(
                                r.GetValue("ProviderID") ?? "");
                            object zustand = r.GetValue("EnrollmentState");
                            // A registration counts only if ProviderID equals exactly MS DM Server
                            // and EnrollmentState is stored as an integer equal to 1; a state
                            // stored as a string or any other type fails the is-check.
                            if (anbieter == "MS DM Server" &&
                                zustand is int && (int)zustand == 1)
                                regs.Add(name);
                        }
                        finally { if (r != null) r.Dispose(); }
                    }
                }
            }
            catch (Exception ex) { Protokoll.Warn("Intune erkennen: " + ex.Message); }
            return regs;
        }

        /// <summary>Ist das Gerät bei Intune registriert?</summary>
        public static bool IntuneVorhanden()
        {
            // Rescans the registry on every call, because nothing is cached.
            return IntuneRegistrierungen().Count > 0;
        }

        /// <summary>Wurde die Intune-Verwaltungserweiterung (IME) installiert?</summary>
        public static bool ImeVorhanden()
        {
            try
            {
                // The presence of the intunemanagementextension key under HKCR is taken to mean
                // the extension is installed; any registry error reads as not installed.
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(
                    "intunemanagementextension"))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>Synchronisierung der installierten Intune-Anwendungen (IME).
        /// Läuft im Benutzerkontext unter dessen Rechten.</summary>
        public static string IntuneSyncBenutzer()
        {
            // Returns an empty string both when the extension is absent and when the launch
            // succeeded.
            if (!ImeVorhanden())
                return "";
            try
            {
                // The URI is opened through the shell, which hands it to the registered protocol
                // handler. The returned Process, which may be null, is disposed at once without
                // waiting for it.
                ProcessStartInfo psi = new ProcessStartInfo(
                    "intunemanagementextension://syncapp");
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Die offizielle Schnittstelle ist ab Windows 11 in der Win32-
        /// API enthalten; auf Windows 10 und in Arbeitsumgebungen nicht.</summary>
        private static Type mdmTyp;
        /// <summary>
        /// Guards a one-time lookup: after the first read of MdmApiDa the result is fixed for the
        /// lifetime of the process, including a failed lookup.
        /// </summary>
        private static bool mdmGesucht;
        public static bool MdmApiDa
        {
            get
            {
                if (!mdmGesucht)
                {
                    mdmGesucht = true;
                    try
                    {
                        // Resolves the WinRT type by its assembly-qualified name with throwOnError
                        // false, so an absent type yields null rather than an exception.
                        mdmTyp = Type.GetType(
                            "Windows.Management.MdmSessionManager, "
                            + "Windows.Management, ContentType=WindowsRuntime", false);
                    }
                    catch { mdmTyp = null; }
                }
                return mdmTyp != null;
            }
        }

        /// <summary>
        /// Starts an MDM session via reflection and polls its State once per second until it
        /// reports Completed or warteMs has elapsed, and returns an empty string in both cases. The
        /// last observed state is left in zustand. Example: warteMs 5000 gives about five or six
        /// polls before the loop stops, while zero or a negative value gives exactly one.
        /// </summary>
        public static string IntuneSyncSitzung(int warteMs, out string zustand)
        {
            zustand = "";
            if (!MdmApiDa)
                return "MDM-Schnittstelle nicht verfügbar";
            try
            {
                // TryCreateSession is static, hence the null target; a null session is reported as
                // no enrollment.
                object sitzung = mdmTyp.GetMethod("TryCreateSession", Type.EmptyTypes)
                    .Invoke(null, null);
                if (sitzung == null)
                    return "Keine Intune-Registrierung gefunden";
                Type t = sitzung.GetType();
                // The returned async operation is not awaited, so progress is observed only
                // through the State property below.
                t.GetMethod("StartAsync", Type.EmptyTypes).Invoke(sitzung, null);
                System.Reflection.PropertyInfo zustandProp = t.GetProperty("State");
                DateTime ende = DateTime.UtcNow.AddMilliseconds(warteMs);
                while (true)
                {
                    // State is converted with the invariant culture so that its name can be
                    // compared with the literal Completed.
                    zustand = Convert.ToString(
                        zustandProp.GetValue(sitzung, null),
                        CultureInfo.InvariantCulture);
                    if (zustand == "Completed" || DateTime.UtcNow > ende) break;
                    System.Threading.Thread.Sleep(1000);
                }
                return "";
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown inside the invoked member, so the inner
                // message is the meaningful one.
                return ex.InnerException != null ? ex.InnerException.Message
                    : ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Synchronisierung unter den Rechten des Systemkontos: die
        /// aufgezeichnete Intune-Aufgabe im Namen der Registrierung (die von
        /// einem gewöhnlichen Benutzerkonto aus nicht gestartet werden darf).</summary>
        public static string IntuneSyncSystem()
        {
            List<string> regs = IntuneRegistrierungen();
            if (regs.Count == 0)
                return "Keine Intune-Registrierung gefunden";
            int gestartet = 0;
            string letzter = "";
            foreach (string reg in regs)
            {
                // Each registration has its own task folder named after its GUID, and the
                // PushLaunch task in that folder is run through the Task Scheduler.
                string f = Aufgabe.Starte(@"\Microsoft\Windows\EnterpriseMgmt\" + reg,
                    "PushLaunch");
                if (f.Length == 0) gestartet++;
                else letzter = f;
            }
            // Counts as success if at least one task started; otherwise the last error text is
            // returned. Example: with two registrations where one start fails and the other
            // succeeds, the result is an empty string.
            return gestartet > 0 ? "" : (letzter.Length > 0 ? letzter
                : "Aufgabe PushLaunch nicht gefunden");
        }

        /// <summary>Letzter Synchronisierungsstand aus den Intune-Registrierungen.</summary>
        public static Intunestand IntuneStand()
        {
            // All timestamps start at MinValue, so the first parsed value from any registration
            // replaces them.
            Intunestand s = new Intunestand();
            try
            {
                foreach (string reg in IntuneRegistrierungen())
                {
                    string upn = "";
                    // A missing or unreadable UPN only leaves the name empty; the registration is
                    // still evaluated.
                    try
                    {
                        using (RegistryKey e = Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\Enrollments\" + reg))
                            if (e != null) upn = Convert.ToString(e.GetValue("UPN") ?? "");
                    }
                    catch { }
                    // The sync timestamps live under the OMADM account with the same registration
                    // GUID; registrations without this key are skipped.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Provisioning\OMADM\Accounts\"
                        + reg + @"\Protected\ConnInfo"))
                    {
                        if (k == null) continue;
                        s.Vorhanden = true;
                        // Stand: das jüngste Ereignis dieser Registrierung
                        DateTime acc = Zeit(k.GetValue("ServerLastAccessTime"));
                        DateTime ok = Zeit(k.GetValue("ServerLastSuccessTime"));
                        DateTime nok = Zeit(k.GetValue("ServerLastFailureTime"));
                        // The three timestamps are maximised independently. Example: registration
                        // A with access 10:00 and success 09:00, plus registration B with access
                        // 08:00 and failure 09:30, gives Zugriff 10:00 with A's UPN, Erfolg 09:00
                        // and Fehler 09:30, so ZuletztErfolgreich is false.
                        if (acc > s.Zugriff)
                        {
                            s.Zugriff = acc; s.Kennung = reg; s.Upn = upn;
                        }
                        if (ok > s.Erfolg) s.Erfolg = ok;
                        if (nok > s.Fehler) s.Fehler = nok;
                    }
                }
            }
            catch (Exception ex) { Protokoll.Warn("Intune-Stand: " + ex.Message); }
            return s;
        }

        /// <summary>
        /// Accepts only the exact compact pattern of year, month and day, a literal T, then hour,
        /// minute and second and a trailing literal Z. AssumeUniversal reads the value as UTC, and
        /// without AdjustToUniversal the result comes back converted to local time.
        /// </summary>
        private static DateTime Zeit(object wert)
        {
            string s = Convert.ToString(wert ?? "");
            DateTime d;
            if (DateTime.TryParseExact(s, "yyyyMMdd'T'HHmmss'Z'",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d))
                return d;
            // Null, non-string or differently formatted values all become MinValue, which never
            // wins the maximum comparisons in IntuneStand.
            return DateTime.MinValue;
        }

        // --- Configuration Manager ---------------------------------------

        /// <summary>Zeitpläne des Configuration-Manager-Clients.</summary>
        public static readonly string[,] MECM = {
            { "MachinePolicy", "{00000000-0000-0000-0000-000000000021}",
              "Computerrichtlinie" },
            { "MachinePolicyEval", "{00000000-0000-0000-0000-000000000022}",
              "Richtlinie auswerten" },
            { "UserPolicy", "{00000000-0000-0000-0000-000000000026}",
              "Benutzerrichtlinie" },
            { "UserPolicyEval", "{00000000-0000-0000-0000-000000000027}",
              "Benutzerrichtlinie auswerten" },
            { "HardwareInventory", "{00000000-0000-0000-0000-000000000001}",
              "Hardwareinventur" },
            { "SoftwareInventory", "{00000000-0000-0000-0000-000000000002}",
              "Softwareinventur" },
            { "Discovery", "{00000000-0000-0000-0000-000000000003}",
              "Discovery" },
            { "SoftwareMetering", "{00000000-0000-0000-0000-000000000031}",
              "Software-Messung" },
            { "SourceListUpdate", "{00000000-0000-0000-0000-000000000032}",
              "Installationsquellen" },
            { "UpdateEval", "{00000000-0000-0000-0000-000000000108}",
              "Updates auswerten" },
            { "UpdateScan", "{00000000-0000-0000-0000-000000000113}",
              "Update-Scan" },
            { "AppDeploymentEval", "{00000000-0000-0000-0000-000000000121}",
              "App-Bewertung" }
        };

        /// <summary>
        /// Searches the first column of MECM (key, schedule ID passed to TriggerSchedule, display
        /// label) linearly, ignoring case, and returns the row index or -1. Example: updatescan
        /// matches row 10.
        /// </summary>
        public static int MecmIndex(string schluessel)
        {
            for (int i = 0; i < MECM.GetLength(0); i++)
                if (string.Equals(MECM[i, 0], schluessel,
                        StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Ist der Configuration-Manager-Client installiert?</summary>
        public static bool MecmVorhanden()
        {
            try
            {
                // Checks only that the CcmExec service key exists; whether the service is running
                // is not examined.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\CcmExec"))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unknown keys are rejected before any WMI work. Otherwise the method connects to the
        /// local root\ccm namespace and calls the static SMS_Client.TriggerSchedule with the
        /// schedule ID from the matching row.
        /// </summary>
        public static string MecmAusloesen(string schluessel)
        {
            int idx = MecmIndex(schluessel);
            if (idx < 0) return "Unbekannter Zeitplan: " + schluessel;
            try
            {
                System.Management.ManagementScope scope =
                    new System.Management.ManagementScope(@"\\.\root\ccm");
                // Sets a 20-second timeout on the connection options used for the WMI operations.
                scope.Options.Timeout = TimeSpan.FromSeconds(20);
                scope.Connect();
                using (System.Management.ManagementClass cls =
                    new System.Management.ManagementClass(scope,
                        new System.Management.ManagementPath("SMS_Client"), null))
                using (System.Management.ManagementBaseObject p =
                    cls.GetMethodParameters("TriggerSchedule"))
                {
                    p["sScheduleID"] = MECM[idx, 1];
                    // The output parameters are disposed unread, so success is inferred only from
                    // the absence of an exception.
                    using (cls.InvokeMethod("TriggerSchedule", p, null)) { }
                }
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        // --- Gruppenrichtlinie -------------------------------------------

        public static string Gpupdate(bool computer, bool erzwingen)
        {
            try
            {
                // Runs gpupdate from the system folder for either the computer or the user target,
                // optionally with /force. The tool itself is given 120 seconds through /wait, and
                // the process 180 seconds overall. Example: computer true and erzwingen false
                // yield the arguments /target:computer /wait:120.
                string exe = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "gpupdate.exe");
                ProcessStartInfo psi = new ProcessStartInfo(exe,
                    "/target:" + (computer ? "computer" : "user")
                    + (erzwingen ? " /force" : "") + " /wait:120");
                // Shell execute must be off for output redirection to work.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting, so these calls return only
                    // once the process closes its output.
                    string aus = p.StandardOutput.ReadToEnd();
                    string fehl = p.StandardError.ReadToEnd();
                    // On timeout the process is killed and any failure to kill is ignored; the
                    // exit code is not read on this path.
                    if (!p.WaitForExit(180000))
                    {
                        try { p.Kill(); } catch { }
                        return "gpupdate antwortet nicht (3 Minuten)";
                    }
                    Protokoll.Einzelheit("gpupdate " + (computer ? "computer" : "user")
                        + " -> " + p.ExitCode + ": " + aus.Trim() + " " + fehl.Trim());
                    // A non-zero exit code reports the error stream text, or standard output when
                    // the error stream is empty.
                    return p.ExitCode == 0 ? "" :
                        "gpupdate: Exitcode " + p.ExitCode + " "
                        + (fehl.Trim().Length > 0 ? fehl.Trim() : aus.Trim());
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// <summary>Vorhandene Aufgaben der Aufgabenplanung unter den Rechten des
    /// Systemkontos ausführen. Die Schnittstelle wird zur Laufzeit angebunden,
    /// damit keine COM-Einbettung nötig ist.</summary>
    internal static class Aufgabe
    {
        /// <summary>
        /// Runs the named task in the given Task Scheduler folder through late-bound COM. Connect
        /// is called with all four arguments missing, which targets the local machine as the
        /// current user, followed by GetFolder, GetTask and Run without parameters. Returns an
        /// empty string on success and an error text otherwise.
        /// </summary>
        public static string Starte(string ordner, string name)
        {
            object svc = null, fld = null, aufg = null;
            try
            {
                Type t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return "Aufgabenplanung nicht verfügbar";
                svc = Activator.CreateInstance(t);
                t.InvokeMember("Connect", System.Reflection.BindingFlags.InvokeMethod,
                    null, svc, new object[] { Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing });
                fld = t.InvokeMember("GetFolder",
                    System.Reflection.BindingFlags.InvokeMethod, null, svc,
                    new object[] { ordner });
                aufg = fld.GetType().InvokeMember("GetTask",
                    System.Reflection.BindingFlags.InvokeMethod, null, fld,
                    new object[] { name });
                aufg.GetType().InvokeMember("Run",
                    System.Reflection.BindingFlags.InvokeMethod, null, aufg,
                    new object[] { Type.Missing });
                return "";
            }
            catch (Exception ex)
            {
                // Late-bound calls wrap COM errors, so the inner exception's message is preferred
                // when present.
                return "Aufgabe " + name + ": " + (ex.InnerException ?? ex).Message;
            }
            finally
            {
                // COM objects are released in reverse order of acquisition whether or not a call
                // failed; objects that were never obtained stay null and are skipped.
                if (aufg != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(aufg);
                if (fld != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fld);
                if (svc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(svc);
            }
        }
    }
}
