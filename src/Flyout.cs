using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ZenlaLia;

namespace WinTorravo
{
    // Das aufklappbare Fenster am Benachrichtigungsfeld-Symbol: ohne Rahmen, mit
    // Reitern für Gerät, Aktionen und Support-Info, bedienbar per Tastatur.
    internal class Flyout : Form
    {
        // Maße, skalieren mit DPI (Thema.S) und Einstellung (Thema.Faktor)
        const double B = 520, P = 12, BANNER = 36, KOPF = 56, REITER = 40,
                     ZEILE = 26, ZEILE_BALKEN = 34, KACHEL = 48, KNOPF = 32, AKTION = 64,
                     LUECKE = 8, FUSS = 24, TITEL = 34, EINZUG = 16;
        const float ECKE = 8f;
        readonly Tray tray;
        readonly Aktionen aktionen;
        Stand stand;
        readonly Sammler sammler = new Sammler();
        readonly System.Windows.Forms.Timer takt = new System.Windows.Forms.Timer();
        Rectangle letzterAnker;
        DateTime versteckt = DateTime.MinValue;
        DateTime statusBis = DateTime.MaxValue;
        float beschriftung = 90;
        readonly Dictionary<string, Infozeile> zeilen = new Dictionary<string, Infozeile>();
        readonly Dictionary<string, Kachel> kacheln = new Dictionary<string, Kachel>();
        readonly Dictionary<string, Control> knoepfe = new Dictionary<string, Control>();
        string signatur = "";
        DateTime letzteDeckelMeldung = DateTime.MinValue;
        volatile bool netzGeaendert;
        readonly Telefonsammler tsammler = new Telefonsammler();
        DateTime tgelesen = DateTime.MinValue;

        int[] reiterSeiten;
        double hoeheGeraet, hoeheAktionen, hoeheTelefon;
        bool rolltGeraet, rolltAktionen;
        double fussOben;
        Bannerzeile banner;
        Kopfzeile kopf;
        ZenlaLia.Hinweis dienstStand;
        ZenlaLia.Leuchtpunkt dienstLeuchte;
        bool dienstZeigen, leuchteZeigen;
        ZenlaLia.Reiter reiter;
        Panel seiteGeraet, seiteAktionen, seiteTelefon;
        ZenlaLia.Hinweis status;
        ZenlaLia.Laufbalken balken;
        ZenlaLia.Zeile fuss;
        ZenlaLia.Verweis diagnose;
        ZenlaLia.Zeichenknopf zahnrad;
        Knopf supportInfoKnopf, aktualisierenKnopf;
        // Energie-Karte
        ZenlaLia.Segmente deckelWahl;
        ZenlaLia.Textfeld minutenFeld;
        ZenlaLia.Zeile deckelHinweis, deckelUeber, nachZeile, minutenZeile;
        bool stumm;
        // Support-Info-Reiter
        Telefonliste telefonListe;
        Karte telefonKarte;
        ZenlaLia.Zeile telefonKopf, telefonBuchText;
        Knopf telefonKopieren, telefonSpeichern;
        ZenlaLia.Kippschalter telefonBuch;
        Supportdaten tdaten;
        List<Telefonzeile> tzeilen;
        double telefonBreite, telefonOben;

        bool DienstDa { get { return stand != null && stand.DienstDa; } }
        Konfig Konfig { get { return tray.Konfig; } }

        // gerade eben versteckt, damit der Klick aufs Symbol es nicht gleich wieder öffnet
        public bool GeradeVersteckt
        {
            get { return (DateTime.UtcNow - versteckt).TotalMilliseconds < 400; }
        }

        public Flyout(Tray t)
        {
            tray = t;
            aktionen = new Aktionen(this);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None; // ohne, sonst rechnet WinForms die Bemaßung zweimal
            KeyPreview = true;
            DoubleBuffered = true;
            Font = Thema.Schriftart(12.5f);
            Text = "Win-TorraVo";
            Width = Thema.S((float)B);
            buchstabieren = tray.Konfig.Buchstabieren;
            aktiverReiter = GemerkterReiter();
            takt.Interval = 150;
            takt.Tick += Tick;
            Aufbau();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x80 | 0x08; // Toolfenster, immer oben
                // Schatten nur vor Windows 11
                if (!Win32.Windows11) p.ClassStyle |= 0x20000; // CS_DROPSHADOW
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Win32.RundeEcken(Handle, ColorTranslator.ToWin32(Thema.Trenner));
            Runde();
        }

        // nach jeder Größenänderung neu runden, Region verwirft die alte
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Runde();
        }

        void Runde()
        {
            if (!IsHandleCreated || Width <= 0 || Height <= 0) return;
            using (GraphicsPath p = Thema.Rund(new RectangleF(0, 0, Width, Height), Thema.F(ECKE)))
            {
                Region alt = Region;
                Region = new Region(p);
                if (alt != null) alt.Dispose();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (fussOben > 0 && !meldungLaeuft)
            {
                using (Pen trenner = new Pen(Thema.Trenner))
                    e.Graphics.DrawLine(trenner, 1, Thema.F((float)fussOben), Width - 1, Thema.F((float)fussOben));
            }
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Thema.Umriss(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f),
                Thema.F(ECKE), Thema.FeldRandStark, 1f);
        }

        // Wegklicken schließt auch
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (Visible) Verstecke();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Verstecke();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Schließen durch den Benutzer versteckt nur
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Verstecke();
            }
            base.OnFormClosing(e);
        }

        void Verstecke()
        {
            versteckt = DateTime.UtcNow;
            Hide();
            if (meldungDa && !meldungLaeuft) StatusAus(); // eine fertige Meldung verschwindet mit
        }

        // am Symbol aufklappen
        public void Zeige(Rectangle anker)
        {
            letzterAnker = anker;
            Platziere();
            if (!Visible) Show();
            Activate();
            Aktualisiere();
        }

        // Sammeln startet immer, auch wenn das Fenster gerade zu ist
        public void Aktualisiere()
        {
            sammler.Starte(Konfig, tray.Geraet, tray.Deckel != null ? tray.Deckel.DeckelZu : -1);
            takt.Start();
            if (aktiverReiter == 2
                && TelefonAlt(30)) StarteTelefon();
        }
        public void ReiterSetzen(int i)
        {
            int s = reiterSeiten != null ? Array.IndexOf(reiterSeiten, i) : -1;
            if (reiter != null && s >= 0) reiter.SelectedIndex = s;
        }

        // ob der Aktionen-Reiter da ist. "auto": sobald eine Funktion sichtbar ist.
        // Die Supportkarte zählt mit, ohne sie gäbe es einen Reiter mit leerer Seite.
        bool AktionenZeigen()
        {
            Konfig k = Konfig;
            if (k.AktionenReiter == Schalter.Aus) return false;
            if (k.AktionenReiter == Schalter.An) return true;
            return Kacheln().Count > 0 || EnergieDa() || Knoepfe().Count > 0 || SupportDa();
        }

        // kann aus einem anderen Thread kommen, der Takt greift es auf
        public void NetzGeaendert()
        {
            netzGeaendert = true;
        }

        public void Konfiguriere()
        {
            Aufbau();
            if (Visible) Aktualisiere();
        }

        public void ThemaWechsel()
        {
            Thema.Faerbe(this);
            if (IsHandleCreated) Win32.RundeEcken(Handle, System.Drawing.ColorTranslator.ToWin32(Thema.Trenner));
            Invalidate(true);
        }

        // auf dem Bildschirm des Ankers, an der Seite der Task-Leiste
        void Platziere()
        {
            Rectangle a = letzterAnker;
            Screen bildschirm = Screen.FromPoint(new Point(a.X, a.Y));
            Rectangle f = bildschirm.WorkingArea;
            Rectangle g = bildschirm.Bounds;
            int e = Thema.S((float)P);
            int x, y;
            if (f.Bottom < g.Bottom) { y = f.Bottom - e - Height; x = a.X + a.Width / 2 - Width / 2; }
            else if (f.Top > g.Top) { y = f.Top + e; x = a.X + a.Width / 2 - Width / 2; }
            else if (f.Right < g.Right) { x = f.Right - e - Width; y = a.Y + a.Height / 2 - Height / 2; }
            else if (f.Left > g.Left) { x = f.Left + e; y = a.Y + a.Height / 2 - Height / 2; }
            else { x = a.X - Width / 2; y = a.Y - Height - e; }
            x = Math.Max(f.Left + e, Math.Min(x, f.Right - e - Width));
            y = Math.Max(f.Top + e, Math.Min(y, f.Bottom - e - Height));
            Location = new Point(x, y);
        }

        void Tick(object q, EventArgs e)
        {
            if (sammler.Fertig)
            {
                sammler.Fertig = false;
                stand = sammler.Ergebnis;
                Fuelle();
            }
            if (tsammler.Fertig)
            {
                tsammler.Fertig = false;
                TelefonGelesen();
            }
            if (netzGeaendert && Visible && !sammler.Laeuft)
            {
                netzGeaendert = false;
                Aktualisiere();
            }
            Deckelwache dw = tray.Deckel;
            if (dw != null && Visible && stand != null && stand.Energie != null)
            {
                if (dw.CountdownLaeuft)
                {
                    Melde(T("Deckel zu") + ": " +
                          Sprache.T("Energie sparen in {0}", Dauer(dw.CountdownRest)), 1, false);
                }
                else if (dw.LetztesZeit > letzteDeckelMeldung)
                {
                    letzteDeckelMeldung = dw.LetztesZeit;
                    Melde("Energie: " + Sprache.T(dw.Letztes), 2, true, 5000);
                }
                Infozeile dz;
                if (zeilen.TryGetValue("en:deckel", out dz))
                {
                    string t = Deckeltext(stand.Energie);
                    if (dz.Wert != t) dz.Wert = t;
                }
                if (dw.CountdownLaeuft) takt.Start(); // der Takt läuft normal nicht mehr nach dem Sammeln
            }
            if (DateTime.UtcNow > statusBis)
            {
                statusBis = DateTime.MaxValue;
                StatusAus();
            }
            if (!sammler.Laeuft && !tsammler.Laeuft
                && statusBis == DateTime.MaxValue && !meldungLaeuft) takt.Stop();
        }

        static string T(string s) { return Sprache.T(s); }

        // zuletzt gewählter Reiter, 0 Gerät, 1 Aktionen, 2 Support-Info
        const string MERKPFAD = @"Software\IxreTor\Win-TorraVo";
        const string MERKSCHLUESSEL = @"HKEY_CURRENT_USER\" + MERKPFAD;
        int GemerkterReiter()
        {
            try
            {
                object w = Registry.GetValue(MERKSCHLUESSEL, "Reiter", null);
                return w is int && ((int)w == 1 || (int)w == 2) ? (int)w : 0;
            }
            catch { return 0; }
        }
        void MerkeReiter()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(MERKPFAD))
                    k.SetValue("Reiter", aktiverReiter, RegistryValueKind.DWord);
            }
            catch { }
        }

        void Aufbau()
        {
            SuspendLayout();
            foreach (Control c in Controls.Cast<Control>().ToArray()) c.Dispose();
            Controls.Clear();
            zeilen.Clear();
            kacheln.Clear();
            knoepfe.Clear();
            banner = null; deckelWahl = null; minutenFeld = null; deckelHinweis = null;
            deckelUeber = nachZeile = minutenZeile = null;

            Konfig k = Konfig;
            if ((k.BannerText.Length > 0 || k.BannerLogo.Length > 0) && Lizenz.Hat("banner"))
            {
                // Programm-Banner, der oberste Block, vor dem Kopf
                banner = new Bannerzeile { Text = k.BannerText };
                try
                {
                    if (k.BannerGrund.Length > 0) banner.Grund = ColorTranslator.FromHtml(k.BannerGrund);
                    if (k.BannerSchrift.Length > 0) banner.Schrift = ColorTranslator.FromHtml(k.BannerSchrift);
                }
                catch { /* Hexfarbe fehlerhaft, die Vorgabe bleibt */ }
                try
                {
                    if (k.BannerLogo.Length > 0 && File.Exists(k.BannerLogo))
                        using (Image i = Image.FromFile(k.BannerLogo)) banner.Logo = new Bitmap(i);
                }
                catch (Exception ex) { Protokoll.Warn("Banner-Logo: " + ex.Message); }
                Controls.Add(banner);
            }
            kopf = new Kopfzeile { Oben = banner == null };
            Controls.Add(kopf);
            dienstStand = new ZenlaLia.Hinweis { Leiste = false, Stark = true, Punkt = 12,
                Font = Thema.Schriftart(12f) };
            Controls.Add(dienstStand);
            dienstLeuchte = new ZenlaLia.Leuchtpunkt { Visible = false };
            Controls.Add(dienstLeuchte);
            var seiten = new List<int> { 0 };
            if (AktionenZeigen()) seiten.Add(1);
            if (k.Telefonansicht) seiten.Add(2);
            reiterSeiten = seiten.ToArray();
            reiter = new ZenlaLia.Reiter { Schriftgrad = 14f };
            foreach (int i in reiterSeiten)
                reiter.Items.Add(T(i == 1 ? "Aktionen" : i == 0 ? "Gerät" : "Support-Info"));
            if (Array.IndexOf(reiterSeiten, aktiverReiter) < 0) aktiverReiter = 0;
            reiter.SelectedIndex = Array.IndexOf(reiterSeiten, aktiverReiter);
            reiter.SelectedIndexChanged += delegate
            {
                if (reiter.SelectedIndex >= 0 && reiterSeiten[reiter.SelectedIndex] != aktiverReiter)
                {
                    aktiverReiter = reiterSeiten[reiter.SelectedIndex];
                    MerkeReiter();
                    Lege();
                    if (aktiverReiter == 2 && TelefonAlt(60)) StarteTelefon();
                }
            };
            Controls.Add(reiter);
            // je Reiter ein Rollfeld, Lege zeigt das aktive
            seiteGeraet = new Rollfeld { AutoScroll = true, BackColor = Thema.Flaeche };
            Controls.Add(seiteGeraet);
            seiteAktionen = new Rollfeld { AutoScroll = true, BackColor = Thema.Flaeche };
            Controls.Add(seiteAktionen);
            seiteTelefon = new Rollfeld { AutoScroll = true, BackColor = Thema.Flaeche };
            Controls.Add(seiteTelefon);
            telefonListe = null;
            telefonKarte = null; telefonKopf = null; telefonKopieren = telefonSpeichern = null;
            telefonBuch = null; telefonBuchText = null;
            status = new ZenlaLia.Hinweis { Leiste = false, Stark = true, Punkt = 12,
                Visible = false, Ansagen = true, Font = Thema.Schriftart(12f) };
            Controls.Add(status);
            balken = new ZenlaLia.Laufbalken { Visible = false };
            Controls.Add(balken);
            if (meldungDa) // der Reiter kommt neu auf, die Meldung bleibt
            {
                status.Ansagen = false;
                status.Zeige(meldungArt, meldungText);
                status.Ansagen = true;
                balken.Wert = -1;
                balken.Visible = meldungLaeuft;
            }
            supportInfoKnopf = Bau.NeuKnopf(T("Support-Info kopieren"), "haupt", "kopie");
            supportInfoKnopf.Font = Thema.Schriftart(12.5f, true);
            supportInfoKnopf.Click += delegate
            {
                if (aktiverReiter == 2) TelefonAuftrag(1);
                else SupportInfoKopieren();
            };
            supportInfoKnopf.Visible = Konfig.SupportInfo;
            Controls.Add(supportInfoKnopf);
            aktualisierenKnopf = Bau.NeuKnopf(T("Aktualisieren"));
            aktualisierenKnopf.Font = Thema.Schriftart(12.5f);
            aktualisierenKnopf.Click += delegate
            {
                StatusAus();
                if (aktiverReiter == 2) tgelesen = DateTime.MinValue;
                Aktualisiere();
            };
            Controls.Add(aktualisierenKnopf);
            fuss = (ZenlaLia.Zeile)Bau.NeuText("", "schwach", 12);
            Controls.Add(fuss);
            diagnose = Bau.NeuVerweis(T("Diagnose"), "akzent", 12, true);
            diagnose.Click += delegate { Diagnose(); };
            Controls.Add(diagnose);
            zahnrad = new ZenlaLia.Zeichenknopf { Bild = "konfig", Glyphe = Systemzeichen.EINSTELLUNGEN, Schild = Tray.EinstellungenMitUac };
            zahnrad.Click += delegate { tray.EinstellungenZeigen(); };
            Controls.Add(zahnrad);

            beschriftung = Beschriftungsbreite();
            const double w = B - 2 * P;
            BaueGeraet(w);
            BaueAktionen(w);
            // passt eine Seite nicht auf den Bildschirm, rollt sie; dafür in der
            // schmaleren Breite neben der Rollleiste neu aufbauen
            double verf = Verfuegbar();
            rolltGeraet = verf > 0 && hoeheGeraet > verf;
            rolltAktionen = verf > 0 && hoeheAktionen > verf;
            if (rolltGeraet || rolltAktionen)
            {
                foreach (Control c in seiteGeraet.Controls.Cast<Control>().ToArray()) c.Dispose();
                seiteGeraet.Controls.Clear();
                foreach (Control c in seiteAktionen.Controls.Cast<Control>().ToArray()) c.Dispose();
                seiteAktionen.Controls.Clear();
                zeilen.Clear(); kacheln.Clear(); knoepfe.Clear();
                deckelWahl = null; minutenFeld = null; deckelHinweis = null;
                deckelUeber = nachZeile = minutenZeile = null;
                double wr = Rollbreite() - SystemInformation.VerticalScrollBarWidth / Thema.Faktor - 8;
                BaueGeraet(rolltGeraet ? wr : w);
                BaueAktionen(rolltAktionen ? wr : w);
            }
            if (k.Telefonansicht) BaueTelefon(Rollbreite() - SystemInformation.VerticalScrollBarWidth / Thema.Faktor - 8);

            signatur = Signatur();
            Thema.Faerbe(this);
            Sperren();
            FuelleKopf();
            Lege();
            ResumeLayout();
        }

        // Unfertige Energie-Funktionen bleiben sichtbar, aber gesperrt
        void Sperren()
        {
            if (Fertig("energie")) return;
            foreach (ZenlaLia.Zeile z in new[] { deckelUeber, nachZeile, minutenZeile })
                if (z != null) z.ForeColor = ZenlaLia.Sperre.Schrift(Thema.Text, Thema.Karte);
            if (deckelHinweis != null) deckelHinweis.ForeColor = Thema.Text3;
            if (deckelWahl != null) deckelWahl.AccessibleDescription = T("In Arbeit");
        }
        // Rollbreite, vom Inhaltstext unabhängig
        static double Rollbreite() { return 506; }

        // die längste Beschriftung, höchstens 150
        float Beschriftungsbreite()
        {
            Font f = Thema.Schriftart(12f);
            float m = 90;
            foreach (Reihe r in Reihen()) m = Math.Max(m, Thema.Breite(r.Beschriftung, f) / Thema.Faktor + 12);
            foreach (string beschriftung in new[] { "Akku", "Deckel", "Zuklappen", "Energiesparplan",
                "Telefon", "E-Mail" })
                m = Math.Max(m, Thema.Breite(T(beschriftung), f) / Thema.Faktor + 12);
            return Math.Min(m, 150);
        }

        string Signatur()
        {
            StringBuilder s = new StringBuilder();
            foreach (Reihe r in Reihen()) s.Append(r.Schluessel).Append(r.Anteil >= 0 ? "+" : "").Append('|');
            s.Append('#');
            foreach (Kachelplan p in Kacheln()) s.Append(p.Schluessel).Append('|');
            s.Append('#');
            foreach (Knopfplan p in Knoepfe()) s.Append(p.Schluessel).Append('|');
            s.Append('#').Append(Konfig.Telefonansicht ? "tel" : "").Append(AktionenZeigen() ? "+akt" : "");
            s.Append('#').Append(SupportDa() ? "support" : "")
             .Append('#').Append(EnergieDa() ? "energie" : "")
             .Append(Konfig.DeckelModi ? "+deckel" : "")
             .Append(Konfig.SchlafAktionen ? "+schlaf" : "")
             .Append('#').Append(Sprache.Code); // andere Oberflaechensprache, anderer Text
            return s.ToString();
        }

        // baut neu auf, sobald sich die Menge der Zeilen ändert, sonst nur die Werte
        void Fuelle()
        {
            string s = Signatur();
            if (s != signatur) { Aufbau(); if (Visible && reiter != null) reiter.Focus(); return; }
            FuelleKopf();
            Infozeile z;
            foreach (Reihe r in Reihen()) if (zeilen.TryGetValue(r.Schluessel, out z))
            {
                z.Text = r.Beschriftung;
                z.Wert = r.Wert; z.Kopie = r.Kopie; z.Anteil = r.Anteil; z.Warn = r.Warn;
                z.Kopierbar = r.Kopierbar; z.Tipp = r.Tipp;
            }
            Kachel k;
            foreach (Kachelplan p in Kacheln()) if (kacheln.TryGetValue(p.Schluessel, out k))
            {
                k.Titel = p.Titel; k.Zustand = p.Zustand; k.Schalter.Setze(p.An);
                k.Enabled = p.Aktiv; k.Schild = p.Schild ? T("Administratorrechte nötig") : "";
            }
            Control c;
            foreach (Knopfplan p in Knoepfe()) if (knoepfe.TryGetValue(p.Schluessel, out c))
            {
                Aktionskachel ak = c as Aktionskachel;
                if (ak != null)
                {
                    ak.Gesperrt = !p.Aktiv; ak.Grund = p.Grund;
                    ak.Schild = p.Schild ? T("Administratorrechte nötig") : "";
                }
                else c.Enabled = p.Aktiv;
            }
            if (zahnrad != null) { bool mitSchild = Tray.EinstellungenMitUac; zahnrad.Schild = mitSchild; zahnrad.Tipp = mitSchild ? T("Einstellungen") + " · " + T("Administratorrechte nötig") : T("Einstellungen"); }
            Infozeile e;
            if (EnergieDa())
            {
                if (zeilen.TryGetValue("en:akku", out e)) e.Wert = Aktionen.Akkutext(stand.Energie);
                if (zeilen.TryGetValue("en:deckel", out e)) e.Wert = Deckeltext(stand.Energie);
                if (zeilen.TryGetValue("en:zuklappen", out e))
                {
                    e.Wert = Zuklapptext(stand.Energie);
                    e.Tipp = Zuklappdetails(stand.Energie);
                }
                if (zeilen.TryGetValue("en:schema", out e))
                {
                    e.Wert = Aktionen.Schematext(stand.Energie);
                    e.Tipp = Aktionen.Schemadetails(stand.Energie);
                }
                if (minutenFeld != null && !minutenFeld.Focused)
                {
                    stumm = true;
                    minutenFeld.Text = tray.Deckel.Minuten.ToString(Sprache.Zahlen);
                    minutenFeld.Zustand = 0;
                    stumm = false;
                }
                HinweisSetzen();
            }
            fuss.Text = Fusstext();
        }

        void FuelleKopf()
        {
            Geraetedaten g = tray.Geraet;
            kopf.Titel = g.Rechnername;
            kopf.Version = Programm.VersionKurz;
            string modell = g.HerstellerModell;
            kopf.Untertitel = (modell.Length > 0 ? modell + " · " : "") + g.Betriebssystem;
            if (stand == null)
            {
                dienstStand.Art = 1;
                dienstStand.Text = T("Wird geprüft…");
            }
            else if (stand.DienstDa)
            {
                dienstStand.Art = 2;
                dienstStand.Text = T("Dienst verbunden");
            }
            else
            {
                dienstStand.Art = 0;
                dienstStand.Text = T("Dienst nicht erreichbar");
            }
            // "auto": nur wenn der Dienst antwortet oder installiert ist;
            // die Leuchte, sobald er nicht antwortet
            Schalter zeige = Konfig.DienstAnzeige;
            dienstZeigen = zeige == Schalter.An
                || (zeige == Schalter.Auto && stand != null && (stand.DienstDa || stand.DienstInstalliert));
            dienstStand.Visible = dienstZeigen;
            leuchteZeigen = dienstZeigen && stand != null && !stand.DienstDa;
            dienstLeuchte.Visible = leuchteZeigen;
            LegeDienststand(banner != null ? BANNER : 0.0);
            kopf.AccessibleName = kopf.Titel + ", " + kopf.Untertitel;
            kopf.Invalidate();
            fuss.Text = Fusstext();
        }

        string Fusstext()
        {
            Konfig k = Konfig;
            string zeit = stand != null
                ? Sprache.T("Aktualisiert {0}", stand.Zeit.ToString("t", Sprache.Zahlen))
                : T("Wird gelesen…");
            if (k.Fehler.Length > 0) zeit += " · " + T("Konfigurationsdatei fehlerhaft, Vorgaben gelten");
            else if (k.Profil.Length > 0) zeit += " · " + T("Profil") + " " + k.Profil;
            else if (!k.Vorhanden) zeit += " · " + T("Vorgaben");
            return zeit;
        }

        // ----------------------------------------------------------------- Inhalte --

        List<Reihe> Reihen()
        {
            List<Reihe> r = new List<Reihe>();
            Konfig k = Konfig;
            Geraetedaten g = tray.Geraet;
            Stand s = stand;
            string wird = T("Wird gelesen…");
            string fehlt = T(g.Vollstaendig ? "Nicht verfügbar" : "Wird gelesen…");

            if (k.InfoHostname) r.Add(new Reihe("name", T("Gerätename"), g.Rechnername));
            if (k.InfoBenutzer) r.Add(new Reihe("benutzer", T("Benutzer"), g.Benutzer));
            if (k.InfoDomaene) r.Add(new Reihe("domaene", T("Domäne"),
                (g.Domaene.Length > 0 ? g.Domaene + " · " : "") +
                T(g.DomaeneBeigetreten ? "Domäne" : "Arbeitsgruppe"))
                { Kopie = g.Domaene, Kopierbar = g.Domaene.Length > 0 });
            if (k.InfoEntra) r.Add(new Reihe("entra", T("Entra ID"), Aktionen.Entratext(g)) {
                Kopie = g.EntraMandant, Kopierbar = g.EntraMandant.Length > 0, Tipp = Aktionen.Entradetails(g) });
            if (k.InfoIntune && s != null && s.Intune != null && s.Intune.Vorhanden) r.Add(new Reihe(
                "intune", T("Intune"), Aktionen.Intunetext(s.Intune)) {
                Kopierbar = false,
                Tipp = s.Intune.Upn + (s.Intune.Erfolg != DateTime.MinValue
                    ? "\n" + Sprache.T("Zuletzt erfolgreich {0}", s.Intune.Erfolg.ToString("g", Sprache.Zahlen)) : ""),
                Warn = !s.Intune.ZuletztErfolgreich && (s.Intune.Zugriff != DateTime.MinValue || s.Intune.Fehler != DateTime.MinValue) });
            if (k.InfoHerstellerModell) r.Add(new Reihe("modell", T("Modell"),
                g.HerstellerModell.Length > 0 ? g.HerstellerModell : fehlt) { Tipp = g.Rohtext });
            if (k.InfoSeriennummer) r.Add(new Reihe("serie", T("Seriennummer"),
                g.Seriennummer.Length > 0 ? g.Seriennummer : fehlt));
            if (k.InfoCpu) r.Add(new Reihe("cpu", T("Prozessor"),
                g.Cpu + (g.Kerne > 0 ? " · " + T("{0} Kerne").Replace("{0}", g.Kerne.ToString(Sprache.Zahlen)) : "")));
            if (k.InfoRam) r.Add(new Reihe("ram", T("Arbeitsspeicher"),
                s != null ? Sprache.T("{0} belegt von {1}",
                    Sprache.GB(s.RamBelegt), Sprache.GB(s.RamGesamt)) : wird)
                {
                    Anteil = s != null && s.RamGesamt > 0
                        ? (int)(s.RamBelegt * 100 / s.RamGesamt) : -1,
                    Kopierbar = false
                });
            if (k.InfoDatentraeger && s != null)
                foreach (Laufwerk w in s.Laufwerke)
                {
                    Reihe lw = new Reihe("lw:" + w.Name, T("Datenträger") + " (" + w.Name + ")",
                        Sprache.T("{0} frei von {1}", Sprache.GB(w.Frei), Sprache.GB(w.Gesamt)))
                    {
                        Anteil = 100 - w.ProzentFrei,
                        Warn = w.ProzentFrei < k.WarnUnterProzentFrei,
                        Kopierbar = false
                    };
                    if (lw.Warn) lw.Wert = lw.Wert + " · " + T("wenig frei");
                    r.Add(lw);
                }
            else if (k.InfoDatentraeger && k.Laufwerke.Length > 0)
                r.Add(new Reihe("lw:?", T("Datenträger"), wird) { Kopierbar = false });
            if (s != null)
            {
                // Nummern erst, wenn es mehrere Verbindungen derselben Art gibt
                var zaehle = new Dictionary<string, int>();
                var anzeige = new List<Verbindung>();
                foreach (Verbindung v in s.Netz)
                {
                    if (v.Art == "WLAN" && k.NetzWlan == Schalter.Aus) continue;
                    if (v.Art == "VPN" && k.NetzVpn == Schalter.Aus) continue;
                    if (anzeige.Count >= 6) break;
                    anzeige.Add(v);
                    zaehle[v.Art] = zaehle.ContainsKey(v.Art) ? zaehle[v.Art] : 0;
                    zaehle[v.Art]++;
                }
                bool sys6 = k.NetzIpv6 && Netz.Ipv6SystemAus();
                var je = new Dictionary<string, int>();
                foreach (Verbindung v in anzeige)
                {
                    je[v.Art] = je.ContainsKey(v.Art) ? je[v.Art] : 0; je[v.Art]++;
                    string n = Aktionen.Artname(v.Art) + (zaehle[v.Art] > 1 ? " " + je[v.Art].ToString(Sprache.Zahlen) : "");
                    if (k.NetzIpv4)
                        r.Add(new Reihe("netz:" + v.Name, n, Aktionen.Netztext(v, k) +
                            (v.Ssid.Length > 0 && k.NetzWlan != Schalter.Aus ? " · " + v.Ssid : ""))
                        { Bild = v.Art == "WLAN" ? "wlan" : v.Art == "WWAN" ? "wwan"
                                  : v.Art == "VPN" ? "vpn" : "netz",
                          Kopie = v.Adresse, Kopierbar = v.Adresse.Length > 0,
                          Tipp = Aktionen.Netzdetails(v) });
                    if (k.NetzIpv6)
                    {
                        Reihe zeile = new Reihe("v6:" + v.Name, "IPv6" + (anzeige.Count > 1 ? " " + n : ""),
                            Aktionen.Ipv6Text(v, sys6));
                        string adresse = v.Ipv6.Count > 0 ? v.Ipv6[0] : v.Ipv6LinkLocal;
                        zeile.Kopie = adresse; zeile.Kopierbar = adresse.Length > 0 && v.Ipv6An && !sys6;
                        if (v.Ipv6.Count > 0 || v.Ipv6LinkLocal.Length > 0)
                            zeile.Tipp = string.Join(", ", v.Ipv6.ToArray()) + (v.Ipv6LinkLocal.Length > 0 ? (v.Ipv6.Count > 0 ? ", " : "") + v.Ipv6LinkLocal : "");
                        r.Add(zeile);
                    }
                }
            }
            else if (k.NetzIpv4 || k.NetzIpv6) r.Add(new Reihe("netz:?", T("Netz"), wird) { Kopierbar = false });
            if (k.InfoBetriebssystem) r.Add(new Reihe("os", T("Windows"), g.Betriebssystem + " · Build " + g.Build));
            if (k.InfoBetriebszeit) r.Add(new Reihe("zeit", T("Betriebszeit"),
                s != null ? Aktionen.Betriebszeittext(s.Betriebszeit) +
                    (s.NeustartAusstehend ? " · " + T("Neustart ausstehend") : "")
                : wird) { Warn = s != null && s.NeustartAusstehend, Kopierbar = false });
            // Laufzustand jedes überwachten Dienstes
            if (s != null) foreach (Dienststand ds in s.Dienste)
            {
                Reihe zeile = new Reihe("dienst:" + ds.Was.Dienst, ds.Was.Titel, Aktionen.Diensttext(ds));
                zeile.Kopierbar = false;
                r.Add(zeile);
            }
            if (s != null && s.Update != null)
            {
                string st = Rohr.Text(s.Update, "stand");
                if (st == "verfuegbar" || st == "laedt" || st == "bereit" || st == "installiert"
                    || st == "aus" || st == "fehler")
                {
                    Reihe zeile = new Reihe("update", T("Update"),
                        Updatetext(st, s.Update));
                    zeile.Kopierbar = false;
                    r.Add(zeile);
                }
            }
            // die Bildmarke aus dem Schlüssel, wo keine gesetzt ist
            foreach (Reihe z in r) if (z.Bild.Length == 0) z.Bild = Bildfuer(z.Schluessel);
            return r;
        }

        static string Bildfuer(string schluessel)
        {
            string[,] zuordnung = { { "name", "modell" }, { "benutzer", "benutzer" }, { "domaene", "domaene" },
                { "entra", "entra" }, { "intune", "intune" }, { "modell", "modell" }, { "serie", "serie" },
                { "cpu", "cpu" }, { "ram", "ram" }, { "lw:", "datentraeger" }, { "netz:", "netz" },
                { "v6:", "netz" }, { "os", "windows" }, { "zeit", "uhr" }, { "dienst:", "dienst" }, { "update", "sync" } };
            for (int i = 0; i < zuordnung.GetLength(0); i++)
                if (schluessel == zuordnung[i, 0] ||
                    (zuordnung[i, 0].EndsWith(":") && schluessel.StartsWith(zuordnung[i, 0])))
                    return zuordnung[i, 1];
            return "";
        }
        // Text der Update-Zeile aus dem Update-Stand des Dienstes
        static string Updatetext(string st, Dictionary<string, object> u)
        {
            string neu = Rohr.Text(u, "neu");
            string text = Rohr.Text(u, "text");
            // Zielversion ohne die Revision
            string[] versTeile = neu.Split('.');
            if (versTeile.Length == 4) neu = versTeile[0] + "." + versTeile[1] + "." + versTeile[2];
            switch (st)
            {
                case "verfuegbar":
                    return Sprache.T("Update verfügbar: {0}", neu);
                case "laedt":
                    return Sprache.T("Update wird geladen…");
                case "bereit":
                    return Sprache.T("Update bereit: {0}", neu); // bereit, noch nicht ausgeführt
                case "installiert":
                    return Sprache.T("Update wird installiert…");
                case "aus":
                    return Sprache.T(Lizenz.ERZWINGEN ? "Updates abgeschaltet (Lizenz)" : "Updates abgeschaltet");
                case "fehler":
                    return Sprache.T("Update fehlgeschlagen: {0}", text);
                default:
                    return text;
            }
        }
        // die Arbeitsfläche abzüglich Rand, Kopf, Banner, Reiterleiste, Knöpfe und Fuß
        double Verfuegbar()
        {
            try
            {
                Rectangle arbeit = Screen.FromPoint(letzterAnker.X == 0 && letzterAnker.Y == 0
                    ? System.Windows.Forms.Cursor.Position : new Point(letzterAnker.X, letzterAnker.Y)).WorkingArea;
                double oben = (banner != null ? BANNER : 0) + KOPF + REITER + LUECKE;
                double unten = LUECKE + KNOPF + LUECKE + FUSS + 8;
                return arbeit.Height / Thema.Faktor - 2 * P - oben - unten;
            }
            catch { return 0; }
        }

        // die Geräteseite, eine Karte mit einer Zeile je Reihe
        void BaueGeraet(double w)
        {
            Panel p = seiteGeraet;
            double y = 6;
            Karte karte = new Karte();
            p.Controls.Add(karte);
            foreach (Reihe r in Reihen())
            {
                Infozeile z = Zeile(r.Beschriftung, r.Wert);
                z.Kopie = r.Kopie; z.Anteil = r.Anteil; z.Warn = r.Warn;
                z.Kopierbar = r.Kopierbar; z.Tipp = r.Tipp; z.Bild = r.Bild;
                double hoehe = r.Anteil >= 0 ? ZEILE_BALKEN : ZEILE;
                Bau.Platz(z, 7, y, w - 14, hoehe);
                karte.Controls.Add(z);
                zeilen[r.Schluessel] = z;
                y += hoehe;
            }
            y += 6;
            Bau.Platz(karte, 0, 0, w, y);
            hoeheGeraet = y;
        }

        void Kopiert(object q, EventArgs e)
        {
            Infozeile z = q as Infozeile;
            if (z == null) return;
            try
            {
                Clipboard.SetText(z.Kopie);
                Melde(Sprache.T("{0} kopiert", z.Text), 2, true, 2500);
            }
            catch (Exception ex) { Melde("Fehler: " + ex.Message, 4, true, 5000); }
        }

        // --------------------------------------------------------------- Schalter --

        // die freigeschalteten Kacheln; verbotene werden nicht gezeigt
        List<Kachelplan> Kacheln()
        {
            List<Kachelplan> k = new List<Kachelplan>();
            Konfig c = Konfig;
            Stand s = stand;
            bool dienst = s != null && s.DienstDa;

            if (c.Touch != Schalter.Aus)
            {
                bool vorhanden = s != null && s.Touch != null;
                Kachelplan touch = new Kachelplan { Schluessel = "touch", Titel = T("Touch-Display"), Bild = "touch" };
                if (!vorhanden)
                {
                    touch.Zustand = T(s == null ? "Wird gelesen…" : "Nicht vorhanden");
                    touch.Aktiv = false;
                }
                else
                {
                    touch.An = s.Touch.Aktiv;
                    touch.Zustand = T(touch.An ? "Ein" : "Aus");
                    touch.Aktiv = true;
                    touch.Schild = !dienst;
                }
                Ausblenden(touch, "touch");
                k.Add(touch);
            }

            if (c.Praesentation != Schalter.Aus && Praesentation.Vorhanden)
            {
                Kachelplan praes = new Kachelplan { Schluessel = "praes", Titel = T("Präsentationsmodus"),
                    Bild = "praesentation" };
                praes.An = s != null && s.PraesentationAn;
                praes.Zustand = T(praes.An ? "Bildschirm bleibt an" : "Aus");
                praes.Aktiv = true;
                Ausblenden(praes, "praesentation");
                k.Add(praes);
            }
            // von der Konfiguration verbotene fallen weg
            k.RemoveAll(delegate(Kachelplan x) { return x.Weg; });
            return k;
        }

        // ausblenden, was die Konfiguration nicht erlaubt
        void Ausblenden(Kachelplan p, string funktion) { p.Weg = !Konfig.Darf(funktion); }
        void Ausblenden(Knopfplan p, string funktion) { p.Weg = !Konfig.Darf(funktion); }

        // Intune, MECM-Zeitpläne (höchstens 6), GPUpdate und die Meldewege
        List<Knopfplan> Knoepfe()
        {
            List<Knopfplan> k = new List<Knopfplan>();
            Konfig c = Konfig;
            Stand s = stand;
            Geraetedaten geraet = tray.Geraet;
            bool dienst = s != null && s.DienstDa;
            bool gelesen = s != null;

            if (c.Intune != Schalter.Aus)
            {
                Knopfplan intune = Plan("intune", T("Intune-Sync"), "intune");
                if (!gelesen) intune.Grund = T("Wird gelesen…");
                else if (!s.IntuneDa && !s.ImeDa) intune.Grund = T("Nicht installiert");
                else intune.Schild = !dienst && s.IntuneDa && !Verwaltung.MdmApiDa;
                intune.Klick = delegate { aktionen.Intune(DienstDa, Melde); };
                Ausblenden(intune, "intune");
                k.Add(intune);
            }

            if (c.Mecm != Schalter.Aus)
            {
                if (gelesen && s.MecmDa)
                {
                    int n = 0;
                    foreach (string kurz in c.MecmZeitplaene)
                    {
                        int i = Verwaltung.MecmIndex(kurz);
                        if (i < 0 || n >= 6) continue;
                        string zeitplan = Verwaltung.MECM[i, 0];
                        string anzeige = T(Verwaltung.MECM[i, 2]);
                        Knopfplan p = Plan("mecm:" + zeitplan, "MECM: " + anzeige, "mecm");
                        if (!Fertig("mecm")) p.Grund = T("In Arbeit");
                        else if (!dienst) p.Grund = T("Dienst nicht erreichbar");
                        p.Klick = delegate { aktionen.Mecm(zeitplan, anzeige, Melde); };
                        Ausblenden(p, "mecm");
                        k.Add(p);
                        n++;
                    }
                }
                else
                {
                    Knopfplan p = Plan("mecm", "MECM", "mecm");
                    p.Grund = T(gelesen ? "Nicht installiert" : "Wird gelesen…");
                    Ausblenden(p, "mecm");
                    k.Add(p);
                }
            }

            if (c.Gpupdate != Schalter.Aus)
            {
                Knopfplan p = Plan("gpupdate", T("GPUpdate"), "gpupdate");
                if (!geraet.DomaeneBeigetreten && c.Gpupdate != Schalter.An) p.Grund = T("Keine Domäne");
                else if (!Fertig("gpupdate")) p.Grund = T("In Arbeit");
                p.Klick = delegate { aktionen.Gpupdate(Konfig.GpupdateErzwingen, Melde); };
                Ausblenden(p, "gpupdate");
                k.Add(p);
            }

            {
                var meldewege = new List<Knopfplan>();
                if (c.Ticket != Schalter.Aus)
                    meldewege.Add(Verweisplan("ticket", T("Ticket erstellen"), "ticket", 4, c.TicketUrl));
                if (c.Notfall != Schalter.Aus)
                    meldewege.Add(Verweisplan("notfall", T("IT-Notfall melden"), "warnung", 3, c.NotfallUrl));
                if (c.Datenschutz != Schalter.Aus)
                    meldewege.Add(Verweisplan("datenschutz", T("Datenschutzvorfall melden"), "schloss", 3, c.DatenschutzUrl));
                // auch ohne Supportkarte, über die Supportnummer
                if (c.Helpdesk != Schalter.Aus)
                    meldewege.Add(Verweisplan("helpdesk", T("Helpdesk anrufen"), "telefon", 0,
                        c.Supporttelefon.Length > 0 ? "tel:" + Telefonnummer(c.Supporttelefon) : ""));

                foreach (Knopfplan x in meldewege)
                {
                    Ausblenden(x, "meldewege");
                    k.Add(x);
                }
            }
            k.RemoveAll(delegate(Knopfplan x) { return x.Weg; });
            return k;
        }

        Knopfplan Plan(string schluessel, string text, string bild)
        {
            return new Knopfplan { Schluessel = schluessel, Text = text, Bild = bild };
        }

        // nur Ziffern und +, für die tel:-Adresse
        static string Telefonnummer(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
                if (char.IsDigit(c) || c == '+') b.Append(c);
            return b.ToString();
        }

        Knopfplan Verweisplan(string schluessel, string text, string bild, int stufe, string vorlage)
        {
            Knopfplan p = Plan(schluessel, text, bild);
            p.Stufe = stufe;
            if (string.IsNullOrEmpty(vorlage))
            {
                p.Grund = T("Nicht konfiguriert");
                return p;
            }
            p.Klick = delegate
            {
                // ohne Stand sofort sammeln
                Stand d = stand ?? Sammler.Sofort(Konfig, tray.Geraet);
                string f = Aktionen.Oeffne(vorlage, d);
                if (f.Length > 0) Melde("Fehler: " + T(f), 4, true, 5000);
                Protokoll.Info("Verweis geöffnet: " + text + (f.Length > 0 ? " -- " + f : ""));
            };
            return p;
        }

        // Energie nur, wenn freigeschaltet und ein Akku oder Deckel da ist (oder erzwungen)
        bool EnergieDa()
        {
            Konfig k = Konfig;
            return k.Energie != Schalter.Aus && k.Darf("energie") && stand != null
                && stand.Energie != null && (k.Energie == Schalter.An
                    || stand.Energie.AkkuDa || stand.Energie.DeckelDa);
        }

        // Zeitspanne als m:ss, mit Stunden wenn nötig
        static string Dauer(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            return t.TotalHours >= 1
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", t.Minutes, t.Seconds);
        }

        // mit eigenem Modus der eigene Text, sonst der von Windows
        string Zuklapptext(Energiestand en)
        {
            Deckelwache d = tray.Deckel;
            if (d == null || d.Modus == Deckelmodus.Windows) return Aktionen.Zuklapptext(en);
            string v = d.Modus == Deckelmodus.Verzoegert
                ? T("Energie sparen") + " " + Sprache.T("nach {0} Min.", d.Minuten)
                : T("Weiterlaufen");
            return v + " · Win-TorraVo";
        }

        // nur mit eigenem Modus der blanke Windows-Standard dahinter
        string Zuklappdetails(Energiestand en)
        {
            Deckelwache d = tray.Deckel;
            return (d == null || d.Modus == Deckelmodus.Windows ? "" : "Windows:\n")
                + Aktionen.Zuklappdetails(en);
        }

        string Deckeltext(Energiestand en)
        {
            Deckelwache dw = tray.Deckel;
            string deckel = !en.DeckelDa ? T("Nicht vorhanden")
                : dw.DeckelZu == 1 ? Sprache.T("Zu seit {0}", Dauer(DateTime.Now - dw.DeckelSeit))
                : dw.DeckelZu == 0 ? T("Offen") : T("Unbekannt");
            string bild = en.ExterneBildschirme == 1 ? T("1 externer Bildschirm")
                : en.ExterneBildschirme == 0 ? T("keine externen Bildschirme")
                : Sprache.T("{0} externe Bildschirme", en.ExterneBildschirme);
            return deckel + " · " + bild;
        }

        // Hinweis, Zuklappzeile und Deckelwahl nach dem aktuellen Deckelmodus
        void HinweisSetzen()
        {
            Deckelwache d = tray.Deckel;
            if (deckelHinweis == null || d == null) return;
            Infozeile z;
            if (zeilen.TryGetValue("en:zuklappen", out z) && stand != null && stand.Energie != null)
            {
                z.Wert = Zuklapptext(stand.Energie);
                z.Tipp = Zuklappdetails(stand.Energie);
            }
            string hinweis;
            if (d.Modus == Deckelmodus.Verzoegert)
                hinweis = Sprache.T("Bildschirm aus, Rechner läuft. Nach {0} Min. ohne Aufklappen oder Dock: Energie sparen.", d.Minuten);
            else if (d.Modus == Deckelmodus.Weiterlaufen)
                hinweis = Sprache.T("Läuft zugeklappt weiter, auch auf Akku. Bei {0} % Akku: Ruhezustand.", d.AkkuSchwelle);
            else
                hinweis = T("Wie Windows: Beim Zuklappen gilt die Windows-Einstellung.");
            if (d.Modus != Deckelmodus.Windows) hinweis += " " + T("Gilt bis zur nächsten Anmeldung.");
            deckelHinweis.Text = hinweis;
            if (Fertig("energie"))
                ZenlaLia.Bau.Rolle(deckelHinweis, d.Modus == Deckelmodus.Weiterlaufen
                    ? "warn" : "schwach");
            else deckelHinweis.ForeColor = Thema.Text3;
            bool minuten = d.Modus == Deckelmodus.Verzoegert;
            if (nachZeile != null) nachZeile.Visible = minuten;
            if (minutenZeile != null) minutenZeile.Visible = minuten;
            if (minutenFeld != null) minutenFeld.Visible = minuten;
            if (deckelWahl != null)
            {
                stumm = true;
                deckelWahl.Items[1] = Sprache.T("Nach {0} Min.", d.Minuten);
                deckelWahl.SelectedIndex = (int)d.Modus - 1;
                stumm = false;
                // nach dem Umbeschriften neu malen
                deckelWahl.Invalidate();
            }
        }

        void ModusWechsel(Deckelmodus m)
        {
            Deckelwache dw = tray.Deckel;
            if (dw == null || m == dw.Modus) return;
            Melde("Energie: " + T("wird umgestellt…"), 1, false);
            var daten = new Dictionary<string, object>();
            daten["modus"] = m == Deckelmodus.Windows ? "windows" : "weiterlaufen";
            new Thread(delegate()
            {
                Dictionary<string, object> a = Rohr.FrageSicher("energie.deckel", daten, 20000);
                bool ok = Rohr.Ok(a);
                try
                {
                    BeginInvoke((MethodInvoker)delegate()
                    {
                        if (ok) { dw.SetzeModus(m); Protokoll.Info("Deckelmodus " + m); Melde("Energie: " + T("Deckelaktion umgestellt"), 2, true); }
                        else Melde("Energie: " + Sprache.T(Rohr.Text(a, "text")), 4, true);
                        HinweisSetzen();
                    });
                }
                catch { /* Fenster weg */ }
            }) { IsBackground = true }.Start();
        }

        void MinutenGeaendert(object q, EventArgs e)
        {
            if (stumm || minutenFeld == null) return;
            int m;
            if (!int.TryParse(minutenFeld.Text.Trim(), NumberStyles.Integer, Sprache.Zahlen, out m)
                || m < 1 || m > 600)
            {
                minutenFeld.Zustand = 4;
                return;
            }
            minutenFeld.Zustand = 0;
            tray.Deckel.Minuten = m;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(MERKPFAD))
                    k.SetValue("DeckelMinuten", m, RegistryValueKind.DWord);
            }
            catch { /* Minuten bleiben für diesen Anlauf */ }
            HinweisSetzen();
        }

        // Energie sparen oder Ruhezustand über die Deckelwache
        void Schlafen(bool ruhe)
        {
            Verstecke();
            string f = tray.Deckel.Schlafen(ruhe);
            if (f.Length > 0) Protokoll.Warn("Schlafen: " + f);
        }

        // noch nicht freigegebene Bereiche, offen nur mit UiExperimentell
        bool Fertig(string was) { return Konfig.UiExperimentell || Array.IndexOf(UNFERTIG, was) < 0; }

        static readonly string[] UNFERTIG = { "mecm", "gpupdate", "energie" };

        ZenlaLia.Aktionskachel NeuAktion(string text, string bild, int art, EventHandler klick)
        {
            Aktionskachel k = new Aktionskachel();
            k.Text = text; k.Bild = bild; k.Art = art; k.Font = Thema.Schriftart(11.5f);
            if (klick != null) k.Click += klick;
            return k;
        }

        // Spalten nach der Anzahl: bis 2 nebeneinander, 4 als 2×2, sonst 3.
        // Zurückgegeben wird die Höhe des Rasters.
        double Raster(Control karte, List<Aktionskachel> liste, double ky, double innen)
        {
            int anzahl = liste.Count;
            int spalten = anzahl <= 2 ? Math.Max(1, anzahl) : anzahl == 4 ? 2 : 3;
            double breite = (innen - (spalten - 1) * LUECKE) / spalten;
            for (int i = 0; i < anzahl; i++)
            {
                Bau.Platz(liste[i], EINZUG + i % spalten * (breite + LUECKE),
                    ky + i / spalten * (AKTION + LUECKE), breite, AKTION);
                karte.Controls.Add(liste[i]);
            }
            return ((anzahl + spalten - 1) / spalten) * (AKTION + LUECKE);
        }

        // die Supportkarte mit Telefon und E-Mail aus der Konfiguration
        bool SupportDa()
        {
            Konfig k = Konfig;
            return k.SupportKarte && k.Darf("supportkarte")
                && (k.Supporttelefon.Length > 0 || k.SupportEmail.Length > 0);
        }

        static bool IstSupport(string schluessel)
        {
            return schluessel == "ticket" || schluessel == "notfall"
                || schluessel == "datenschutz" || schluessel == "helpdesk";
        }

        void BaueAktionen(double w)
        {
            Panel p = seiteAktionen;
            Konfig c = Konfig;
            double y = 0;
            double innen = w - 2 * EINZUG;

            // Kacheln, höchstens zwei nebeneinander
            var kList = Kacheln();
            if (kList.Count > 0)
            {
                Karte kk = NeuKarte(p, T("Schalter"));
                // unter der Überschrift
                double ky = TITEL;
                int spalten = kList.Count >= 2 ? 2 : 1;
                int n = 0;
                double breite = (innen - (spalten - 1) * LUECKE) / spalten;
                foreach (Kachelplan plan in kList)
                {
                    Kachel k = new Kachel { Titel = plan.Titel, Zustand = plan.Zustand,
                        Enabled = plan.Aktiv, Bild = plan.Bild,
                        Schild = plan.Schild ? T("Administratorrechte nötig") : "" };
                    k.Schalter.Setze(plan.An);
                    k.Geschaltet += delegate(object q, EventArgs e) { Geschaltet(plan.Schluessel, ((Kachel)q).Schalter.An); };
                    Bau.Platz(k, EINZUG + (n % spalten) * (breite + LUECKE), ky, breite, KACHEL);
                    kk.Controls.Add(k);
                    kacheln[plan.Schluessel] = k;
                    if (n % spalten == spalten - 1 || n == kList.Count - 1) ky += KACHEL + LUECKE;
                    n++;
                }
                ky += 4;
                Bau.Platz(kk, 0, y, w, ky);
                y += ky + 8;
            }

            // Energie: Zustandszeilen, Deckelmodus und Schlafaktionen
            if (EnergieDa())
            {
                Energiestand en = stand.Energie;
                Deckelwache dw = tray.Deckel;
                bool fertig = Fertig("energie");
                Karte kk = NeuKarte(p, T("Energie"));
                if (!fertig)
                {
                    Control h = Bau.NeuText(T("In Arbeit"), "leise", 11.5, false, false, true);
                    Bau.Platz(h, w - EINZUG - 120, 11.5, 120, 20);
                    kk.Controls.Add(h);
                }

                double ky = 30;
                string[,] vz = { { "en:akku", T("Akku"), Aktionen.Akkutext(en), "akku" },
                                 { "en:deckel", T("Deckel"), Deckeltext(en), "deckel" },
                                 { "en:zuklappen", T("Zuklappen"), Zuklapptext(en), "deckel" },
                                 { "en:schema", T("Energiesparplan"), Aktionen.Schematext(en), "windows" } };
                for (int i = 0; i < vz.GetLength(0); i++)
                {
                    Infozeile z = Zeile(vz[i, 1], vz[i, 2]);
                    z.Kopierbar = false;
                    z.Bild = vz[i, 3];
                    if (vz[i, 0] == "en:schema") z.Tipp = Aktionen.Schemadetails(en);
                    else if (vz[i, 0] == "en:zuklappen") z.Tipp = Zuklappdetails(en);
                    Bau.Platz(z, 7, ky, w - 14, ZEILE);
                    kk.Controls.Add(z);
                    zeilen[vz[i, 0]] = z;
                    ky += ZEILE;
                }

                // Deckelwahl mit Verzögerung in Minuten
                if (c.DeckelModi)
                {
                    ky += P;
                    deckelUeber = (ZenlaLia.Zeile)Bau.NeuText(T("Beim Zuklappen"), "schwach", 11.5);
                    Bau.Platz(deckelUeber, EINZUG, ky, 200, FUSS);
                    kk.Controls.Add(deckelUeber);

                    // Minutenfeld und Beschriftungen vom rechten Rand her
                    double rechts = EINZUG + innen;
                    minutenZeile = (ZenlaLia.Zeile)Bau.NeuText(T("Min."), "schwach", 11.5, false, false, true);
                    double minBreite = Thema.Breite(T("Min."), minutenZeile.Font) / Thema.Faktor + 2;
                    Bau.Platz(minutenZeile, rechts - minBreite, ky, minBreite, FUSS);
                    kk.Controls.Add(minutenZeile);
                    minutenFeld = Bau.NeuFeld(false, false);
                    minutenFeld.MaxLength = 3;
                    minutenFeld.TextAlign = HorizontalAlignment.Center;
                    minutenFeld.AccessibleDescription = Sprache.T("erlaubt {0} bis {1}", 1, 600);
                    if (ZenlaLia.Zeile.Helfer != null)
                        try { ZenlaLia.Zeile.Helfer.SetToolTip(minutenFeld, minutenFeld.AccessibleDescription); }
                        catch { }
                    stumm = true;
                    minutenFeld.Text = dw.Minuten.ToString(Sprache.Zahlen);
                    stumm = false;
                    minutenFeld.TextChanged += MinutenGeaendert;
                    minutenFeld.LostFocus += delegate
                    {
                        if (minutenFeld != null && minutenFeld.Zustand == 4)
                            Melde(T("Beim Zuklappen") + ": " + Sprache.T("erlaubt {0} bis {1}", 1, 600) +
                                " " + T("Min."), 3, true);
                    };
                    minutenFeld.ReadOnly = !fertig; minutenFeld.TabStop = fertig;
                    minutenFeld.AccessibleName = T("Beim Zuklappen") + " " + T("Nach") + " … " + T("Min.");
                    Bau.Platz(minutenFeld, rechts - minBreite - 8 - 44, ky - 2, 44, 28);
                    kk.Controls.Add(minutenFeld);
                    nachZeile = (ZenlaLia.Zeile)Bau.NeuText(T("Nach"), "schwach", 11.5, false, false, true);
                    Bau.Platz(nachZeile, rechts - minBreite - 8 - 44 - 8 - 60, ky, 60, FUSS);
                    kk.Controls.Add(nachZeile);
                    ky += 30;

                    deckelWahl = Bau.NeuSegmente(12);
                    deckelWahl.Items.Add(T("Wie Windows"));
                    deckelWahl.Items.Add(Sprache.T("Nach {0} Min.", dw.Minuten));
                    deckelWahl.Items.Add(T("Weiterlaufen"));
                    deckelWahl.Feldbreite = (int)((innen - LUECKE) / 3);
                    deckelWahl.SelectedIndex = (int)dw.Modus - 1;
                    deckelWahl.SelectedIndexChanged += delegate { if (!stumm && deckelWahl.SelectedIndex >= 0) ModusWechsel((Deckelmodus)(deckelWahl.SelectedIndex + 1)); };
                    deckelWahl.Enabled = fertig; deckelWahl.AccessibleName = T("Beim Zuklappen");
                    Bau.Platz(deckelWahl, EINZUG, ky, innen, 28);
                    kk.Controls.Add(deckelWahl);
                    ky += KNOPF;

                    deckelHinweis = (ZenlaLia.Zeile)ZenlaLia.Bau.NeuText("", "schwach", 11.5);
                    deckelHinweis.AutoEllipsis = false;
                    deckelHinweis.TextAlign = ContentAlignment.TopLeft;
                    Bau.Platz(deckelHinweis, EINZUG - 3, ky, innen + 6, KNOPF);
                    kk.Controls.Add(deckelHinweis);
                    ky += KNOPF;
                }

                // Energie sparen und Ruhezustand von Hand
                if (c.SchlafAktionen)
                {
                    ky += P;
                    var schlafListe = new List<Aktionskachel>();
                    var energieSparen = NeuAktion(T("Energie sparen"), "mond", 4, delegate { Schlafen(false); });
                    energieSparen.Gesperrt = !fertig; energieSparen.Grund = fertig ? "" : T("In Arbeit");
                    energieSparen.Abgewiesen += Abgewiesen; schlafListe.Add(energieSparen);
                    var ruhezustand = NeuAktion(T("Ruhezustand"), "ruhezustand", 0, delegate { Schlafen(true); });
                    ruhezustand.Gesperrt = !fertig || !en.Ruhezustand;
                    ruhezustand.Grund = !fertig ? T("In Arbeit") : !en.Ruhezustand
                        ? T("Nicht verfügbar") : "";
                    ruhezustand.Abgewiesen += Abgewiesen; schlafListe.Add(ruhezustand);
                    ky += Raster(kk, schlafListe, ky, innen);
                }

                ky += 4;
                Bau.Platz(kk, 0, y, w, ky);
                y += ky + 8;
                HinweisSetzen();
            }
            // Verwaltungsaktionen in einer Karte, Meldewege in der Supportkarte
            var verwaltung = new List<Knopfplan>();
            var support = new List<Knopfplan>();
            foreach (Knopfplan x in Knoepfe()) (IstSupport(x.Schluessel) ? support : verwaltung).Add(x);

            if (verwaltung.Count > 0)
            {
                Karte kk = NeuKarte(p, T("Verwaltung"));
                double ky = TITEL + Kachelraster(kk, verwaltung, TITEL, innen) + P - 8;
                Bau.Platz(kk, 0, y, w, ky);
                y += ky + 8;
            }

            if (support.Count > 0 || SupportDa())
            {
                Karte kk = NeuKarte(p, T("Support"));
                double ky = 30;
                if (SupportDa())
                {
                    if (c.Supporttelefon.Length > 0)
                    {
                        Infozeile z = Zeile(T("Telefon"), c.Supporttelefon);
                        z.Bild = "telefon";
                        Bau.Platz(z, 7, ky, w - 14, ZEILE);
                        kk.Controls.Add(z);
                        ky += ZEILE;
                    }
                    if (c.SupportEmail.Length > 0)
                    {
                        Infozeile z = Zeile(T("E-Mail"), c.SupportEmail);
                        z.Bild = "email";
                        Bau.Platz(z, 7, ky, w - 14, ZEILE);
                        kk.Controls.Add(z);
                        ky += ZEILE;
                    }
                    ky += support.Count > 0 ? 12 : 4; // Zwischenraum zum Raster, ohne Raster nur Innenrand
                }
                else ky += 4;
                if (support.Count > 0) ky += Kachelraster(kk, support, ky, innen);
                ky += 4;
                Bau.Platz(kk, 0, y, w, ky);
                y += ky + 8;
            }

            if (y == 0)
            {
                // keine Karte sichtbar, der Reiter kann trotzdem da sein
                Label l = (ZenlaLia.Zeile)Bau.NeuText(T("Nicht freigeschaltet"), "schwach", 12);
                Bau.Platz(l, EINZUG, 0, w - 2 * EINZUG, ZEILE);
                p.Controls.Add(l);
                y = 34;
            }
            hoeheAktionen = y - 8;
        }

        Karte NeuKarte(Panel p, string titel)
        {
            var k = new Karte { Titel = titel, Titelzeile = 8, Titelgrad = 14 };
            p.Controls.Add(k);
            return k;
        }

        // Aktionskacheln aus den Plänen, im Raster
        double Kachelraster(Karte karte, List<Knopfplan> plaene, double ky, double innen)
        {
            List<Aktionskachel> liste = new List<Aktionskachel>();
            foreach (Knopfplan r in plaene)
            {
                Aktionskachel b = NeuAktion(r.Text, r.Bild, r.Stufe, r.Klick);
                b.Gesperrt = !r.Aktiv; b.Grund = r.Grund;
                b.Schild = r.Schild ? T("Administratorrechte nötig") : "";
                b.Abgewiesen += Abgewiesen;
                liste.Add(b);
                knoepfe[r.Schluessel] = b;
            }
            return Raster(karte, liste, ky, innen);
        }

        // Klick auf eine gesperrte Kachel meldet den Grund
        void Abgewiesen(object q, EventArgs e)
        {
            string g = ((Aktionskachel)q).Grund;
            if (g.Length > 0) Melde(g, 3, true, 3000);
        }

        Infozeile Zeile(string text, string wert)
        {
            Infozeile z = new Infozeile
            {
                Beschriftungsbreite = beschriftung,
                Text = text, Wert = wert, Font = Thema.Schriftart(12f)
            };
            z.Kopiert += Kopiert;
            return z;
        }

        Aktionskachel Verweiskachel(string text, string bild, int art, string vorlage)
        {
            return NeuAktion(text, bild, art, delegate
            {
                Stand d = stand ?? Sammler.Sofort(Konfig, tray.Geraet);
                string f = Aktionen.Oeffne(vorlage, d);
                if (f.Length > 0) Melde("Fehler: " + T(f), 4, true, 5000);
                Protokoll.Info("Verweis geöffnet: " + text + (f.Length > 0 ? " -- " + f : ""));
            });
        }

        Knopf Verweisknopf(string text, string art, string vorlage)
        {
            Knopf k = Bau.NeuKnopf(text, art);
            k.Font = Thema.Schriftart(12f, true);
            k.Click += delegate
            {
                Stand d = stand ?? Sammler.Sofort(Konfig, tray.Geraet);
                string f = Aktionen.Oeffne(vorlage, d);
                if (f.Length > 0) Melde("Fehler: " + T(f), 4, true, 5000);
                Protokoll.Info("Verweis geöffnet: " + text + (f.Length > 0 ? " -- " + f : ""));
            };
            return k;
        }

        // ------------------------------------------------------------------ Touch --

        void Geschaltet(string schluessel, bool an)
        {
            if (schluessel == "touch") aktionen.TouchSchalten(an, DienstDa, Melde);
            else if (schluessel == "praes") aktionen.PraesentationSchalten(an, Melde);
        }

        // ------------------------------------------------------------------- Status --

        int meldungArt;
        bool meldungDa, meldungLaeuft;

        // die Meldung, falls der Reiter neu aufgebaut wird
        string meldungText = "";

        // die Meldung in der Fusszeile; laufende Meldungen bleiben, fertige verschwinden nach der Zeit
        public void Melde(string text, int art, bool fertig) { Melde(text, art, fertig, 5000); }
        void Melde(string text, int art, bool fertig, int ms)
        {
            if (status == null) return;
            string meldung = Sprache.T(text);
            bool neuZeile = !meldungDa || meldungLaeuft == fertig;
            bool neueMeldung = art != 1 || !meldungLaeuft || Aktionsname(meldung) != Aktionsname(meldungText);
            meldungText = meldung;
            meldungArt = art == 1 ? 1 : art;
            meldungDa = true;
            meldungLaeuft = !fertig;
            status.Ansagen = neueMeldung;
            status.Zeige(meldungArt, meldungText);
            status.Ansagen = true;
            if (ZenlaLia.Zeile.Helfer != null) try { ZenlaLia.Zeile.Helfer.SetToolTip(status, meldung); }
                catch { }
            balken.Wert = -1;               // rollender Balken
            balken.Visible = meldungLaeuft;
            statusBis = fertig && art != 4 ? DateTime.UtcNow.AddMilliseconds(
                Math.Max(ms, Win32.Meldungsdauer() * 1000)) : DateTime.MaxValue;
            takt.Start();
            if (neuZeile) Lege();            // Fuss und Meldung tauschen den Platz
            if (fertig && art >= 2) Aktualisiere();
        }

        // der Teil vor dem Doppelpunkt; Fortschritt derselben Aktion wird nicht neu angesagt
        static string Aktionsname(string meldung)
        {
            int d = (meldung ?? "").IndexOf(':');
            return d >= 0 ? meldung.Substring(0, d) : meldung ?? "";
        }

        void StatusAus()
        {
            if (status == null) return;
            meldungDa = meldungLaeuft = false;
            status.Visible = false;
            balken.Visible = false;
            Lege();
        }

        // --------------------------------------------------------------- Anordnung --

        void Lege()
        {
            if (kopf == null) return; // Aufbau läuft noch, das Platzieren kommt danach
            SuspendLayout();
            const double w = B - 2 * P;
            double y = 0;
            if (banner != null) { Bau.Platz(banner, 0, 0, B, BANNER); y = BANNER; }
            Bau.Platz(kopf, 0, y, B, KOPF);
            LegeDienststand(y);
            y += KOPF;
            Bau.Platz(reiter, P, y, w, REITER);
            y += REITER + LUECKE;
            seiteGeraet.Visible = aktiverReiter == 0;
            seiteAktionen.Visible = aktiverReiter == 1;
            seiteTelefon.Visible = aktiverReiter == 2;
            // wachsend bis auf die Arbeitsfläche, erst dann gerollt
            double hoeheSeite = Math.Max(hoeheGeraet, hoeheAktionen);
            if (Konfig.Telefonansicht) hoeheSeite = Math.Max(hoeheSeite, Math.Min(hoeheTelefon, 480));
            double verf = Verfuegbar();
            if (verf > 120 && hoeheSeite > verf) hoeheSeite = verf;
            Bau.Platz(seiteGeraet, P, y, rolltGeraet ? Rollbreite() : w, hoeheSeite);
            Bau.Platz(seiteAktionen, P, y, rolltAktionen ? Rollbreite() : w, hoeheSeite);
            Bau.Platz(seiteTelefon, P, y, Rollbreite(), hoeheSeite);
            y += hoeheSeite;
            y += LUECKE;
            if (Konfig.SupportInfo)
            {
                Bau.Platz(supportInfoKnopf, P, y, (w - LUECKE) * 0.6, KNOPF);
                Bau.Platz(aktualisierenKnopf, P + (w - LUECKE) * 0.6 + LUECKE, y, (w - LUECKE) * 0.4, KNOPF);
            }
            else Bau.Platz(aktualisierenKnopf, P, y, w, KNOPF);
            y += KNOPF;
            y += LUECKE;
            fussOben = y;
            // der Laufbalken auf der Trennlinie zum Fuss
            Bau.Platz(balken, 1, y - 1, B - 2, 3);
            // die Meldung am Platz des Fusstexts
            status.Visible = meldungDa;
            fuss.Visible = !meldungDa;
            Bau.Platz(fuss, P, y + 2, w - 140, FUSS - 2);
            Bau.Platz(status, P, y + 2, w - 140, FUSS - 2);
            Bau.Platz(diagnose, B - 125, y + 2, 80, FUSS - 2);
            Bau.Platz(zahnrad, B - 35, y + 2, 28, FUSS - 2);
            y += FUSS + 4;
            int hoehe = Thema.S((float)y);

            ResumeLayout();
            if (Height != hoehe)
            {
                Height = hoehe;
                if (Visible) Platziere();
            }
            Invalidate(); // Trennlinie, wo der Fuss beginnt
        }

        // der Dienststand rechts im Kopf, mit Leuchte, wenn der Dienst nicht antwortet
        void LegeDienststand(double y)
        {
            if (dienstStand == null) return;
            if (!dienstZeigen) { kopf.Rechts = 0; return; }
            double b = Thema.Breite(dienstStand.Text ?? "", dienstStand.Font) / Thema.Faktor + 19;
            if (leuchteZeigen)
            {
                b = Thema.Breite(dienstStand.Text ?? "", dienstStand.Font) / Thema.Faktor + 26;
                Bau.Platz(dienstLeuchte, B - P - b - 2, y + 10.5, 20, 20);
                dienstLeuchte.BringToFront();
                Bau.Platz(dienstStand, B - P - b + 23, y + 11.5, b - 23, 18);
                dienstStand.BringToFront();
                kopf.Rechts = Thema.S((float)(b + 10));
            }
            else { Bau.Platz(dienstStand, B - P - b, y + 11.5, b, 18); dienstStand.BringToFront(); kopf.Rechts = Thema.S((float)(b + 8)); }
        }

        // --------------------------------------------------------------- Telefon --

        void BaueTelefon(double w)
        {
            Panel p = seiteTelefon;
            Font schrift = Thema.Schriftart(12f);

            double ky = 0, kw = 0;
            // ohne den Support-Info-Knopf im Fuss ein eigener Kopierknopf
            if (!Konfig.SupportInfo)
            {
                telefonKopieren = Bau.NeuKnopf(T("Zeilen kopieren"), "normal", "kopie");
                telefonKopieren.Font = schrift;
                telefonKopieren.Click += delegate { TelefonAuftrag(1); };
                kw = Thema.Breite(telefonKopieren.Text, schrift) / Thema.Faktor + 46 + 8;
                Bau.Platz(telefonKopieren, 0, 0, kw - 8, KNOPF);
                p.Controls.Add(telefonKopieren);
            }

            telefonSpeichern = Bau.NeuKnopf(T("Datei speichern"));
            telefonSpeichern.Font = schrift;
            telefonSpeichern.Click += delegate { TelefonAuftrag(2); };
            double sw = Thema.Breite(telefonSpeichern.Text, schrift) / Thema.Faktor + 28;
            Bau.Platz(telefonSpeichern, kw, ky, sw, KNOPF);
            p.Controls.Add(telefonSpeichern);

            telefonBuch = new ZenlaLia.Kippschalter();
            telefonBuch.Setze(buchstabieren);
            telefonBuch.AccessibleName = T("Buchstabieren");
            telefonBuch.Geschaltet += delegate { buchstabieren = telefonBuch.An; TelefonZeigen(true); };
            Bau.Platz(telefonBuch, w - 40, 6, 40, 20);
            p.Controls.Add(telefonBuch);
            double bw = kw + sw + 8;
            telefonBuchText = (ZenlaLia.Zeile)Bau.NeuText(T("Buchstabieren"), "text", 12, false, false, true);
            Bau.Platz(telefonBuchText, bw, 0, Math.Max(10, w - 4 * P - bw), KNOPF);
            p.Controls.Add(telefonBuchText);
            telefonOben = REITER;
            telefonBreite = w;

            telefonKarte = new Karte();
            p.Controls.Add(telefonKarte);
            telefonKopf = (ZenlaLia.Zeile)Bau.NeuText("", "schwach", 11.5);
            telefonKarte.Controls.Add(telefonKopf);

            telefonListe = new Telefonliste();
            telefonListe.Feldbreite = Telefonfeldbreite();
            telefonListe.AccessibleName = T("Support-Info");
            telefonListe.Kopiert += delegate(Telefonzeile z)
            {
                try
                {
                    Clipboard.SetText(z.Text);
                    Melde(Sprache.T("Zeile {0} kopiert", z.Nr), 2, true, 2500);
                }
                catch (Exception ex) { Melde("Fehler: " + ex.Message, 4, true, 5000); }
            };
            telefonKarte.Controls.Add(telefonListe);
            TelefonZeigen(false);
        }

        // die längste Feldbeschriftung der Platzhalterzeilen, zwischen 80 und 130
        static float Telefonfeldbreite()
        {
            Font f = Thema.Schriftart(12f);
            float m = 80;
            foreach (Telefonzeile z in Telefon.Platzhalter())
                m = Math.Max(m, Thema.Breite(z.Feld, f) / Thema.Faktor + 10);
            return Math.Min(m, 130);
        }

        void TelefonZeigen(bool legen)
        {
            if (telefonListe == null) return;
            tzeilen = tdaten != null ? Telefon.Zeilen(tdaten, Konfig, buchstabieren) : null;
            telefonListe.Setze(tzeilen ?? Telefon.Platzhalter());
            string kopf = tdaten != null ? Telefon.Kopf(tdaten)
                : T("SUPPORT-INFO") + " Win-TorraVo v" + Programm.VersionKurz;
            if (Konfig.Supporttelefon.Length > 0) kopf += "   " + T("Helpdesk") + " " + Konfig.Supporttelefon;
            telefonKopf.Text = kopf;
            double innen = telefonBreite - 14;
            Bau.Platz(telefonKopf, EINZUG, 8, telefonBreite - 2 * EINZUG, 20);
            double listenHoehe = telefonListe.Hoehe(Thema.S((float)innen)) / Thema.Faktor;
            Bau.Platz(telefonListe, 7, 2 * EINZUG, innen, listenHoehe);
            double karteHoehe = 2 * EINZUG + listenHoehe + 8;
            Bau.Platz(telefonKarte, 0, telefonOben, telefonBreite, karteHoehe);
            // neu legen, wenn sich die Höhe geändert hat
            double h = hoeheTelefon;
            hoeheTelefon = telefonOben + karteHoehe;
            if (legen && Math.Abs(h - hoeheTelefon) > 1) Lege();
        }

        bool TelefonAlt(int sekunden)
        {
            return tdaten == null || (DateTime.UtcNow - tgelesen).TotalSeconds > sekunden;
        }

        void StarteTelefon()
        {
            if (tsammler.Laeuft) return;
            tsammler.Starte(Konfig, tray.Geraet);
            telefonMeldung = true;
            Melde(T("Support-Info wird gelesen…"), 1, false);
        }

        public bool TelefonLaeuft { get { return tsammler.Laeuft || telefonAuftrag > 0 || tsammler.Fertig; } }
        bool buchstabieren;
        bool telefonMeldung;
        int telefonAuftrag;

        void TelefonGelesen()
        {
            tdaten = tsammler.Ergebnis;
            tgelesen = DateTime.UtcNow;
            TelefonZeigen(true);
            if (tdaten != null && tzeilen != null) tray.TippZusatz(Telefon.Kurzstatus(tdaten, tzeilen));
            int a = telefonAuftrag;
            telefonAuftrag = 0;
            if (a > 0) TelefonAusfuehren(a);
            else if (telefonMeldung && meldungLaeuft) StatusAus();
            telefonMeldung = false;
        }

        public int AktiverReiter { get { return aktiverReiter; } }
        int aktiverReiter;

        // 1 kopieren, 2 speichern; bei alten Daten erst neu lesen
        public void TelefonAuftrag(int a)
        {
            if (TelefonAlt(300) || tsammler.Laeuft)
            {
                telefonAuftrag = a;
                StarteTelefon();
                return;
            }
            TelefonAusfuehren(a);
        }

        void TelefonAusfuehren(int a)
        {
            if (tdaten == null || tzeilen == null) return;
            try
            {
                if (a == 1)
                {
                    Clipboard.SetText(Telefon.Text(tdaten, tzeilen));
                    Protokoll.Info("Support-Info (Zeilen 0-20) kopiert");
                    Melde(T("Zeilen 0–20 in die Zwischenablage kopiert"), 2, true, 3000);
                }
                else
                {
                    string f = Telefon.Speichere(tdaten, tzeilen, Konfig);
                    Protokoll.Info("Support-Info gespeichert: " + f);
                    // auf dem Desktop nur der Dateiname, sonst der ganze Pfad
                    bool aufDesktop = f.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        StringComparison.OrdinalIgnoreCase);
                    Melde(aufDesktop ? Sprache.T("Auf dem Desktop gespeichert: {0}", Path.GetFileName(f))
                             : Sprache.T("Gespeichert: {0}", f),
                        2, true, 8000);
                }
            }
            catch (Exception e) { Protokoll.Fehler("Support-Info", e); Melde("Fehler: " + e.Message, 4, true, 5000); }
        }

        public string TelefonBericht()
        {
            if (tdaten == null || tzeilen == null) return "";
            return Telefon.Volltext(tdaten, tzeilen);
        }

        // ------------------------------------------------------------ Support-Info --

        public string SupportInfoText()
        {
            Stand d = stand ?? Sammler.Sofort(Konfig, tray.Geraet);
            return Aktionen.SupportInfo(d, Konfig,
                d.Energie != null ? Zuklapptext(d.Energie) : null);
        }

        public void SupportInfoKopieren()
        {
            try
            {
                Stand d = stand ?? Sammler.Sofort(Konfig, tray.Geraet);
                Clipboard.SetText(Aktionen.SupportInfo(d, Konfig,
                    d.Energie != null ? Zuklapptext(d.Energie) : null));
                Protokoll.Info("Support-Info kopiert");
                if (Visible) Melde(T("Support-Info in die Zwischenablage kopiert"), 2, true, 3000);
            }
            catch (Exception e) { Protokoll.Fehler("Support-Info", e); if (Visible) Melde("Fehler: " + e.Message, 4, true, 5000); }
        }

        // Diagnose: Version, Konfiguration, Dienst, Lizenz, Update, Protokolle und Umgebung
        public void Diagnose()
        {
            Konfig c = Konfig;
            List<string[]> z = new List<string[]>();
            z.Add(new[] { T("Version"), "Win-TorraVo " + Programm.VersionKurz });
            z.Add(new[] { T("Konfiguration"),
                Konfig.Pfad + " · " + T(c.Vorhanden ? "vorhanden" : "fehlt")
                + (c.Profil.Length > 0 ? " · " + T("Profil") + " " + c.Profil : "")
                + (c.Fehler.Length > 0 ? " · " + c.Fehler : "") });
            z.Add(new[] { T("Dienst"), stand != null && stand.DienstDa ? T("Verbunden") + " (" + stand.DienstVersion + ")" : T("Nicht erreichbar") });
            z.Add(new[] { T("Lizenz"), Lizenz.Zustand() + (Lizenz.ERZWINGEN ? "" : " · " + T("nicht erzwungen")) });
            if (stand != null && stand.Update != null)
            {
                Dictionary<string, object> u = stand.Update;
                string q = Rohr.Text(u, "quelle"), m = Rohr.Text(u, "modus"), k = Rohr.Text(u, "schluessel");
                z.Add(new[] { T("Update"),
                    (Rohr.Text(u, "stand") + " " + Rohr.Text(u, "text")).Trim()
                    + (q.Length > 0 ? " · " + q : "") + (k.Length > 0 ? " · " + k : "")
                    + (m.Length > 0 ? " · " + m : "") + " (" + Rohr.Text(u, "geprueft") + ")" });
            }
            z.Add(new[] { T("Protokoll"), Protokoll.Pfad });
            z.Add(new[] { T("Dienstprotokoll"), Dienst.Protokollpfad });
            string[] namen = { "Deutsch", "English", "Français", "Español" };
            z.Add(new[] { T("Sprache"), namen[Array.IndexOf(Sprache.CODES, Sprache.Code)] + " (" + Sprache.Code + ")" });
            z.Add(new[] { T("Design"), T(tray.Dunkel ? "Dunkel" : "Hell") });
            z.Add(new[] { T("Skalierung"), Math.Round(Thema.Faktor * 100).ToString(Sprache.Zahlen) + " %" });
            z.Add(new[] { "Windows", tray.Geraet.Betriebssystem + " · Build " + tray.Geraet.Build });
            z.Add(new[] { "Touch", Touch.Diagnosetext() });
            foreach (string h in Touch.Digitizer()) z.Add(new[] { "  Digitizer", h });

            using (Diagnosefenster f = new Diagnosefenster(z, Protokoll.Pfad)) Modal(f);
        }

        public void Info()
        {
            using (Infofenster f = new Infofenster()) Modal(f);
        }

        // der offene Dialog, solange er läuft
        public Form Dialog;

        void Modal(Form f)
        {
            Dialog = f;
            try { f.ShowDialog(); }
            finally { Dialog = null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) takt.Dispose();
            base.Dispose(disposing);
        }
    }
}
