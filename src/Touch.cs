/*
 * Finds touchscreens and switches them on or off through SetupAPI. Durchlaufe enumerates every
 * present device of all classes, owns the device information set, and hands each device to a
 * Besuch callback, which returns true to stop. Suche narrows this to devices whose hardware or
 * compatible IDs contain MUSTER. Finde returns the first match with its name and state and writes
 * to the log only once per process. Schalte changes the state of every match, and Digitizer and
 * Diagnosetext build text for diagnosis.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WinTorravo
{
    // Schaltet das Touch-Gerät über die Geräteinstallation (SetupAPI) ein und aus.
    // Geschaltet werden die Eigenschaften StateChange und Scope: Scope=Global wirkt
    // für alle Hardwareprofile, Scope=ConfigSpecific nur für das gerade benutzte.
    internal static class Touch
    {
        const uint DIGCF_PRESENT = 0x2;
        const uint SPDRP_DEVICEDESC = 0x0, SPDRP_COMPATIBLEIDS = 0x2, SPDRP_FRIENDLYNAME = 0xC;
        const uint DIF_PROPERTYCHANGE = 0x12;
        const uint DICS_ENABLE = 0x1, DICS_DISABLE = 0x2,
                   DICS_FLAG_GLOBAL = 0x1, DICS_FLAG_CONFIGSPECIFIC = 0x2;
        const uint DN_STARTED = 0x00000008, DN_HAS_PROBLEM = 0x00000400;
        const uint CM_PROB_DISABLED = 0x16;
        const uint DI_NEEDRESTART = 0x80, DI_NEEDREBOOT = 0x100;

        const uint DIGCF_ALLCLASSES = 0x4;
        const uint SPDRP_HARDWAREID = 0x1, SPDRP_CLASS = 0x7;
        /// <summary>
        /// The handle value -1 that SetupDiGetClassDevs returns on failure. Zero is also treated as
        /// failure.
        /// </summary>
        static readonly IntPtr UNGUELTIG = new IntPtr(-1);

        // HID-Kennung: Usage Page Digitizer (0x0D), Usage Touchscreen (0x04)
        public const string MUSTER = "UP:000D_U:0004";

        // Der Fund wird nur einmal ins Protokoll geschrieben.
        private static bool gemeldet;

        /// <summary>
        /// Callback for each device; returning true ends the enumeration. The structure is passed
        /// by reference so that it can go on to further SetupAPI calls.
        /// </summary>
        delegate bool Besuch(IntPtr set, ref SP_DEVINFO_DATA d);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstallParams(IntPtr set, ref SP_DEVINFO_DATA d, ref SP_DEVINSTALL_PARAMS p);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid klasse, IntPtr enumerator, IntPtr hwnd, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA d);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA d, uint prop,
            out uint regtyp, byte[] puffer, uint groesse, out uint noetig);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref SP_DEVINFO_DATA d,
            StringBuilder kennung, uint groesse, out uint noetig);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(IntPtr set, ref SP_DEVINFO_DATA d, ref SP_PROPCHANGE_PARAMS p, uint groesse);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiCallClassInstaller(uint funktion, IntPtr set, ref SP_DEVINFO_DATA d);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        // Status und Problemcode des Geräteknotens: DN_STARTED, DN_HAS_PROBLEM und
        // CM_PROB_DISABLED (22), wenn das Gerät deaktiviert ist.
        [DllImport("cfgmgr32.dll")]
        static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

        /// <summary>
        /// Declared with an IntPtr class so that null can be passed together with DIGCF_ALLCLASSES.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsAlle(IntPtr klasse, IntPtr enumerator, IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int n);

        // Nur Touch-Geräte werden an den Besucher weitergereicht.
        private static void Suche(Besuch b)
        {
            // Because && short-circuits, non-touch devices return false without reaching the
            // callback, and the enumeration carries on.
            Durchlaufe(delegate(IntPtr set, ref SP_DEVINFO_DATA d)
            {
                return IstTouch(set, ref d) && b(set, ref d);
            });
        }

        private static void Durchlaufe(Besuch b)
        {
            // Present devices of every class. Creating the set fails with the Win32 error, which
            // callers catch.
            IntPtr set = SetupDiGetClassDevsAlle(System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (set == UNGUELTIG || set == System.IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                SP_DEVINFO_DATA d = new SP_DEVINFO_DATA();
                // cbSize must be set before the first SetupDiEnumDeviceInfo call. The same
                // structure is refilled on each pass.
                d.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // Ends when the index passes the last device, since SetupDiEnumDeviceInfo then
                // returns false, or when the callback returns true.
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref d); i++)
                {
                    if (b(set, ref d))
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Runs even when the callback throws, so the set is released on every path.
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        // Hardware- und kompatible Kennungen des Geräts
        private static List<string> Kennungen(IntPtr set, ref SP_DEVINFO_DATA d)
        {
            // Hardware IDs come first, then compatible IDs. A missing property adds nothing.
            List<string> ids = new List<string>(MultiText(set, ref d, SPDRP_HARDWAREID));
            ids.AddRange(MultiText(set, ref d, SPDRP_COMPATIBLEIDS));
            return ids;
        }

        private static bool IstTouch(IntPtr set, ref SP_DEVINFO_DATA d)
        {
            foreach (string kennung in Kennungen(set, ref d))
            {
                // A case-insensitive substring match, so the pattern can sit anywhere inside a
                // longer ID.
                if (kennung.IndexOf(MUSTER, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static int WindowsTouchpunkte
        {
            get
            {
                // If the call throws, 0 is returned, which the rest of the class treats as no
                // touch.
                try { return GetSystemMetrics(95); }   // SM_MAXIMUMTOUCHES
                catch { return 0; }
            }
        }

        // Alle Digitizer anzeigen, mit Touch-Erkennung und Status.
        public static List<string> Digitizer()
        {
            List<string> ids = new List<string>();
            try
            {
                Durchlaufe(delegate(IntPtr set, ref SP_DEVINFO_DATA d)
                {
                    List<string> kennungen = Kennungen(set, ref d);
                    List<string> hardware = new List<string>();
                    foreach (string k in kennungen)
                    {
                        // A wider filter than IstTouch: any usage on the digitizer usage page, not
                        // only touchscreens.
                        if (k.IndexOf("UP:000D", StringComparison.OrdinalIgnoreCase) >= 0)
                            hardware.Add(k);
                    }
                    if (hardware.Count > 0)
                    {
                        Touchgeraet tg = Lies(set, ref d);
                        // Each line reads: an optional [Touch] marker, then name | device class |
                        // state | instance ID | the matching IDs.
                        ids.Add((IstTouch(set, ref d) ? "[Touch] " : "") + tg.Name + " | "
                            + Text(set, ref d, SPDRP_CLASS) + " | "
                            + (tg.Aktiv ? "aktiv" : tg.Deaktiviert ? "deaktiviert" : "nicht gestartet") + " | "
                            + tg.Kennung + " | " + string.Join(", ", hardware.ToArray()));
                    }
                    // Returns false so that every device is visited.
                    return false;
                });
            }
            catch (Exception ex)
            {
                // A failure is added as an entry, so the method returns a list even when it fails.
                ids.Add("Fehler: " + ex.Message);
            }
            return ids;
        }


        // Statuszeile: welchen Touch das Programm gefunden hat und in welchem Zustand.
        public static string Diagnosetext()
        {
            Touchgeraet g = Finde();
            int touchpunkte = WindowsTouchpunkte;
            string fingerText = touchpunkte > 0 ? "Windows: " + touchpunkte + " Touchpunkte" : "Windows: kein Touch";
            // In a remote session the touch count belongs to the client, which the text says.
            if (Remote)
            {
                fingerText += " (Remotesitzung: Touch des Endgeräts)";
            }
            // "Aus" means disabled (problem code 22). A device that is neither running nor
            // disabled is shown as "nicht gestartet".
            return (g != null ? g.Name + " (" + (g.Aktiv ? "Ein" : g.Deaktiviert ? "Aus" : "nicht gestartet") + ")"
                : "kein Gerät mit " + MUSTER)
                + " · " + fingerText;
        }

        // In einer Remotesitzung gehört der gemeldete Touch zum Endgerät.
        private static bool Remote
        {
            get { try { return System.Windows.Forms.SystemInformation.TerminalServerSession; } catch { return false; } }
        }
        // Mehrteiliger Text (REG_MULTI_SZ): durch Nullzeichen getrennt
        private static string[] MultiText(IntPtr set, ref SP_DEVINFO_DATA d, uint prop)
        {
            // Fixed 8192-byte buffer. If the property is larger, the call returns false and an
            // empty array comes back.
            byte[] puffer = new byte[8192];
            uint typ, noetig;
            if (!SetupDiGetDeviceRegistryProperty(set, ref d, prop, out typ, puffer, (uint)puffer.Length, out noetig))
            {
                return new string[0];
            }
            // noetig is the byte count of the UTF-16 data, capped at the buffer size before
            // decoding.
            int bytes = (int)Math.Min(noetig, (uint)puffer.Length);
            string text = Encoding.Unicode.GetString(puffer, 0, bytes);
            // Splitting on NUL and dropping empty parts also removes the closing double NUL.
            return text.Split(new char[1] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Text(IntPtr set, ref SP_DEVINFO_DATA d, uint prop)
        {
            string[] teile = MultiText(set, ref d, prop);
            // Also used for single-string properties, which then give one part. Returns an empty
            // string when the property is missing.
            return teile.Length > 0 ? teile[0] : "";
        }

        private static Touchgeraet Lies(IntPtr set, ref SP_DEVINFO_DATA d)
        {
            Touchgeraet tg = new Touchgeraet();
            StringBuilder kb = new StringBuilder(512);
            uint benoetigt;
            // If the instance ID cannot be read, Kennung keeps its default.
            if (SetupDiGetDeviceInstanceId(set, ref d, kb, (uint)kb.Capacity, out benoetigt))
            {
                tg.Kennung = kb.ToString();
            }
            tg.Name = Text(set, ref d, SPDRP_FRIENDLYNAME);
            // Falls back to the device description when there is no friendly name.
            if (tg.Name.Length == 0)
            {
                tg.Name = Text(set, ref d, SPDRP_DEVICEDESC);
            }
            uint status, problem;
            // If the status call fails, both flags stay false, which displays as "nicht
            // gestartet".
            int code = CM_Get_DevNode_Status(out status, out problem, d.DevInst, 0);
            if (code == 0)
            {
                // For example, a node that has started but has some other problem code is neither
                // Aktiv nor Deaktiviert.
                tg.Deaktiviert = (status & DN_HAS_PROBLEM) != 0 && problem == CM_PROB_DISABLED;
                tg.Aktiv = (status & DN_STARTED) != 0 && (status & DN_HAS_PROBLEM) == 0;
            }
            return tg;
        }

        public static Touchgeraet Finde()
        {
            Touchgeraet gefunden = null;
            try
            {
                Suche(delegate(IntPtr set, ref SP_DEVINFO_DATA d)
                {
                    // Returning true stops at the first touch device, so only that one is
                    // reported.
                    gefunden = Lies(set, ref d);
                    return true;
                });
            }
            catch (Exception ex)
            {
                Protokoll.Warn("Touch suchen: " + ex.Message);
            }
            // The warning with the full digitizer list comes only when Windows reports touch
            // points, no device matched, and the session is local. Either branch sets gemeldet. If
            // nothing is found and Windows reports no touch points, the flag stays unset and a
            // later call can still log.
            if (gefunden == null && !gemeldet && WindowsTouchpunkte > 0 && !Remote)
            {
                gemeldet = true;
                List<string> ids = Digitizer();
                Protokoll.Warn("Touch: Windows meldet " + WindowsTouchpunkte
                    + " Touchpunkte, aber kein Gerät mit " + MUSTER + ". Digitizer: "
                    + (ids.Count == 0 ? "keine" : string.Join(" || ", ids.ToArray())));
            }
            else if (gefunden != null && !gemeldet)
            {
                gemeldet = true;
                Protokoll.Info("Touch: " + gefunden.Name + " (" + gefunden.Kennung + ")");
            }
            return gefunden;
        }

        // Leer: erledigt; sonst Fehler- oder Hinweistext.
        public static string Schalte(bool an)
        {
            int anzahl = 0;
            string fehler = "";
            bool neustart = false;
            try
            {
                // Every touch device is handled in turn. A failure ends the loop, and devices
                // already switched stay switched.
                Suche(delegate(IntPtr set, ref SP_DEVINFO_DATA d)
                {
                    if (an)
                    {
                        // Beim Einschalten auch einen globalen Aus-Zustand aufheben.
                        Stelle(set, ref d, DICS_ENABLE, DICS_FLAG_GLOBAL);
                    }
                    if (!Stelle(set, ref d, an ? DICS_ENABLE : DICS_DISABLE, DICS_FLAG_CONFIGSPECIFIC))
                    {
                        int fehlerNummer = Marshal.GetLastWin32Error();
                        // Error 5 gets its own text. Any other code gets the system message plus
                        // hex, for example 2 gives "(0x00000002)".
                        fehler = fehlerNummer == 5
                            ? "Zugriff verweigert (Administratorrechte nötig)"
                            : new Win32Exception(fehlerNummer).Message + " (0x" + fehlerNummer.ToString("X8") + ")";
                        return true;
                    }
                    // Read after the class installer has run, since the installer sets the restart
                    // flags on the device.
                    if (NeustartNoetig(set, ref d))
                    {
                        neustart = true;
                    }
                    anzahl++;
                    return false;            // alle Touch-Geräte schalten
                });
            }
            catch (Exception ex)
            {
                // Errors from creating the device set come back as their message.
                return ex.Message;
            }
            // Order of precedence: a switching error, then no device found, then restart needed.
            // An empty string means done.
            if (fehler.Length > 0)
            {
                return fehler;
            }
            if (anzahl == 0)
            {
                return "Touch-Display nicht vorhanden";
            }
            return neustart ? "Neustart nötig" : "";
        }

        /// <summary>
        /// The class install parameters have to be attached to the device before the class
        /// installer is called with the same function. If either step fails, the result is false,
        /// with the Win32 error left for the caller.
        /// </summary>
        private static bool Stelle(IntPtr set, ref SP_DEVINFO_DATA d, uint zustand, uint bereich)
        {
            SP_PROPCHANGE_PARAMS p = new SP_PROPCHANGE_PARAMS();
            p.cbSize = 8;    // Größe des Kopfes SP_CLASSINSTALL_HEADER
            p.InstallFunction = DIF_PROPERTYCHANGE;
            p.StateChange = zustand;
            p.Scope = bereich;
            // Profile 0 means the current hardware profile.
            p.HwProfile = 0;
            if (!SetupDiSetClassInstallParams(set, ref d, ref p,
                (uint)Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS))))
            {
                return false;
            }
            return SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref d);
        }

        private static bool NeustartNoetig(IntPtr set, ref SP_DEVINFO_DATA d)
        {
            SP_DEVINSTALL_PARAMS p = new SP_DEVINSTALL_PARAMS();
            p.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINSTALL_PARAMS));
            // True only if the parameters can be read and either the restart flag or the reboot
            // flag is set.
            return SetupDiGetDeviceInstallParams(set, ref d, ref p)
                && (p.Flags & (DI_NEEDRESTART | DI_NEEDREBOOT)) != 0;
        }

        /// <summary>
        /// The field order and types must match the native SetupAPI layout, because the structure
        /// is passed by reference. DevInst is the node handle given to CM_Get_DevNode_Status.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SP_DEVINSTALL_PARAMS
        {
            public uint cbSize;
            public uint Flags;
            public uint FlagsEx;
            public IntPtr hwndParent;
            public IntPtr InstallMsgHandler;
            public IntPtr InstallMsgHandlerContext;
            public IntPtr FileQueue;
            public IntPtr ClassInstallReserved;
            public uint Reserved;
            /// <summary>
            /// A fixed inline buffer of 260 UTF-16 characters, matching the native path field so
            /// that the later fields and cbSize line up.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DriverPath;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// Header (cbSize and InstallFunction) followed by the property change fields. Stelle
            /// sets cbSize to the header size only, while the full size is passed to
            /// SetupDiSetClassInstallParams.
            /// </summary>
            public uint cbSize;
            public uint InstallFunction;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }
    }
}
