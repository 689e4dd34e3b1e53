using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Eine Einzelauswahl aus nebeneinander liegenden Feldern, selbst gezeichnet. Maus und
    /// Pfeiltasten, Pos1 und Ende wählen; Schirmleser sehen eine Gruppe von Optionsfeldern.
    /// Abgeleitete Klassen (Klappwahl) ersetzen Zeichnen, Maus und Tastatur.
    /// </summary>
    public class Segmente : Control
    {
        private readonly List<string> items = new List<string>();
        private int auswahl = -1;
        private int ueber = -1;
        private string tipp = "";
        private int feldbreite;

        /// <summary>Rollen für Schirmleser: das Ganze und ein Feld.</summary>
        protected AccessibleRole Gesamtrolle = AccessibleRole.Grouping;
        protected AccessibleRole Feldrolle = AccessibleRole.RadioButton;

        public event EventHandler SelectedIndexChanged;

        public Segmente()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        public List<string> Items { get { return items; } }

        public int SelectedIndex
        {
            get { return auswahl; }
            set
            {
                // -1 means nothing is selected. Any other out-of-range index throws.
                if (value < -1 || value >= items.Count) throw new ArgumentOutOfRangeException("value");
                // Setting the current index again raises neither the event nor a notification.
                if (value == auswahl) return;
                auswahl = value;
                Invalidate();
                if (IsHandleCreated)
                {
                    // The child at auswahl is announced as Focus while the control has focus,
                    // otherwise as Selection. With no selection, or with another accessibility
                    // object, a ValueChange for the whole control is sent. Notifications go out
                    // only once a handle exists.
                    if (AccessibilityObject is Zugang && auswahl >= 0)
                        AccessibilityNotifyClients(Focused ? AccessibleEvents.Focus : AccessibleEvents.Selection, auswahl);
                    else AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                }
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return auswahl >= 0 && auswahl < items.Count ? items[auswahl] : null; }
        }

        /// <summary>Breite eines Feldes in logischen Punkten; 0 teilt die Breite gleich auf.</summary>
        public int Feldbreite
        {
            get { return feldbreite; }
            set { feldbreite = Math.Max(0, value); Invalidate(); }
        }

        /// <summary>Der Tipp zum Ganzen, zugleich die Beschreibung für Schirmleser.</summary>
        public string Tipp
        {
            get { return tipp; }
            set { tipp = value ?? ""; AccessibleDescription = value; TippSetzen(); }
        }

        private void TippSetzen()
        {
            // Without a handle or a shared helper, nothing is set and OnHandleCreated catches up.
            // An empty tip passes null, which removes the tooltip.
            if (Zeile.Helfer != null && IsHandleCreated)
                try { Zeile.Helfer.SetToolTip(this, tipp.Length == 0 ? null : tipp); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (tipp.Length > 0) TippSetzen(); }

        /// <summary>Lage des Feldes i. Felder mit fester Breite verteilen den Rest als Lücken.</summary>
        protected virtual Rectangle Feld(int i)
        {
            // n is at least 1, which prevents division by zero when there are no items.
            int n = Math.Max(1, items.Count);
            if (feldbreite > 0 && n > 1)
            {
                // The field width is capped at Width/n so fields cannot overlap. With Width 300,
                // three items and Feldbreite 80 at scale 1: b=80 and gap=(300-240)/2=30, giving
                // fields at 0, 110 and 220.
                int b = Math.Min(Thema.S(feldbreite), Width / n);
                int luecke = (Width - n * b) / (n - 1);
                return new Rectangle(i * (b + luecke), 0, b, Height);
            }
            // Each edge is computed from the total width, so rounding does not accumulate and the
            // last field always ends at Width. With Width 100 and n=3: edges at 0, 33, 66 and 100.
            int x0 = Width * i / n, x1 = Width * (i + 1) / n;
            return new Rectangle(x0, 0, x1 - x0, Height);
        }

        private int Treffer(Point p)
        {
            // Gaps between fields return -1, so clicks there select nothing.
            for (int i = 0; i < items.Count; i++) if (Feld(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            int t = Treffer(e.Location);
            if (t >= 0) SelectedIndex = t;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int t = Treffer(e.Location);
            if (t != ueber) { ueber = t; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ueber = -1; Invalidate(); }

        protected override bool IsInputKey(Keys k)
        {
            switch (k & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                case Keys.Home: case Keys.End:
                    // Arrows, Pos1 and Ende reach OnKeyDown only without modifiers. With modifiers
                    // they keep their default handling.
                    return (k & Keys.Modifiers) == 0;
            }
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int n = items.Count, neu = auswahl;
            if (n == 0 || e.Modifiers != Keys.None) return;
            // Selection does not wrap at either end. With nothing selected, Right or Down picks
            // the first field and Left or Up does nothing.
            if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Up) && neu > 0) neu--;
            else if ((e.KeyCode == Keys.Right || e.KeyCode == Keys.Down) && neu < n - 1) neu++;
            else if (e.KeyCode == Keys.Home) neu = 0;
            else if (e.KeyCode == Keys.End) neu = n - 1;
            else return;
            SelectedIndex = neu;
            e.Handled = true;
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        /// <summary>Zeichnet ein Feld: gewählt in der Akzentfarbe, sonst als Eingabefeld.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color grund = Thema.Grund(this);
            using (var p = new SolidBrush(grund)) g.FillRectangle(p, ClientRectangle);
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle f = Feld(i);
                var r = new RectangleF(f.X + 0.5f, f.Y + 0.5f, f.Width - 1f, f.Height - 1f);
                bool gewaehlt = i == auswahl;
                Color flaeche = gewaehlt ? Thema.Akzent : i == ueber ? Thema.FeldHover : Thema.Feld;
                Color rand = gewaehlt ? Thema.Akzent : i == ueber ? Thema.FeldRandStark : Thema.FeldRand;
                Color schrift = gewaehlt ? Thema.AufAkzent : Thema.Text;
                if (!Enabled)
                {
                    flaeche = Sperre.Flaeche(flaeche, grund);
                    rand = Sperre.Flaeche(rand, grund);
                    // Disabled text is derived from the already dimmed fill.
                    schrift = Sperre.Schrift(schrift, flaeche);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Thema.Fuelle(g, r, Thema.F(4), flaeche);
                Thema.Umriss(g, r, Thema.F(4), rand);
                // With no selection, the focus cue sits on the first field, the one the arrow keys
                // would select next.
                if (Focused && ShowFocusCues && (gewaehlt || auswahl < 0 && i == 0))
                    Sperre.Fokus(g, new RectangleF(f.X + 1.5f, f.Y + 1.5f, f.Width - 3f, f.Height - 3f), Thema.F(4));
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, items[i], Font, f, schrift, TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new Zugang(this); }

        /// <summary>Das Ganze mit einem Kind je Feld.</summary>
        private class Zugang : ControlAccessibleObject
        {
            private readonly Segmente s;
            public Zugang(Segmente s) : base(s) { this.s = s; }
            public override AccessibleRole Role { get { return s.Gesamtrolle; } }
            public override string Value { get { return Convert.ToString(s.SelectedItem); } set { } }
            public override int GetChildCount() { return s.items.Count; }
            public override AccessibleObject GetChild(int i)
            {
                return i >= 0 && i < s.items.Count ? new Eintrag(s, this, i) : null;
            }
            public override AccessibleObject GetFocused()
            {
                // Focus is reported on a child only while the control has focus and a field is
                // selected.
                return s.Focused && s.auswahl >= 0 ? GetChild(s.auswahl) : base.GetFocused();
            }
            public override AccessibleObject GetSelected() { return GetChild(s.auswahl); }
        }

        private class Eintrag : AccessibleObject
        {
            private readonly Segmente s; private readonly AccessibleObject eltern; private readonly int i;
            public Eintrag(Segmente s, AccessibleObject eltern, int i) { this.s = s; this.eltern = eltern; this.i = i; }
            /// <summary>
            /// A child object can outlive a shrinking item list, hence the bounds check.
            /// </summary>
            public override string Name { get { return i < s.items.Count ? s.items[i] : ""; } set { } }
            public override AccessibleRole Role { get { return s.Feldrolle; } }
            public override AccessibleObject Parent { get { return eltern; } }
            public override Rectangle Bounds { get { return s.RectangleToScreen(s.Feld(i)); } }
            public override void DoDefaultAction() { if (s.Enabled) s.SelectedIndex = i; }
            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates z = AccessibleStates.Focusable | AccessibleStates.Selectable;
                    if (!s.Enabled) z |= AccessibleStates.Unavailable;
                    if (i == s.auswahl)
                    {
                        // A selected field reports both Selected and Checked, as a radio button or
                        // tab would.
                        z |= AccessibleStates.Selected | AccessibleStates.Checked;
                        if (s.Focused) z |= AccessibleStates.Focused;
                    }
                    return z;
                }
            }
        }
    }

    /// <summary>
    /// Die Reiterleiste des Flyouts: die Reiter nebeneinander, der gewählte in kräftiger
    /// Schrift mit einem Akzentstrich darunter. Bedienung wie Segmente.
    /// </summary>
    public class Reiter : Segmente
    {
        private float schriftgrad = 12.5f;

        public Reiter()
        {
            // The roles are read at query time, so setting them here is enough for the base
            // accessibility object.
            Gesamtrolle = AccessibleRole.PageTabList;
            Feldrolle = AccessibleRole.PageTab;
            Font = Thema.Schriftart(schriftgrad);
        }

        public float Schriftgrad
        {
            get { return schriftgrad; }
            set { schriftgrad = value; Font = Thema.Schriftart(value); Invalidate(); }
        }

        private Font Fett { get { return Thema.Schriftart(schriftgrad, true); } }

        // jeder Reiter so breit wie sein Text in fetter Schrift, so springt nichts beim Wechsel
        protected override Rectangle Feld(int i)
        {
            int x = 0;
            // Each tab is its bold text width plus 24 points, regardless of Width and Feldbreite.
            // Fields can therefore run past the right edge.
            for (int j = 0; j < i; j++) x += Thema.Breite(Items[j], Fett) + Thema.S(24);
            return new Rectangle(x, 0, Thema.Breite(Items[i], Fett) + Thema.S(24), Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var p = new SolidBrush(Thema.Grund(this))) g.FillRectangle(p, ClientRectangle);
            using (var p = new Pen(Thema.Trenner)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle f = Feld(i);
                bool gewaehlt = i == SelectedIndex;
                Color schrift = gewaehlt ? Thema.Text : Thema.Text2;
                if (!Enabled) schrift = Sperre.Schrift(schrift, Thema.Grund(this));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (gewaehlt)
                {
                    // The bar is 24 points shorter than the field, so it spans exactly the text
                    // width. A radius of half its height rounds its ends.
                    float b = Thema.F(3f), l = f.Width - Thema.F(24f);
                    Thema.Fuelle(g, new RectangleF(f.X + (f.Width - l) / 2f, Height - b, l, b), b / 2f, Thema.Akzent);
                    if (Focused && ShowFocusCues)
                        Sperre.Fokus(g, new RectangleF(f.X + 1.5f, 1.5f, f.Width - 3f, Height - b - 4f), Thema.F(4));
                }
                g.SmoothingMode = SmoothingMode.None;
                // Text is centred in the height above the 3-point bar.
                TextRenderer.DrawText(g, Items[i], gewaehlt ? Fett : Font,
                    new Rectangle(f.X, 0, f.Width, Height - Thema.S(3)), schrift, TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        }
    }
}
