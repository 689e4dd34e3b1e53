/*
 * A settings window that shows the values Konfig reads from config.json and writes edits back into
 * the raw parsed JSON. Felder builds one card per group, and each row is a Feld that knows its
 * JSON path, its control and, for a choice, the values behind the entries. Edits mark fields as
 * changed; Speichere writes only changed, enabled fields into the dictionary, serializes it with
 * indentation and hands it to Schreibe, which writes the file itself or asks the service to. The
 * chosen license tier locks fields through Sperren, and Zeige keeps one window open at a time or
 * starts an elevated process that runs Erhoeht.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZenlaLia;

namespace WinTorravo
{
    /// <summary>
    /// Die Einstellungen hinter dem Zahnrad: config.json in ihrer schlichtesten Form,
    /// nach den Gruppen des Editors. Gezeigt wird, was Konfig liest; geschrieben werden
    /// nur die geänderten Felder in das gelesene JSON, alles andere bleibt wie es war.
    ///
    ///   Leiste | Rollfeld mit einer Karte je Gruppe
    ///   Fuss     Hinweiszeile, Speichern, Im Editor öffnen, Schließen
    /// </summary>
    internal class Einstellungen : Dialogfenster
    {
        /// <summary>
        /// Cleared in OnFormClosed, and only when it still points at the closing window.
        /// </summary>
        private static Einstellungen offen;         // eins zur Zeit
        /// <summary>
        /// Set while a background thread waits for the elevated process, so further clicks do
        /// nothing instead of starting a second one.
        /// </summary>
        private static bool erhoehtLaeuft;          // oder der erhöhte Prozess, der es zeigt

        /// <summary>
        /// Layout sizes passed to Bau.Platz: sidebar width, content height, label width and field
        /// width.
        /// </summary>
        private const double LEISTE = 48, INHALT = 560, BES = 250, FELD = 300;
        /// <summary>
        /// Values in the order of the entries of a three-way choice: automatic, show, hide; JANEIN
        /// serves two-entry choices.
        /// </summary>
        private static readonly object[] SCHALTER = { "auto", true, false };
        private static readonly object[] JANEIN = { true, false };

        /// <summary>Ein Feld: sein Pfad in config.json, das Element, bei einer Wahl die
        /// Werte in der Reihe der Einträge.</summary>
        private class Feld
        {
            /// <summary>
            /// Art decides how Wert turns the control's content into a JSON value.
            /// </summary>
            public string Pfad, Titel, Art;         // Art: wahl, text, liste, zahl
            public Control Element;
            public object[] Werte;
            /// <summary>
            /// Only created for paths that map to a licensed function.
            /// </summary>
            public Schlossmarke Schloss;
            /// <summary>
            /// Set by edit events; cleared after saving only for fields that were enabled.
            /// </summary>
            public bool Geaendert;

            public object Wert()
            {
                // Returns the value at the selected index, so Werte and the drop-down items must
                // stay in the same order and length.
                if (Art == "wahl") return Werte[((Klappwahl)Element).SelectedIndex];
                string t = Element.Text.Trim();
                if (Art == "zahl")
                {
                    int n;
                    // A non-number aborts the whole save with the translated title in the message,
                    // which Speichere shows.
                    if (!int.TryParse(t, out n)) throw new FormatException(Sprache.T(Titel) + ": " + t);
                    return n;
                }
                if (Art == "text") return t;
                var teile = new List<object>();
                // Splits at commas and drops blanks, so "C:, , D:" becomes two entries, "C:" and
                // "D:".
                foreach (string s in t.Split(',')) if (s.Trim().Length > 0) teile.Add(s.Trim());
                return teile.ToArray();
            }
        }

        private readonly bool direkt;               // im erhöhten Prozess: selbst schreiben
        private readonly Konfig konfig;
        /// <summary>
        /// Raw parsed config.json; only paths of changed fields are overwritten, so keys this
        /// window does not show are written back as read.
        /// </summary>
        private readonly Dictionary<string, object> json;
        private readonly List<Feld> felder = new List<Feld>();
        private readonly Hinweis meldung = new Hinweis();
        private readonly Rollfeld feld = new Rollfeld { AutoScroll = true };
        private readonly Knopf speichern;
        private Klappwahl symbolWahl;
        private Feld stufe;
        /// <summary>
        /// Null until a file is picked; reset after a successful save.
        /// </summary>
        private string symbolDaten;                 // ein neues eigenes Symbol, base64
        private bool geaendert;
        private Karte karte;
        /// <summary>
        /// `y` is the top of the next card in the scroll area, `ky` the top of the next row inside
        /// the current card.
        /// </summary>
        private double y = 12, ky;

        private Einstellungen(bool direkt)
            : base(Sprache.T("Einstellungen") + " – Win-TorraVo", 720)
        {
            this.direkt = direkt;
            // Konfig supplies the displayed values; the same file is parsed again separately for
            // writing.
            konfig = Konfig.Lies(Konfig.Pfad);
            json = new Dictionary<string, object>();
            bool lesbar = true;
            try
            {
                // A missing file leaves an empty dictionary and saving stays possible.
                if (File.Exists(Konfig.Pfad))
                    json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }
                        .DeserializeObject(File.ReadAllText(Konfig.Pfad, Encoding.UTF8)) as Dictionary<string, object>;
                // Content that parses to something other than an object, such as an array, counts
                // as unreadable.
                if (json == null) throw new FormatException("kein JSON-Objekt");
            }
            catch (Exception e)
            {
                Protokoll.Warn("Einstellungen: " + Konfig.Pfad + ": " + e.Message);
                json = new Dictionary<string, object>();
                lesbar = false;
            }

            var leiste = new Leiste();
            Bau.Platz(leiste, 0, 0, LEISTE, INHALT);
            Controls.Add(leiste);
            Bau.Platz(feld, LEISTE, 0, B - LEISTE, INHALT);
            Controls.Add(feld);
            // Must run before Sperren, which needs the tier field and the symbol choice built
            // here.
            Felder();

            meldung.Leiste = false; meldung.Stark = true; meldung.Ansagen = true;
            meldung.Font = Thema.Schriftart(12);
            Bau.Platz(meldung, R, (FUSS - 22) / 2, B - 2 * R - 386 - 16, 22);
            fuss.Controls.Add(meldung);
            speichern = Fussknopf(Sprache.T("Speichern"), "haupt", "", 276, 110, (q, a) => Speichere());
            Fussknopf(Sprache.T("Im Editor öffnen"), "normal", "", 118, 150, (q, a) => ImEditor());
            Fussknopf(Sprache.T("Schließen"), "normal", "", 0, 110, (q, a) => Close());
            Fertig(INHALT, speichern);
            // Applies the locks for the tier stored in the file.
            Sperren();

            // eine unlesbare Datei nicht überschreiben: erst im Editor richten
            if (!lesbar)
            {
                speichern.Enabled = false;
                meldung.Zeige(4, Sprache.T("Konfiguration ungültig"));
            }
        }

        // --- die Gruppen und ihre Felder -------------------------------------------------------

        private void Felder()
        {
            Konfig k = konfig;
            Gruppe("Allgemein");
            Wahl("ui.language", "Sprache", k.Sprache, new object[] { "auto", "de", "en", "fr", "es" },
                 Sprache.T("Automatisch"), "Deutsch", "English", "Français", "Español");
            Wahl("ui.theme", "Design", k.Farbschema, new object[] { "auto", "light", "dark" },
                 Sprache.T("Automatisch"), Sprache.T("Hell"), Sprache.T("Dunkel"));
            Symbolwahl();
            Wahl("ui.allowExit", "Beenden erlaubt", k.BeendenErlaubt, new object[] { "all", "admins", "none" },
                 Sprache.T("Alle"), Sprache.T("Nur Administratoren"), Sprache.T("Niemand"));
            // The tier field is kept for StufeJetzt; changing it immediately re-runs Sperren so
            // locks follow the selection before saving.
            stufe = Wahl("license.edition", "Stufe", Lizenzstufe.WERTE[k.Stufe], Lizenzstufe.WERTE,
                 Lizenzstufe.Name(0), Lizenzstufe.Name(1), Lizenzstufe.Name(2));
            ((Klappwahl)stufe.Element).SelectedIndexChanged += (q, a) => Sperren();
            Eingabe("profile", "Profil", k.Profil, "text");
            Ein("ui.experimental", "Experimentelle Funktionen", k.UiExperimentell);

            Gruppe("Anzeige");
            Zeigen("info.hostname", "Gerätename", k.InfoHostname);
            Zeigen("info.manufacturerModel", "Modell", k.InfoHerstellerModell);
            Zeigen("info.serial", "Seriennummer", k.InfoSeriennummer);
            Zeigen("info.domain", "Domäne", k.InfoDomaene);
            Zeigen("info.entra", "Entra ID", k.InfoEntra);
            Zeigen("info.user", "Benutzer", k.InfoBenutzer);
            Zeigen("info.cpu", "Prozessor", k.InfoCpu);
            Zeigen("info.ram", "Arbeitsspeicher", k.InfoRam);
            Zeigen("info.osVersion", "Windows-Version", k.InfoBetriebssystem);
            Zeigen("info.uptime", "Betriebszeit", k.InfoBetriebszeit);
            Zeigen("info.intune", "Intune", k.InfoIntune);
            Dreiwert("ui.serviceState", "Dienststand im Kopf", k.DienstAnzeige, "Nur wenn der Dienst installiert ist");
            Dreiwert("ui.actionsTab", "Reiter Aktionen", k.AktionenReiter, "Nur wenn er etwas enthält");

            Gruppe("Aktionen");
            Feld kopie = Zeigen("actions.copySupportInfo.enabled", "Support-Info kopieren", k.SupportInfo);
            kopie.Element.Width = Thema.S(150);
            // The shortcut text sits on the row just added: Neu has already advanced `ky` by 34,
            // so `ky - 30` is the row top plus 4, matching the labels, placed right of the
            // narrowed drop-down.
            var kuerzel = Bau.NeuText(Tastenkuerzel.Anzeige(k.Tastenkuerzel), "schwach", 12.5);
            Bau.Platz(kuerzel, 16 + BES + 10 + 158, ky - 30, FELD - 158, 22);
            karte.Controls.Add(kuerzel);
            Dreiwert("actions.intuneSync.enabled", "Intune-Sync", k.Intune, "Automatisch");
            Dreiwert("toggles.touch.enabled", "Touch-Display", k.Touch, "Automatisch");
            Ein("toggles.touch.restoreOnStart", "Touch nach Neustart wieder ein", k.TouchBeimStartWiederAn);
            Dreiwert("toggles.presentationMode.enabled", "Präsentationsmodus", k.Praesentation, "Automatisch");

            Gruppe("Verwaltung");
            Dreiwert("actions.mecm.enabled", "MECM", k.Mecm, "Automatisch");
            Eingabe("actions.mecm.schedules", "MECM-Zeitpläne", string.Join(", ", k.MecmZeitplaene), "liste");
            Dreiwert("actions.gpupdate.enabled", "GPUpdate", k.Gpupdate, "Automatisch");
            Ein("actions.gpupdate.force", "GPUpdate erzwingen", k.GpupdateErzwingen);
            Wahl("update.mode", "Update", k.UpdateModus, new object[] { "auto", "notify", "off" },
                 Sprache.T("Automatisch"), Sprache.T("Hinweis"), Sprache.T("Aus"));

            Gruppe("Netz und Datenträger");
            Zeigen("info.network.ipv4", "IPv4", k.NetzIpv4);
            Zeigen("info.network.ipv6", "IPv6", k.NetzIpv6);
            Dreiwert("info.network.wifiSsid", "WLAN-Name", k.NetzWlan, "Automatisch");
            Dreiwert("info.network.vpn", "VPN", k.NetzVpn, "Automatisch");
            Zeigen("info.disks.enabled", "Datenträger", k.InfoDatentraeger);
            Eingabe("info.disks.drives", "Laufwerke", string.Join(", ", k.Laufwerke), "liste");
            Eingabe("info.disks.warnBelowPercentFree", "Warnschwelle (% frei)", k.WarnUnterProzentFrei.ToString(), "zahl");

            Gruppe("Energie");
            // Uses the three-way values with labels of its own instead of Dreiwert.
            Wahl("power.enabled", "Energie-Karte", Wert(k.Energie), SCHALTER, Sprache.T("Nur mit Akku oder Deckel"),
                 Sprache.T("Immer im Flyout"), Sprache.T("Nie im Flyout"));
            Ein("power.lidModes", "Deckelmodi", k.DeckelModi);
            Ein("power.sleepActions", "Energie sparen und Ruhezustand", k.SchlafAktionen);
            Eingabe("power.lidDelayMinutes", "Verzögerung (Minuten)", k.DeckelMinuten.ToString(), "zahl");
            Eingabe("power.batteryHibernatePercent", "Akkuschwelle (%)", k.AkkuSchwelle.ToString(), "zahl");
            Eingabe("power.sleepGuardSeconds", "Schlafwächter (Sekunden)", k.WaechterSekunden.ToString(), "zahl");
            Ein("power.acCountsAsDock", "Netzteil zählt als Dock", k.NetzteilZaehltAlsDock);
            Ein("power.resetOnUnlock", "Nach Anmeldung zurücksetzen", k.DeckelNachAnmeldungZuruecksetzen);

            Gruppe("Kontakt und Meldewege");
            Zeigen("support.showContact", "Support-Karte (Telefon, E-Mail)", k.SupportKarte);
            Eingabe("support.phone", "Telefon", k.Supporttelefon, "text");
            Eingabe("support.email", "E-Mail", k.SupportEmail, "text");
            Dreiwert("actions.callHelpdesk.enabled", "Helpdesk anrufen", k.Helpdesk, "Automatisch");
            Dreiwert("actions.ticket.enabled", "Ticket erstellen", k.Ticket, "Automatisch");
            Eingabe("support.ticketUrl", "Ticket-Adresse", k.TicketUrl, "text");
            Dreiwert("actions.emergency.enabled", "IT-Notfall melden", k.Notfall, "Automatisch");
            Eingabe("support.emergencyUrl", "Notfall-Adresse", k.NotfallUrl, "text");
            Dreiwert("actions.privacyIncident.enabled", "Datenschutzvorfall melden", k.Datenschutz, "Automatisch");
            Eingabe("support.privacyIncidentUrl", "Datenschutz-Adresse", k.DatenschutzUrl, "text");

            Gruppe("Reiter Support-Info");
            Zeigen("phoneView.enabled", "Reiter Support-Info", k.Telefonansicht);
            Ein("phoneView.spell", "Buchstabieren", k.Buchstabieren);
            var tafeln = Buchstabiertafeln.Alle();
            var ids = new object[tafeln.Count];
            var namen = new string[tafeln.Count];
            // Ids and display names are filled in parallel so index i of both refers to the same
            // table.
            for (int i = 0; i < tafeln.Count; i++) { ids[i] = tafeln[i].Id; namen[i] = Buchstabiertafeln.Name(tafeln[i]); }
            Wahl("phoneView.spellTable", "Buchstabiertafel", k.Buchstabiertafel, ids, namen);
            Ein("phoneView.desktopFile", "Datei auf dem Desktop", k.TelefonDatei);
            Eingabe("phoneView.intranetUrl", "Intranet-Adresse", k.IntranetUrl, "text");
            Eingabe("phoneView.officeSubnets", "Büro-Subnetze", string.Join(", ", k.BueroNetze), "liste");
            Eingabe("phoneView.officeSsids", "Büro-WLANs", string.Join(", ", k.BueroSsids), "liste");
            Eingabe("phoneView.vpnSubnets", "VPN-Adresspool", string.Join(", ", k.VpnNetze), "liste");
            Eingabe("phoneView.timeServer", "Zeitserver", k.Zeitserver, "text");
            Eingabe("phoneView.inventoryPath", "Inventar-Ordner", k.InventarPfad, "text");
            // Closes the last card without starting a new one.
            Gruppe(null);
        }

        /// <summary>Das Tray-Symbol: die eingebauten Arten mit ihrem Bild, dazu das eigene,
        /// wo eines da ist, und am Ende „Eigenes Symbol hinzufügen…".</summary>
        private void Symbolwahl()
        {
            var werte = new List<object> { "info", "ixretor", "frage", "headset" };
            var texte = new List<string> { Sprache.T("i im Kreis"), Sprache.T("IxreTor-Marke"),
                Sprache.T("Fragezeichen im Kreis"), Sprache.T("Headset im Kreis") };
            // The custom entry is offered only when custom symbol data or a file exists, or it is
            // already selected.
            if (konfig.TraySymbolDaten.Length > 0 || konfig.TraySymbolDatei.Length > 0 || konfig.TraySymbol == "eigen")
            { werte.Add("eigen"); texte.Add(Sprache.T("Eigenes Symbol")); }
            Feld f = Wahl("ui.trayIcon", "Tray-Symbol", konfig.TraySymbol, werte.ToArray(), texte.ToArray());
            symbolWahl = (Klappwahl)f.Element;
            // Adds an action entry to the drop-down that runs SymbolHinzufuegen instead of
            // selecting a value.
            symbolWahl.Aktion = Sprache.T("Eigenes Symbol hinzufügen…");
            symbolWahl.AktionGewaehlt += (q, a) => SymbolHinzufuegen(f);
            symbolWahl.Vorschau = (i, px) =>
            {
                // Builds a temporary Konfig for the preview, preferring a newly picked symbol and
                // using the tier selected in this window rather than the stored one.
                var v = new Konfig { TraySymbol = (string)f.Werte[i], TraySymbolDatei = konfig.TraySymbolDatei,
                    TraySymbolDaten = symbolDaten ?? konfig.TraySymbolDaten, Stufe = StufeJetzt() };
                using (Icon s = Traysymbol.Symbol(v, px, Thema.Dunkel)) return s.ToBitmap();
            };
        }

        private void SymbolHinzufuegen(Feld f)
        {
            // Does nothing while the tier locks custom symbols; Sperren fills AktionGesperrt with
            // the reason.
            if (symbolWahl.AktionGesperrt.Length > 0) return;
            using (var d = new OpenFileDialog { Filter = Sprache.T("Symbol-Datei") + " (*.ico, *.png)|*.ico;*.png" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    byte[] daten = File.ReadAllBytes(d.FileName);
                    // Files above Traysymbol.HOECHSTENS are rejected before decoding.
                    if (daten.Length > Traysymbol.HOECHSTENS) throw new InvalidDataException();
                    // Decodes once as a check: .ico files through Icon, anything else through
                    // Image.FromStream; any failure ends in the catch and the result is discarded.
                    using (var m = new MemoryStream(daten))
                    using (Icon symbol = d.FileName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(m) : null)
                    using (Image bild = symbol != null ? symbol.ToBitmap() : Image.FromStream(m)) { }
                    // Kept as base64 only after decoding worked; it is written on save under
                    // ui.trayIconData.
                    symbolDaten = Convert.ToBase64String(daten);
                }
                catch (Exception e)
                {
                    Protokoll.Warn("Eigenes Symbol " + d.FileName + ": " + e.Message);
                    meldung.Zeige(4, Sprache.T("Kein lesbares Bild (.ico oder .png bis 1 MB)"));
                    return;
                }
            }
            // Appends the custom value and its entry together so Werte and the items stay aligned.
            if (Array.IndexOf(f.Werte, "eigen") < 0)
            {
                var werte = new List<object>(f.Werte) { "eigen" };
                f.Werte = werte.ToArray();
                symbolWahl.Items.Add(Sprache.T("Eigenes Symbol"));
            }
            symbolWahl.SelectedIndex = Array.IndexOf(f.Werte, "eigen");
            // Marked explicitly because selecting an entry that was already selected raises no
            // change event.
            Geaendert(f);
            symbolWahl.Invalidate();
            meldung.Zeige(2, Sprache.T("Eigenes Symbol übernommen, zum Anwenden speichern"));
        }

        // --- Bausteine ---------------------------------------------------------------------------

        /// <summary>Schließt die Karte davor ab und beginnt die nächste (null: nur abschließen).</summary>
        private void Gruppe(string titel)
        {
            // Card width: the area right of the sidebar less 16 on each side and 18 more.
            double w = B - LEISTE - 2 * 16 - 18;
            if (karte != null)
            {
                // Card height is the bottom of its last row plus 8; the next card starts 12 below.
                Bau.Platz(karte, 16, y, w, ky + 8);
                y += ky + 8 + 12;
            }
            if (titel == null)
            {
                // A 1 by 4 label below the last card gives the scroll area a bottom margin.
                var rest = new Label();                 // der Rand unter der letzten Karte
                Bau.Platz(rest, 16, y, 1, 4);
                feld.Controls.Add(rest);
                return;
            }
            karte = new Karte { Titel = Sprache.T(titel), Titelzeile = 8, Titelgrad = 14 };
            feld.Controls.Add(karte);
            // The first row starts 38 below the card top, under the title.
            ky = 38;
        }

        private Feld Neu(string pfad, string titel, string art, Control element)
        {
            var f = new Feld { Pfad = pfad, Titel = titel, Art = art, Element = element };
            var bes = Bau.NeuText(Sprache.T(titel), "text", 12.5);
            Bau.Platz(bes, 16, ky + 4, BES, 22);
            karte.Controls.Add(bes);
            element.AccessibleName = Sprache.T(titel);
            Bau.Platz(element, 16 + BES + 10, ky, FELD, 28);
            karte.Controls.Add(element);
            // The lock mark is placed right of the field and stays hidden until Sperren shows it.
            if (Lizenzstufe.FunktionZuPfad(pfad).Length > 0)
            {
                f.Schloss = new Schlossmarke();
                Bau.Platz(f.Schloss, 16 + BES + 10 + FELD + 8, ky + 4, 20, 20);
                karte.Controls.Add(f.Schloss);
            }
            felder.Add(f);
            // Each row takes 34 units; Gruppe sizes the card from the final `ky`.
            ky += 34;
            return f;
        }

        private Feld Wahl(string pfad, string titel, object jetzt, object[] werte, params string[] texte)
        {
            var w = new Klappwahl();
            Feld f = Neu(pfad, titel, "wahl", w);
            f.Werte = werte;
            foreach (string t in texte) w.Items.Add(t);
            int i = Array.IndexOf(werte, jetzt);
            // A stored value not in the list selects the first entry without marking the field as
            // changed.
            w.SelectedIndex = i >= 0 ? i : 0;
            // Attached after the initial selection, so filling the control is not counted as an
            // edit.
            w.SelectedIndexChanged += (q, a) => Geaendert(f);
            return f;
        }

        private Feld Dreiwert(string pfad, string titel, Schalter jetzt, string auto)
        {
            return Wahl(pfad, titel, Wert(jetzt), SCHALTER, Sprache.T(auto), Sprache.T("Anzeigen"), Sprache.T("Ausblenden"));
        }

        private Feld Zeigen(string pfad, string titel, bool jetzt)
        {
            return Wahl(pfad, titel, jetzt, JANEIN, Sprache.T("Anzeigen"), Sprache.T("Ausblenden"));
        }

        private Feld Ein(string pfad, string titel, bool jetzt)
        {
            return Wahl(pfad, titel, jetzt, JANEIN, Sprache.T("Ein"), Sprache.T("Aus"));
        }

        private Feld Eingabe(string pfad, string titel, string jetzt, string art)
        {
            Textfeld t = Bau.NeuFeld(false, false);
            t.Text = jetzt;
            Feld f = Neu(pfad, titel, art, t);
            // Likewise attached after setting the initial text.
            t.TextChanged += (q, a) => Geaendert(f);
            return f;
        }

        /// <summary>Ein Schalter, wie er in der Datei steht.</summary>
        private static object Wert(Schalter s)
        {
            // Auto becomes "auto", An true and anything else false, matching the order of
            // SCHALTER.
            return s == Schalter.Auto ? (object)"auto" : s == Schalter.An;
        }

        private void Geaendert(Feld f)
        {
            f.Geaendert = true;
            geaendert = true;
        }

        private int StufeJetzt()
        {
            return ((Klappwahl)stufe.Element).SelectedIndex;
        }

        /// <summary>Sperrt jedes Feld, dessen Funktion die gewählte Stufe übersteigt.</summary>
        private void Sperren()
        {
            int s = StufeJetzt();
            foreach (Feld f in felder)
            {
                if (f.Schloss == null) continue;
                string funktion = Lizenzstufe.FunktionZuPfad(f.Pfad);
                // A locked field is disabled and its mark shows the reason; unlocked fields hide
                // the mark.
                bool zu = !Lizenzstufe.Frei(funktion, s);
                f.Element.Enabled = !zu;
                f.Schloss.Visible = zu;
                f.Schloss.Grund = zu ? Lizenzstufe.Grund(funktion) : "";
            }
            // Locks the custom symbol action by the same tier rule.
            symbolWahl.AktionGesperrt = Lizenzstufe.Frei("traysymbol.eigen", s) ? "" : Lizenzstufe.Grund("traysymbol.eigen");
        }

        // --- Speichern ----------------------------------------------------------------------------

        private bool Speichere()
        {
            try
            {
                foreach (Feld f in felder)
                    if (f.Geaendert && f.Element.Enabled) Setze(f.Pfad, f.Wert());
                // A picked symbol is written only while custom symbols are allowed.
                if (symbolDaten != null && symbolWahl.AktionGesperrt.Length == 0) Setze("ui.trayIconData", symbolDaten);
                var b = new StringBuilder();
                Json(b, json, "");
                // The file ends with a line break.
                Schreibe(b.AppendLine().ToString());
                Protokoll.Info("Einstellungen gespeichert" + (direkt ? " (erhöht)" : ""));
                // ein gesperrtes Feld bleibt geändert, bis es geschrieben ist
                foreach (Feld f in felder) if (f.Element.Enabled) f.Geaendert = false;
                symbolDaten = null;
                geaendert = false;
                meldung.Zeige(2, Sprache.T("Gespeichert"));
                return true;
            }
            catch (Exception e)
            {
                Protokoll.Warn("Einstellungen speichern: " + e.Message);
                meldung.Zeige(4, Sprache.T("Speichern fehlgeschlagen: {0}", e.Message));
                return false;
            }
        }

        /// <summary>Selbst, wo dieser Prozess erhöht ist, sonst über den Dienst, der das
        /// Token des Aufrufers prüft.</summary>
        private void Schreibe(string text)
        {
            // An elevated window or an administrator writes the file directly; everyone else goes
            // through the service.
            if (direkt || Einrichtung.Administrator())
            {
                Konfig.Schreibe(text);
                // der Dienst liest die Datei neu; antwortet keiner, wartet das Fenster nicht darauf
                ThreadPool.QueueUserWorkItem(delegate { Rohr.FrageSicher("konfig.neu", null, 5000); });
                return;
            }
            // The service gets the whole text and 10 seconds; a refusal becomes an exception with
            // the translated reply, shown by Speichere.
            var antwort = Rohr.FrageSicher("konfig.schreiben",
                new Dictionary<string, object> { { "text", text } }, 10000);
            if (!Rohr.Ok(antwort)) throw new InvalidOperationException(Sprache.T(Rohr.Text(antwort, "text")));
        }

        /// <summary>Setzt einen Wert unter „a.b.c" und legt fehlende Objekte an.</summary>
        private void Setze(string pfad, object wert)
        {
            string[] teile = pfad.Split('.');
            Dictionary<string, object> d = json;
            for (int i = 0; i < teile.Length - 1; i++)
            {
                object o;
                // A missing part or one that is not an object is replaced by a new object, so
                // "a.b.c" on an empty dictionary creates "a" and "b" before setting "c".
                var unter = d.TryGetValue(teile[i], out o) ? o as Dictionary<string, object> : null;
                if (unter == null) d[teile[i]] = unter = new Dictionary<string, object>();
                d = unter;
            }
            d[teile[teile.Length - 1]] = wert;
        }

        /// <summary>Das JSON eingerückt, damit die Datei von Hand lesbar bleibt.</summary>
        private static void Json(StringBuilder b, object o, string einzug)
        {
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var d = o as Dictionary<string, object>;
            var l = o as object[];
            // Scalars and empty objects or arrays are serialized as they are, so {} and [] stay on
            // one line.
            if ((d == null || d.Count == 0) && (l == null || l.Length == 0)) { b.Append(js.Serialize(o)); return; }
            string innen = einzug + "  ";
            bool erst = true;
            b.Append(d != null ? "{" : "[");
            // Both cases walk one loop: a dictionary yields key/value pairs, an array its
            // elements.
            foreach (object e in d != null ? (System.Collections.IEnumerable)d : l)
            {
                // Each entry starts a new line indented two spaces deeper than its container, so
                // {"ui":{"theme":"dark"}} spreads over five lines.
                b.Append(erst ? "\n" : ",\n").Append(innen);
                erst = false;
                if (d == null) { Json(b, e, innen); continue; }
                var p = (KeyValuePair<string, object>)e;
                b.Append(js.Serialize(p.Key)).Append(": ");
                Json(b, p.Value, innen);
            }
            b.Append("\n").Append(einzug).Append(d != null ? "}" : "]");
        }

        private void ImEditor()
        {
            // Without a file there is nothing to open; saving once creates it.
            if (!File.Exists(Konfig.Pfad))
            {
                meldung.Zeige(3, Sprache.T("Konfigurationsdatei fehlt, erst speichern"));
                return;
            }
            // The process handle is released at once; the editor keeps running on its own.
            try { using (Process.Start("notepad.exe", "\"" + Konfig.Pfad + "\"")) { } }
            catch (Exception e) { meldung.Zeige(4, e.Message); }
        }

        // --- Fenster ------------------------------------------------------------------------------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Command-line switches can open the symbol drop-down and, with a picture path, save a
            // picture of the window 600 ms after showing and then exit.
            if (Programm.Aufruf.Klappwahl) symbolWahl.Oeffnen();
            if (Programm.Aufruf.EinstellungenBild && Programm.Aufruf.Bild.Length > 0)
            {
                var t = new System.Windows.Forms.Timer { Interval = 600 };
                t.Tick += (q, a) =>
                {
                    // Disposed on its first tick so it fires only once.
                    t.Dispose();
                    try { Bildschuss.Speichere(this, Programm.Aufruf.Bild); }
                    catch (Exception ex) { Protokoll.Fehler("Bild der Einstellungen", ex); }
                    Application.Exit();
                };
                t.Start();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (geaendert)
            {
                DialogResult r = Rueckfrage.Zeige(this, Sprache.T("Änderungen speichern?"));
                // Cancel keeps the window open, as does Yes with a failed save; No closes and
                // discards the edits.
                if (r == DialogResult.Cancel || (r == DialogResult.Yes && !Speichere())) e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (offen == this) offen = null;
            base.OnFormClosed(e);
        }

        /// <summary>Vom Zahnrad und aus dem Menü: öffnet das Fenster, eines zur Zeit. Wo das
        /// Speichern eine Erhöhung braucht, die dieser Prozess nicht hat, öffnet es der
        /// erhöhte Prozess.</summary>
        public static void Zeige(Tray tray)
        {
            // An open window is brought to the front instead of opening a second one.
            if (offen != null && !offen.IsDisposed) { offen.Activate(); return; }
            // Without UAC needed the window opens in this process and saving goes through
            // Schreibe.
            if (!Tray.EinstellungenMitUac)
            {
                offen = new Einstellungen(false);
                offen.Show();
                return;
            }
            if (erhoehtLaeuft) return;
            erhoehtLaeuft = true;
            new Thread(() =>
            {
                string grund;
                // The elevated process gets the current language and color scheme; the thread
                // waits up to 24 hours for it to end.
                int code = Erhoehung.Starte("-einstellungen-erhoeht -sprache " + Sprache.Code
                    + " -farbschema " + (Thema.Dunkel ? "dark" : "light"), IntPtr.Zero, 24 * 3600 * 1000, out grund);
                string was = Erhoehung.Grund(code, "einstellungen", grund);
                Protokoll.Info("Einstellungen über UAC: Exitcode " + code + (was.Length > 0 ? " " + was : ""));
                // Cleared when the elevated process ends or the wait returns, allowing the next
                // open.
                erhoehtLaeuft = false;
            }) { IsBackground = true }.Start();
        }

        /// <summary>Der Modus einstellungen-erhoeht: das Fenster im erhöhten Prozess, das
        /// selbst speichert.</summary>
        public static int Erhoeht()
        {
            try
            {
                // The elevated process logs to the elevation log path.
                Protokoll.Oeffne(Erhoehung.Protokollpfad);
                Konfig k = Konfig.Lies();
                Sprache.Setze(k.Sprache, Programm.Aufruf.Sprache);
                Thema.Dunkel = Programm.Aufruf.Farbschema == "dark";
                Application.EnableVisualStyles();
                // Blocks until the window closes; the exit code is 0, or 1 if anything here
                // throws.
                Application.Run(offen = new Einstellungen(true));
                return 0;
            }
            catch (Exception e)
            {
                Protokoll.Fehler("Einstellungen (erhöht)", e);
                return 1;
            }
        }
    }
}
