/*
 * Custom WinForms controls that paint themselves in theme colours. Each fills its own rectangle
 * with Thema.Grund(this), so it blends into whatever its container paints, instead of relying on
 * BackColor. The interactive ones, Verweis and Knopf, track hover, press and focus in fields and
 * call Invalidate on every change, so OnPaint always draws from current state. They also turn
 * Space or Enter into Click. Hinweis, Verweis and Knopf copy Text into AccessibleName whenever it
 * changes, so screen readers read what is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>Eine Textzeile auf dem Grund ihres Behälters. Helfer ist der gemeinsame
    /// Tipp aller Steuerelemente.</summary>
    public class Zeile : Label
    {
        private static ToolTip helfer;
        public static ToolTip Helfer
        {
            // Created on first access and then shared by every caller. AutoPopDelay keeps a tip
            // visible for 20 seconds.
            get { return helfer ?? (helfer = new ToolTip { ShowAlways = true, AutoPopDelay = 20000 }); }
        }

        public Zeile()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Painting the theme background rather than BackColor lets the label sit on tinted
            // panels without a visible box.
            using (var p = new SolidBrush(Thema.Grund(this))) e.Graphics.FillRectangle(p, ClientRectangle);
        }
    }

    /// <summary>
    /// Eine Statuszeile: ein Punkt in der Farbe der Art (0 neutral ohne Punkt, 1 läuft,
    /// 2 fertig, 3 Warnung, 4 Fehler) und der Text. Mit Ansagen hören Schirmleser jede
    /// neue Meldung.
    /// </summary>
    public class Hinweis : Control
    {
        /// <summary>
        /// art starts at 0, the neutral state without a dot. punkt is the dot column width in
        /// logical points, so 10 by default.
        /// </summary>
        private int art, punkt = 10;
        private bool leiste = true, stark;

        public Hinweis()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // A status line only displays text, so it takes no focus and no tab stop.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        /// <summary>Als getönte Leiste statt als schlichte Zeile.</summary>
        public bool Leiste { get { return leiste; } set { leiste = value; Invalidate(); } }
        /// <summary>Text in voller statt in gedämpfter Schriftfarbe.</summary>
        public bool Stark { get { return stark; } set { stark = value; Invalidate(); } }
        /// <summary>Breite der Spalte des Punkts in logischen Punkten.</summary>
        public int Punkt { get { return punkt; } set { punkt = value; Invalidate(); } }
        public bool Ansagen { get; set; }
        public int Art { get { return art; } set { art = value; Invalidate(); } }

        /// <summary>Zeigt eine Meldung; mit Ansagen wird sie Schirmlesern gemeldet.</summary>
        public void Zeige(int art, string text)
        {
            this.art = art;
            Text = text;
            Invalidate();
            // Text was set above, so OnTextChanged has already updated AccessibleName by the time
            // clients are told the name changed. The event is raised only once a window handle
            // exists.
            if (Ansagen && IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        }

        /// <summary>Farbe des Punkts; fertig ist grün wie die Erfolgsfarbe von Windows.</summary>
        private Color Farbe
        {
            get
            {
                switch (art)
                {
                    case 1: return Thema.Akzent;
                    // Green has one shade for dark themes and another for light ones. The other
                    // colours come from Thema.
                    case 2: return Thema.Dunkel ? Color.FromArgb(108, 203, 95) : Color.FromArgb(15, 123, 15);
                    case 3: return Thema.Warn;
                    case 4: return Thema.Fehler;
                    default: return Thema.Text3;
                }
            }
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this);
            using (var p = new SolidBrush(grund)) g.FillRectangle(p, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int x = 0;
            if (leiste)
            {
                // The bar is the ground with 12 % of the dot colour mixed in, and the content is
                // then inset by 8 logical points.
                Thema.Fuelle(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Thema.F(4), Thema.Misch(grund, Farbe, 0.12f));
                x = Thema.S(8);
            }
            if (art != 0 && punkt > 0)
            {
                // The 8-point dot is centred in its column, and the text starts 4 points after it.
                // With punkt = 10, factor 1 and no bar, the dot is drawn from x = 1 to 9 and the
                // text starts at 14. With the bar, everything shifts right by 8.
                float d = Thema.F(8);
                using (var p = new SolidBrush(Farbe))
                    g.FillEllipse(p, x + (Thema.F(punkt) - d) / 2f, (Height - d) / 2f, d, d);
                x += Thema.S(punkt + 4);
            }
            g.SmoothingMode = SmoothingMode.None;
            // The text rectangle keeps a width of at least 1 even when the dot column fills the
            // control.
            Thema.Schreibe(g, Text ?? "", Font, new Rectangle(x, 0, Math.Max(1, Width - x), Height),
                stark ? Thema.Text : Thema.Text2);
        }
    }

    /// <summary>Ein flacher Fortschrittsbalken; Wert -1 ist der rollende Balken einer
    /// laufenden Aktion, der mit einem Takt wandert, solange er sichtbar ist.</summary>
    public class Laufbalken : Control
    {
        private int wert;
        /// <summary>
        /// The timer only triggers repaints. The bar position comes from Environment.TickCount, so
        /// the speed does not depend on how often it ticks.
        /// </summary>
        private readonly Timer takt = new Timer { Interval = 30 };

        public Laufbalken()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.ProgressBar;
            takt.Tick += (q, e) => Invalidate();
        }

        public int Wert
        {
            get { return wert; }
            set
            {
                // Values are clamped to -1…100, so 150 becomes 100 and -5 becomes -1. Every
                // negative value means the rolling bar.
                wert = Math.Max(-1, Math.Min(100, value));
                // A percentage is announced only for a fixed value. The rolling bar has no
                // description.
                AccessibleDescription = wert >= 0 ? wert + " %" : null;
                Takt();
                Invalidate();
            }
        }

        /// <summary>
        /// The timer runs only while the bar is rolling, visible and backed by a window handle.
        /// Each of those changes calls this method again.
        /// </summary>
        private void Takt() { takt.Enabled = wert < 0 && Visible && IsHandleCreated; }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Takt(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Takt(); }
        /// <summary>
        /// The timer stops before the handle goes, so no tick arrives for a destroyed window.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { takt.Stop(); base.OnHandleDestroyed(e); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) takt.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            float x, b;
            if (wert < 0)
            {
                // ein Drittel der Breite wandert in 1,6 s von links nach rechts durch
                b = Width / 3f;
                // Masking keeps the tick count non-negative after it wraps. The segment runs from
                // -b, out of view on the left, to Width. With Width 300 and b 100, at 800 ms it is
                // at 0.5·400 − 100 = 100, covering 100 to 200.
                x = (Environment.TickCount & int.MaxValue) % 1600 / 1600f * (Width + b) - b;
            }
            else
            {
                // Only a fixed value draws the full track in Thema.Balken. The rolling segment
                // runs over the plain ground.
                using (var p = new SolidBrush(Thema.Balken)) g.FillRectangle(p, ClientRectangle);
                x = 0; b = Width * wert / 100f;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 0.5 threshold skips the fill at 0 %. A radius of half the height gives round
            // ends.
            if (b > 0.5f) Thema.Fuelle(g, new RectangleF(x, 0, b, Height), Height / 2f, Thema.Akzent);
        }
    }

    /// <summary>Ein Verweis: Text in der Farbe seiner Rolle, unterstrichen unter der Maus.
    /// Klick, Eingabe oder Leertaste lösen Click aus.</summary>
    public class Verweis : Control
    {
        private bool ueber;
        /// <summary>
        /// When true, both the text and its underline are aligned to the right edge.
        /// </summary>
        internal bool Rechts;                       // Text am rechten Rand

        public Verweis()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.Link;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ueber = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = false; Invalidate(); }
        /// <summary>
        /// A left click moves focus here, so the focus frame and the keys follow the mouse.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Focus(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// Space and Enter must count as input keys, or the form would use them before OnKeyUp sees
        /// them.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k); }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Click fires on key release, once per release, like a click on mouse up.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this);
            using (var p = new SolidBrush(grund)) g.FillRectangle(p, ClientRectangle);
            string t = Text ?? "";
            // The underline and the focus frame take the text width, but never more than the space
            // inside the 2-point margins.
            int b = Math.Min(Width - Thema.S(4), Thema.Breite(t, Font));
            Color c = Enabled ? ForeColor : Sperre.Schrift(ForeColor, grund);
            Thema.Schreibe(g, t, Font, new Rectangle(Thema.S(2), 0, Width - Thema.S(4), Height), c, Rechts);
            // The start of the underline matches the alignment that Thema.Schreibe used for the
            // text.
            int x = Rechts ? Width - Thema.S(2) - b : Thema.S(2);
            if (ueber && Enabled)
            {
                // With the text centred, (Height + Font.Height)/2 is its bottom edge. With height
                // 24 and font height 16, the line lies at y = 20.
                int y = (Height + Font.Height) / 2;
                using (var p = new Pen(c)) g.DrawLine(p, x, y, x + b, y);
            }
            if (Focused && ShowFocusCues)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The frame hugs the text, padded by 2 points and capped at the control width.
                Sperre.Fokus(g, new RectangleF(x - Thema.F(2) + 1f, 1f, Math.Min(Width - 2f, b + Thema.F(4) - 1f), Height - 2f), Thema.F(4));
            }
        }
    }

    /// <summary>
    /// Ein Knopf: Art "haupt" in der Akzentfarbe, "normal" wie ein Eingabefeld, mit einem
    /// Piktogramm vor dem Text. Klick, Leertaste und Eingabe lösen Click aus.
    /// </summary>
    public class Knopf : Control
    {
        private string art = "normal", zeichen = "";
        private bool ueber, gedrueckt;

        public Knopf()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public string Art { get { return art; } set { art = value ?? "normal"; Invalidate(); } }
        /// <summary>Name des Piktogramms vor dem Text, leer ohne.</summary>
        public string Zeichen { get { return zeichen; } set { zeichen = value ?? ""; Invalidate(); } }

        private bool Haupt { get { return art == "haupt"; } }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ueber = true; Invalidate(); }
        /// <summary>
        /// Leaving the control also clears the pressed state, so a press dragged outside is not
        /// drawn as held.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = gedrueckt = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { Focus(); gedrueckt = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); gedrueckt = false; Invalidate(); }

        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k); }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this);
            using (var p = new SolidBrush(grund)) g.FillRectangle(p, ClientRectangle);

            // A "haupt" button is solid accent with AufAkzent text. Any other art is drawn as a
            // field that brightens under the mouse.
            Color flaeche = Haupt ? Thema.Akzent : ueber ? Thema.FeldHover : Thema.Feld;
            Color rand = Haupt ? Thema.Akzent : ueber ? Thema.FeldRandStark : Thema.FeldRand;
            Color schrift = Haupt ? Thema.AufAkzent : Thema.Text;
            // The disabled look takes precedence: pressed and hover shading apply only to an
            // enabled button.
            if (!Enabled)
            {
                flaeche = Sperre.Flaeche(flaeche, grund);
                rand = Sperre.Flaeche(rand, grund);
                schrift = Sperre.Schrift(schrift, flaeche);
            }
            else if (gedrueckt) flaeche = Thema.Misch(flaeche, Color.Black, 0.1f);
            else if (ueber && Haupt) flaeche = Thema.Misch(flaeche, Thema.Dunkel ? Color.Black : Color.White, 0.12f);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Thema.Fuelle(g, r, Thema.F(4), flaeche);
            Thema.Umriss(g, r, Thema.F(4), rand);
            if (Focused && ShowFocusCues)
                Sperre.Fokus(g, new RectangleF(2.5f, 2.5f, Width - 5f, Height - 5f), Thema.F(3));

            // Zeichen und Text zusammen mittig
            string t = Text ?? "";
            // z reserves 24 points for the 16-point pictogram plus a gap, and nothing when Zeichen
            // is empty.
            int tb = Thema.Breite(t, Font), z = zeichen.Length > 0 ? Thema.S(24) : 0;
            // The pictogram and the text are centred as one block. With width 120, text 60 and z
            // 24, x = 18. A block wider than the button starts 4 points from the left instead.
            int x = Math.Max(Thema.S(4), (Width - tb - z) / 2);
            if (z > 0)
            {
                float s = Thema.F(16);
                Piktogramm.Male(g, zeichen, new RectangleF(x, (Height - s) / 2f, s, s), schrift, Math.Max(1.2f, Thema.F(1.4f)));
            }
            g.SmoothingMode = SmoothingMode.None;
            Thema.Schreibe(g, t, Font, new Rectangle(x + z, 0, Math.Max(1, Width - x - z), Height), schrift);
        }
    }

    /// <summary>Ein Eingabefeld in den Farben des Themas; Zustand 4 färbt es als ungültig.</summary>
    public class Textfeld : TextBox
    {
        private int zustand;

        public Textfeld()
        {
            BorderStyle = BorderStyle.FixedSingle;
            Farben();
        }

        public int Zustand
        {
            get { return zustand; }
            set
            {
                // Setting the same state again does nothing and sends no accessibility event.
                if (zustand == value) return;
                zustand = value;
                Farben();
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }

        private void Farben()
        {
            // Only state 4 changes the look, to a background 18 % toward the error colour with
            // error-coloured text. Every other state looks normal.
            BackColor = zustand == 4 ? Thema.Misch(Thema.Feld, Thema.Fehler, 0.18f) : Thema.Feld;
            ForeColor = zustand == 4 ? Thema.Fehler : Thema.Text;
        }

        /// <summary>
        /// The colours are read from Thema again when the handle is created, which picks up a theme
        /// change between construction and display.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Farben(); }
    }

    /// <summary>Die rollende Seite eines Reiters.</summary>
    public class Rollfeld : Panel
    {
        public Rollfeld()
        {
            // Double buffering keeps the panel from flickering while it scrolls.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        // die gezeichneten Kinder nach dem Rollen neu malen, sonst bleiben Reste stehen
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(true); }
    }
}
