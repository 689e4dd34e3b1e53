/*
 * Declares P/Invoke bindings to kernel32, user32, shell32 and dwmapi, plus a few wrappers that
 * fall back to fixed values or ignore errors when a call fails. The wrappers cover memory totals,
 * the notification display duration, rounded window corners and a Windows 11 check.
 */
using System;
using System.Runtime.InteropServices;

namespace WinTorravo
{
    /// <summary>Benötigte Win32-Funktionen (ohne externe Abhängigkeiten).</summary>
    internal static class Win32
    {
        /// <summary>
        /// Field order and widths must match the native structure, and Laenge must hold the
        /// structure size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint Laenge;
            public uint Last;
            public ulong Gesamt, Frei, SeiteGesamt, SeiteFrei,
                VirtuellGesamt, VirtuellFrei, ErweitertFrei;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        public static extern bool ProcessIdToSessionId(uint pid, out uint sitzung);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr rohr, out uint pid);

        /// <summary>Einstellungen zur Anzeigedauer der Meldungen.</summary>
        public static int Meldungsdauer()
        {
            try
            {
                int s;
                // Reads the system notification duration in seconds. Values above 300 are capped,
                // and failures or non-positive results fall back to 5. Example: 600 becomes 300.
                if (SystemParametersInfo(0x2016 /*SPI_GETMESSAGEDURATION*/, 0, out s, 0)
                    && s > 0) return Math.Min(s, 300);
            }
            catch { }
            return 5;
        }

        /// <summary>
        /// Modifier flags for hotkey registration, which can be combined by bitwise OR.
        /// </summary>
        public const int MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
        public const int SM_CXSMICON = 49;

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int n);

        public static void Speicher(out long belegt, out long gesamt)
        {
            MEMORYSTATUSEX m = new MEMORYSTATUSEX();
            // The function reads the size field first, so Laenge is set before the call.
            m.Laenge = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (GlobalMemoryStatusEx(ref m))
            {
                gesamt = unchecked((long)m.Gesamt);
                // Used memory is total physical memory minus available physical memory. If the
                // call fails, both outputs are zero.
                belegt = unchecked((long)(m.Gesamt - m.Frei));
            }
            else { gesamt = 0; belegt = 0; }
        }

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(
            int aktion, int param, out int wert, int winini);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string name);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT p);

        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int zustand);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int wert, int laenge);

        /// <summary>Runde Ecken am Meldungsfenster (Windows 11).</summary>
        public static void RundeEcken(IntPtr hwnd, int rahmen)
        {
            try
            {
                // Requests rounded corners and then sets the border colour from rahmen, each
                // passing a 4-byte int. Exceptions from a missing export are swallowed, and the
                // returned HRESULTs are ignored.
                int runde = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/,
                    ref runde, 4);
                DwmSetWindowAttribute(hwnd, 34 /*DWMWA_BORDER_COLOR*/, ref rahmen, 4);
            }
            catch { /* ältere Systeme: ignorieren */ }
        }

        /// <summary>Läuft das System unter Windows 11?</summary>
        public static bool Windows11
        {
            // Build numbers from 22000 upward are treated as Windows 11.
            get { return Environment.OSVersion.Version.Build >= 22000; }
        }
    }
}
