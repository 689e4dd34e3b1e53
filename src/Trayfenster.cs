/*
 * Keeps a notification-area icon for the Tray object, and a native window whose Handle is the
 * target of every tray, hotkey and power registration. Erzeuge creates that window, so the other
 * methods expect it to have run first. WndProc turns tray clicks, the context-menu request, the
 * registered hotkey, theme changes and lid, power-source and resume events into calls on Tray or
 * tray.Deckel. When the taskbar is recreated, the icon is added again with the stored tooltip.
 * Entfernen releases everything in reverse. Bildschuss separately captures one form with
 * PrintWindow into a PNG, retrying while sampled pixels stay black.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinTorravo
{
    /// <summary>Verbindung zum Benachrichtigungsbereich über Shell_NotifyIcon.</summary>
    internal class Trayfenster : NativeWindow
    {
        /// <summary>
        /// The icon's callback message, one above WM_APP, so that tray events reach WndProc under
        /// this id.
        /// </summary>
        private const int WM_TRAY = 0x8001;
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int WM_THEMECHANGED = 0x031A;
        private const int WM_CONTEXTMENU = 0x007B;
        /// <summary>
        /// With icon version 4, which Hinzufuegen requests, these event codes arrive in the low
        /// word of lParam.
        /// </summary>
        private const int NIN_SELECT = 0x0400;
        private const int NIN_KEYSELECT = 0x0401;
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// The single hotkey id; WndProc compares wParam of WM_HOTKEY against it.
        /// </summary>
        private const int KUERZEL_ID = 1;

        /// <summary>
        /// True only while RegisterHotKey has succeeded; it guards the matching UnregisterHotKey.
        /// </summary>
        private bool kuerzelDa;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint modifier, uint taste);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);

        /// <summary>
        /// The previous hotkey is always released first, so calling again replaces it, and text
        /// that Lies rejects leaves no hotkey at all. Lies needs at least one modifier and one key:
        /// "Ctrl+Alt+S" gives MOD_CONTROL|MOD_ALT with key 0x53, "Strg+F5" gives key 0x6F+5=0x74,
        /// and "F5" alone fails. MOD_NOREPEAT stops a held combination from sending repeated
        /// WM_HOTKEY messages.
        /// </summary>
        public void KuerzelSetzen(string text)
        {
            if (kuerzelDa) { UnregisterHotKey(Handle, KUERZEL_ID); kuerzelDa = false; }
            uint mod, taste;
            if (!Tastenkuerzel.Lies(text, out mod, out taste)) return;
            kuerzelDa = RegisterHotKey(Handle, KUERZEL_ID, mod | Win32.MOD_NOREPEAT, taste);
            if (!kuerzelDa)
                Protokoll.Warn("Tastenkürzel " + text + " nicht frei ("
                               + Marshal.GetLastWin32Error() + ")");
        }
        /// <summary>
        /// NIM_ values select the Shell_NotifyIcon operation; NIF_ flags tell the shell which
        /// NOTIFYICONDATA fields to read. SYMBOL_ID together with the window handle identifies the
        /// icon.
        /// </summary>
        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;
        private const uint NIM_SETVERSION = 0x00000004;
        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint NIF_SHOWTIP = 0x00000080;
        private const uint SYMBOL_ID = 1;

        /// <summary>
        /// Unicode layout with fixed-length string buffers; cbSize, taken from Marshal.SizeOf,
        /// tells the shell which struct size it receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState, dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint nachricht, ref NOTIFYICONDATA d);

        private readonly Tray tray;
        /// <summary>
        /// Id of the "TaskbarCreated" message, looked up in Erzeuge.
        /// </summary>
        private uint wmTaskbarCreated;
        /// <summary>
        /// The icon currently shown. It is owned here and disposed on replacement or in Entfernen.
        /// </summary>
        private Icon symbol;
        /// <summary>
        /// Set only after a successful NIM_ADD; NIM_MODIFY and NIM_DELETE are sent only while it is
        /// true.
        /// </summary>
        private bool hinzugefuegt;

        public Trayfenster(Tray t) { tray = t; }

        /// <summary>
        /// Handles from RegisterPowerSettingNotification, zero when not registered. The tooltip is
        /// kept so that Daten and a re-add after a taskbar restart can reuse it.
        /// </summary>
        IntPtr deckelMelder = IntPtr.Zero, netzMelder = IntPtr.Zero;
        private string tipp = "";

        /// <summary>Erzeugt das Fenster und fordert Energie-Meldungen an.</summary>
        public void Erzeuge()
        {
            var cp = new CreateParams();
            cp.Caption = "Win-TorraVo";
            CreateHandle(cp);
            // The taskbar broadcasts this message when it is recreated; WndProc matches it to add
            // the icon again.
            wmTaskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
            // A failed power registration is only logged, and the icon and hotkey still work. Flag
            // 0 asks for delivery to the window handle.
            try
            {
                Guid gid = Energie.GUID_LIDSWITCH_STATE_CHANGE;
                deckelMelder = Energie.RegisterPowerSettingNotification(Handle, ref gid, 0);
                gid = Energie.GUID_ACDC_POWER_SOURCE;
                netzMelder = Energie.RegisterPowerSettingNotification(Handle, ref gid, 0);
            }
            catch (Exception e) { Protokoll.Warn("Energiebenachrichtigung: " + e.Message); }
        }

        /// <summary>cbSize, hWnd, ID, Flags, Meldung, Sinnbild und Text eines
        /// Symbols in einem Schritt.</summary>
        private NOTIFYICONDATA Daten(uint flags)
        {
            // hIcon is zero when no symbol has been set yet. The flags decide which fields the
            // shell reads, so Daten(0) is enough for delete.
            return new NOTIFYICONDATA {
                cbSize = (uint)Marshal.SizeOf(typeof(NOTIFYICONDATA)),
                hWnd = Handle, uID = SYMBOL_ID,
                uFlags = flags, uCallbackMessage = WM_TRAY,
                hIcon = symbol != null ? symbol.Handle : IntPtr.Zero,
                szTip = tipp, szInfo = "", szInfoTitle = ""
            };
        }

        /// <summary>
        /// Returns success so that Hinzufuegen marks the icon as added only when NIM_ADD worked.
        /// </summary>
        private bool Melde(uint nachricht, uint flags)
        {
            var d = Daten(flags);
            bool ok = Shell_NotifyIcon(nachricht, ref d);
            if (!ok) Protokoll.Warn("Shell_NotifyIcon " + nachricht + " fehlgeschlagen");
            return ok;
        }

        public void SymbolSetzen(Konfig k, bool dunkel)
        {
            int groesse = Win32.GetSystemMetrics(Win32.SM_CXSMICON);
            // Falls back to 16 pixels when the metric reports 0 or less.
            if (groesse <= 0) groesse = 16;
            var neu = Traysymbol.Symbol(k, groesse, dunkel);
            // The new icon is stored before NIM_MODIFY so Daten passes its handle. The old one is
            // disposed only afterwards, so the shell is never left holding a destroyed icon.
            // Before the icon is added, it is simply kept for NIM_ADD.
            var alt = symbol;
            symbol = neu;
            if (hinzugefuegt) Melde(NIM_MODIFY, NIF_ICON);
            if (alt != null) alt.Dispose();
        }

        /// <summary>
        /// tipp is set first because Daten reads it. After a successful add, uVersion 4 selects the
        /// event encoding that WndProc decodes; the result of that call is not checked.
        /// </summary>
        public void Hinzufuegen(string t)
        {
            tipp = t;
            if (Melde(NIM_ADD, NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP))
            {
                hinzugefuegt = true;
                var d = Daten(0);
                d.uVersion = NIM_SETVERSION;
                Shell_NotifyIcon(NIM_SETVERSION, ref d);
            }
        }

        /// <summary>
        /// Before the icon is added, the text is only stored for the later NIM_ADD.
        /// </summary>
        public void TippSetzen(string t)
        {
            tipp = t;
            if (hinzugefuegt) Melde(NIM_MODIFY, NIF_TIP | NIF_SHOWTIP);
        }

        /// <summary>
        /// Registrations are released while Handle is still valid, and the icon is deleted from the
        /// tray before its Icon is disposed. The window is destroyed last. Each step resets its
        /// flag or handle, so a repeated call skips it.
        /// </summary>
        public void Entfernen()
        {
            if (kuerzelDa) { UnregisterHotKey(Handle, KUERZEL_ID); kuerzelDa = false; }
            if (deckelMelder != IntPtr.Zero)
            {
                Energie.UnregisterPowerSettingNotification(deckelMelder);
                deckelMelder = IntPtr.Zero;
            }
            if (netzMelder != IntPtr.Zero)
            {
                Energie.UnregisterPowerSettingNotification(netzMelder);
                netzMelder = IntPtr.Zero;
            }
            if (hinzugefuegt) { Melde(NIM_DELETE, 0); hinzugefuegt = false; }
            if (symbol != null) { symbol.Dispose(); symbol = null; }
            if (Handle != IntPtr.Zero) DestroyHandle();
        }

        /// <summary>Das Rechteck des Symbols; ist es nicht zu ermitteln,
        /// die Lage des Cursors.</summary>
        public Rectangle SymbolRechteck()
        {
            // Shell_NotifyIconGetRect returns 0 on success; a rectangle with R <= L counts as
            // unusable. That case and any exception fall back to a 1×1 rectangle at the cursor.
            try
            {
                var id = new NOTIFYICONIDENTIFIER();
                id.cbSize = (uint)Marshal.SizeOf(typeof(NOTIFYICONIDENTIFIER));
                id.hWnd = Handle;
                id.uID = SYMBOL_ID;
                Win32.RECT r;
                if (Shell_NotifyIconGetRect(ref id, out r) == 0 && r.R > r.L)
                    return Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
            }
            catch { }
            Win32.POINT p;
            Win32.GetCursorPos(out p);
            return new Rectangle(p.X, p.Y, 1, 1);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NOTIFYICONIDENTIFIER
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            /// <summary>
            /// guidItem stays empty, so the icon is found by hWnd and uID.
            /// </summary>
            public Guid guidItem;
        }

        [DllImport("shell32.dll")]
        private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER id,
                                                          out Win32.RECT r);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_TRAY)
            {
                // The cast through long keeps 64-bit lParam values from overflowing; only the low
                // word holds the event.
                int ereignis = unchecked((int)(long)m.LParam) & 0xFFFF;
                if (ereignis == NIN_SELECT || ereignis == NIN_KEYSELECT)
                {
                    tray.Umschalten();
                    return;
                }
                if (ereignis == WM_CONTEXTMENU)
                {
                    // wParam carries the anchor point, x in the low word and y in the high word.
                    // The short casts keep negative coordinates: 0x00C8FFF6 gives (-10, 200).
                    long x = (long)m.WParam, y = m.WParam.ToInt64() >> 16;
                    tray.MenueZeigen(new Point((short)x, (short)y));
                    return;
                }
                return;
            }
            else if (wmTaskbarCreated != 0 && m.Msg == (int)wmTaskbarCreated)
            {
                // The recreated taskbar no longer has the icon, so the flag is cleared before
                // NIM_ADD. ThemaGeaendert then refreshes the icon's look.
                hinzugefuegt = false;
                Hinzufuegen(tipp);
                tray.ThemaGeaendert();
                Protokoll.Info("Explorer neu gestartet, Symbol erneut angemeldet");
                return;
            }
            else if (m.Msg == WM_SETTINGCHANGE || m.Msg == WM_THEMECHANGED)
            {
                // No return here, so the default handling still runs through base.WndProc.
                tray.ThemaGeaendert();
            }
            else if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == KUERZEL_ID)
            {
                tray.SupportInfoKopieren();
                return;
            }
            else if (m.Msg == WM_POWERBROADCAST && tray.Deckel != null)
            {
                // Power broadcasts are handled only when tray.Deckel exists; otherwise they go
                // straight to base.WndProc.
                int wp = m.WParam.ToInt32();
                if (wp == PBT_POWERSETTINGCHANGE && m.LParam != IntPtr.Zero)
                {
                    try
                    {
                        var guid = (Guid)Marshal.PtrToStructure(m.LParam, typeof(Guid));
                        // POWERBROADCAST_SETTING: nach der GUID (16 Bytes) und der
                        // Datenlänge (4 Bytes) liegt das Wert-Byte bei 20 Bytes
                        int wert = Marshal.ReadByte(m.LParam, 20);
                        // Each handler receives true when the byte read at offset 20 is 0.
                        if (guid == Energie.GUID_LIDSWITCH_STATE_CHANGE)
                            tray.Deckel.DeckelEreignis(wert == 0);
                        else if (guid == Energie.GUID_ACDC_POWER_SOURCE)
                            tray.Deckel.NetzteilEreignis(wert == 0);
                    }
                    catch (Exception e) { Protokoll.Warn("Energieereignis: " + e.Message); }
                }
                else if (wp == PBT_APMRESUMEAUTOMATIC || wp == PBT_APMRESUMESUSPEND)
                {
                    tray.Deckel.Aufgewacht();
                }
            }
            // Reached by settings changes, power broadcasts and every unhandled message; the tray,
            // taskbar-created and hotkey cases return before it.
            base.WndProc(ref m);
        }
    }

    /// <summary>Bildschuss genau eines Fensters (PrintWindow), als PNG gespeichert.</summary>
    internal static class Bildschuss
    {
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr h, IntPtr dc, int flags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out Win32.RECT r);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out Win32.RECT r, int laenge);

        /// <summary>Ist das Bild an allen Proben schwarz, wird bis zu viermal
        /// erneut versucht. Gespeichert wird der sichtbare Teil des Fensters
        /// ohne den Rand, den DWM hinzurechnet.</summary>
        public static void Speichere(Form f, string pfad)
        {
            Win32.RECT r;
            // A failed read throws, so the caller must handle IOException. A window with zero
            // width or height makes the Bitmap constructor throw.
            if (!GetWindowRect(f.Handle, out r)) throw new System.IO.IOException("Fensterlage nicht lesbar");
            Win32.RECT sichtbar;
            // On a nonzero HRESULT the full window rectangle is used, which later means no
            // cropping.
            if (DwmGetWindowAttribute(f.Handle, 9, out sichtbar,
                                      Marshal.SizeOf(typeof(Win32.RECT))) != 0)
                sichtbar = r;          // ohne DWM die Fensterlage selbst
            int bw = r.R - r.L, bh = r.B - r.T;
            using (var bild = new Bitmap(bw, bh, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // The bitmap is cleared to black before each PrintWindow, so a capture that draws
                // nothing stays black. At most four attempts are made, and if all stay black the
                // last image is still saved.
                for (int versuch = 0; versuch < 4; versuch++)
                {
                    using (var gr = Graphics.FromImage(bild))
                    {
                        gr.Clear(Color.Black);
                        IntPtr dc = gr.GetHdc();
                        try { PrintWindow(f.Handle, dc, 2); } finally { gr.ReleaseHdc(dc); }
                    }
                    bool schwarz = true;
                    foreach (var p in new[] { new Point(bw / 2, bh / 2), new Point(bw / 4, bh / 4),
                                              new Point(3 * bw / 4, 3 * bh / 4), new Point(bw / 2, bh / 8) })
                    {
                        // Alpha is masked off, so a pixel counts as colour only when its RGB is
                        // nonzero: 0xFF000000 and 0x00000000 both count as black. The points
                        // tested are the centre, the quarter and three-quarter points, and
                        // mid-width at one-eighth height.
                        if (bild.GetPixel(p.X, p.Y).ToArgb() != Color.Black.ToArgb()
                            && (bild.GetPixel(p.X, p.Y).ToArgb() & 0xFFFFFF) != 0)
                        { schwarz = false; break; }
                    }
                    if (!schwarz) break;         // ein Bild mit Farbe — gut
                    Protokoll.Warn("Bild schwarz, Versuch " + (versuch + 1));
                    // The pause and DoEvents give the form a chance to paint before the next
                    // attempt.
                    System.Threading.Thread.Sleep(400);
                    Application.DoEvents();      // anstehende Nachrichten abarbeiten
                }
                // GetFullPath resolves a relative pfad against the current directory before the
                // folder is created.
                var verz = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pfad));
                if (!System.IO.Directory.Exists(verz)) System.IO.Directory.CreateDirectory(verz);
                // Converts the visible bounds into bitmap coordinates and clips them to the
                // bitmap. A window at L=100, R=1100 with visible L=107, R=1093 gives X=7 and width
                // 986.
                var sicht = Rectangle.Intersect(
                    new Rectangle(sichtbar.L - r.L, sichtbar.T - r.T,
                                  sichtbar.R - sichtbar.L, sichtbar.B - sichtbar.T),
                    new Rectangle(0, 0, bw, bh));
                // Crops only when the clipped area is non-empty and strictly smaller; otherwise
                // the whole bitmap is saved.
                if (sicht.Width > 0 && sicht.Height > 0 && (sicht.Width < bw || sicht.Height < bh))
                    using (var ausschnitt = bild.Clone(sicht, bild.PixelFormat))
                        ausschnitt.Save(pfad, System.Drawing.Imaging.ImageFormat.Png);
                else
                    bild.Save(pfad, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
