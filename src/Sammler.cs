/*
 * Gathers a snapshot of the device into a Stand: memory, drives, network, uptime, touch and
 * presentation state, management agents, energy, the background service reached through Rohr, and
 * the configured Windows services. It also runs user-triggered actions off the UI thread.
 * Sammler.Starte runs Sammle on the thread pool and publishes the result through Ergebnis and
 * Fertig, while Sofort gathers a cheaper subset synchronously. Each Aktionen action posts a start
 * message, works on a background thread and reports text, a level (1 running, 2 done, 3 partial or
 * warning, 4 failed) and a finished flag through Melde. The static text helpers turn Stand fields
 * into localized strings, and SupportInfo joins them into a copyable report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinTorravo
{
    // Der gesammelte Stand einer Momentaufnahme.
    public class Dienststand
    {
        /// <summary>
        /// The configured entry this status belongs to; Diensttext and SupportInfo read its title
        /// from here.
        /// </summary>
        public Ueberwachung Was;
        public bool Installiert;
        public bool Laeuft;
        /// <summary>
        /// Stays -1 when the service is not installed or its entry has no address, and Diensttext
        /// then adds no reachability suffix.
        /// </summary>
        public int Erreichbar = -1; // -1 nicht geprüft, 0 nein, 1 ja
        /// <summary>
        /// Holds the exception message if listing services failed, or the reason from
        /// Erreichbarkeit.Pruefe, which overwrites it.
        /// </summary>
        public string Grund = "";
    }

    /// <summary>
    /// Sammle fills every field. Sofort fills only the cheap ones, so Touch stays null,
    /// TouchGeprueft and DienstDa stay false and Dienste stays empty.
    /// </summary>
    public class Stand
    {
        public Geraetedaten Geraet;
        public long RamBelegt;
        public long RamGesamt;
        public List<Laufwerk> Laufwerke = new List<Laufwerk>();
        public List<Verbindung> Netz = new List<Verbindung>();
        public TimeSpan Betriebszeit;
        public bool NeustartAusstehend;
        public Touchgeraet Touch;
        /// <summary>
        /// Separates "not checked" from "checked, no device found": after a check Touch may still
        /// be null, and SupportInfo only prints the touch line when this is true.
        /// </summary>
        public bool TouchGeprueft;
        public bool PraesentationAn;
        public bool DienstDa;
        public bool DienstInstalliert;
        public string DienstVersion = "";
        public string DienstProfil = "";
        public List<Dienststand> Dienste = new List<Dienststand>();
        /// <summary>
        /// Stays null unless the service answered the ping and also gave an Ok reply to
        /// update.status.
        /// </summary>
        public Dictionary<string, object> Update;
        public bool IntuneDa;
        public bool ImeDa;
        public bool MecmDa;
        /// <summary>
        /// Set only when IntuneDa is true; SupportInfo checks it for null before use.
        /// </summary>
        public Verwaltung.Intunestand Intune;
        /// <summary>
        /// Null when energy reading is switched off in the configuration.
        /// </summary>
        public Energiestand Energie;
        /// <summary>
        /// Set after collection ends, even when collection stopped early on an exception.
        /// </summary>
        public DateTime Zeit;

        /// <summary>
        /// Returns the first non-empty IPv4 address in list order, or "" when there is none; Fuelle
        /// uses it for {ip}.
        /// </summary>
        public string ErsteAdresse
        {
            get
            {
                foreach (Verbindung v in Netz)
                    if (v.Adresse.Length > 0) return v.Adresse;
                return "";
            }
        }
    }

    // Sammelt eine Momentaufnahme im Hintergrund. Immer außerhalb der Bedienoberfläche sammeln.
    class Sammler
    {
        /// <summary>
        /// Replaced by a new Stand on every run. It is assigned before the volatile Fertig is set,
        /// so a reader that sees Fertig true gets the new snapshot.
        /// </summary>
        public Stand Ergebnis;
        public volatile bool Fertig;
        /// <summary>
        /// Blocks a second run while one is in progress; it is cleared only after Ergebnis and
        /// Fertig are published.
        /// </summary>
        volatile bool laeuft;
        public bool Laeuft { get { return laeuft; } }

        /// <summary>
        /// Passes -1, so the lid state is read and never set.
        /// </summary>
        public void Starte(Konfig k, Geraetedaten geraet) { Starte(k, geraet, -1); }
        // deckelZu -1 lässt den Dienststand unangetastet, 0 und 1 setzen ihn vor dem Lesen.
        public void Starte(Konfig k, Geraetedaten geraet, int deckelZu)
        {
            // A call during a running collection is ignored; the caller gets the result of the run
            // already under way.
            if (laeuft) return;
            laeuft = true;
            // Reset so a poller does not take the previous snapshot for the new one.
            Fertig = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Stand s = new Stand();
                // Any exception is logged and the partly filled Stand is still published; fields
                // after the failing step keep their defaults.
                try { Sammle(s, k, geraet, deckelZu); }
                catch (Exception e) { Protokoll.Fehler("Sammler", e); }
                s.Zeit = DateTime.Now;
                Ergebnis = s;
                Fertig = true;
                laeuft = false;
            });
        }

        // Nur die günstigen Kennzahlen, ohne Rohr und ohne Dienste.
        public static Stand Sofort(Konfig k, Geraetedaten geraet)
        {
            // Same first steps as Sammle, but inside one try and without touch, management agents,
            // energy, the pipe or services, so it stays quick enough to call directly.
            Stand s = new Stand();
            s.Geraet = geraet;
            try
            {
                Win32.Speicher(out s.RamBelegt, out s.RamGesamt);
                s.Laufwerke = Geraet.Laufwerke(k.Laufwerke);
                s.Netz = Netz.Lies(k);
                s.Betriebszeit = Geraet.Betriebszeit();
                s.NeustartAusstehend = Geraet.NeustartAusstehend();
                s.PraesentationAn = Praesentation.An();
            }
            catch (Exception e) { Protokoll.Fehler("Sofort", e); }
            s.Zeit = DateTime.Now;
            return s;
        }

        /// <summary>
        /// Runs on a pool thread. The order matters only in that a throwing step skips everything
        /// after it, since there is no try around the cheap readings. The pipe ping comes before
        /// the version, profile and update reads, because those are taken only from a successful
        /// reply.
        /// </summary>
        static void Sammle(Stand s, Konfig k, Geraetedaten geraet, int deckelZu)
        {
            s.Geraet = geraet;
            Win32.Speicher(out s.RamBelegt, out s.RamGesamt);
            s.Laufwerke = Geraet.Laufwerke(k.Laufwerke);
            s.Netz = Netz.Lies(k);
            s.Betriebszeit = Geraet.Betriebszeit();
            s.NeustartAusstehend = Geraet.NeustartAusstehend();
            // TouchGeprueft becomes true even when Touch.Finde finds no device, so the report then
            // says "Nicht vorhanden".
            if (k.Touch != Schalter.Aus) { s.Touch = Touch.Finde(); s.TouchGeprueft = true; }
            s.PraesentationAn = Praesentation.An();
            // Die Kacheln.
            s.IntuneDa = Verwaltung.IntuneVorhanden();
            s.ImeDa = Verwaltung.ImeVorhanden();
            s.MecmDa = Verwaltung.MecmVorhanden();
            if (s.IntuneDa) s.Intune = Verwaltung.IntuneStand();
            // deckelZu is passed through, so a 0 or 1 from Starte is applied by Energie.Lies
            // before it reads.
            if (k.Energie != Schalter.Aus) s.Energie = Energie.Lies(deckelZu);

            // The reply waits up to 3000; it carries version and profil, which are read further
            // down only if it is Ok.
            Dictionary<string, object> erg = Rohr.FrageSicher("ping", null, 3000);
            s.DienstDa = Rohr.Ok(erg);
            try
            {
                // The registry check does not depend on the ping. DienstInstalliert true with
                // DienstDa false therefore means installed but not answering. An exception leaves
                // it false.
                using (RegistryKey r = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinTorraVo"))
                    s.DienstInstalliert = r != null;
            }
            catch { }
            if (s.DienstDa)
            {
                s.DienstVersion = Rohr.Text(erg, "version");
                s.DienstProfil = Rohr.Text(erg, "profil");
                // The update status is asked for only when the service answered the ping.
                Dictionary<string, object> u = Rohr.FrageSicher("update.status", null, 3000);
                if (Rohr.Ok(u)) s.Update = u;
            }

            // Die Dienste mit einer SCM-Abfrage.
            // Alle Dienste auf einmal holen statt einzeln nachzuschlagen, das spart bei mehreren Diensten viele Abfragen.
            ServiceController[] alle = null;
            foreach (Ueberwachung w in k.Dienste)
            {
                // Entries switched off or without a service name produce no line at all.
                if (w.Zeigen == Schalter.Aus || w.Dienst.Length == 0) continue;
                Dienststand d = new Dienststand();
                d.Was = w;
                try
                {
                    // The full list is fetched once, on the first entry that needs it. If no entry
                    // qualifies, the service manager is never queried and nothing needs disposing.
                    if (alle == null) alle = ServiceController.GetServices();
                    foreach (ServiceController sc in alle)
                    {
                        // Matches the service name, not the display name, without regard to case.
                        if (string.Equals(sc.ServiceName, w.Dienst, StringComparison.OrdinalIgnoreCase))
                        {
                            d.Installiert = true;
                            // Any state other than Running, such as StartPending or Paused, counts
                            // as stopped.
                            d.Laeuft = sc.Status == ServiceControllerStatus.Running;
                            break;
                        }
                    }
                }
                catch (Exception e) { d.Grund = e.Message; }
                // Was nicht installiert ist und auf Automatisch steht, fällt aus der Liste.
                if (!d.Installiert && w.Zeigen == Schalter.Auto) continue;
                // Reachability is checked only for installed services with an address. For
                // example, an installed service with an empty Adresse keeps Erreichbar at -1.
                if (d.Installiert && w.Adresse.Length > 0)
                {
                    string grund;
                    d.Erreichbar = Erreichbarkeit.Pruefe(w.Adresse, out grund) ? 1 : 0;
                    d.Grund = grund;
                }
                // An entry set to show, whose lookup failed or found nothing, is still listed as
                // not installed, with any exception text in Grund.
                s.Dienste.Add(d);
            }
            // Die Dienstliste hält einen Handle offen.
            if (alle != null)
                foreach (ServiceController sc in alle) sc.Dispose();
        }
    }

    // Aktionen im Hintergrund. Das Ergebnis meldet den Abschluss an das Hauptfenster.
    class Aktionen
    {
        /// <summary>
        /// Used both to marshal reports back to the UI thread and as the parent window for UAC
        /// prompts.
        /// </summary>
        readonly Control ui;
        /// <summary>
        /// Total wait in seconds; the loop in Intune polls every 3 s, so at most 60 polls.
        /// </summary>
        const int INTUNE_WARTEN_S = 180;
        public Aktionen(Control ui) { this.ui = ui; }

        /// <summary>
        /// A null callback is ignored. BeginInvoke posts without blocking the worker. Messages are
        /// dropped when the control has no handle or is disposed, and a failure between the check
        /// and the post is swallowed.
        /// </summary>
        void Melde(Rueckmeldung m, string text, int art, bool fertig)
        {
            if (m == null) return;
            try
            {
                if (ui.IsHandleCreated && !ui.IsDisposed)
                    ui.BeginInvoke(new MethodInvoker(delegate { m(text, art, fertig); }));
            }
            catch { }
        }

        /// <summary>
        /// Each action gets its own background thread, so it does not keep the process alive, and
        /// any exception is logged instead of ending the process.
        /// </summary>
        static void Hintergrund(ThreadStart a)
        {
            Thread t = new Thread(delegate()
            {
                try { a(); }
                catch (Exception e) { Protokoll.Fehler("Aktion", e); }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Read on the calling thread before the work starts, so the background delegates only use
        /// the captured value; it is IntPtr.Zero when there is no handle or reading it throws.
        /// </summary>
        IntPtr Fenster() { try { return ui.IsHandleCreated ? ui.Handle : IntPtr.Zero; } catch { return IntPtr.Zero; } }

        // Die Schalter werden sofort angezeigt und erst hinterher am Gerät bestätigt. Das Warten macht die Oberfläche sonst traege.
        public void TouchSchalten(bool an, bool dienst, Rueckmeldung m)
        {
            Melde(m, "Touch-Display: wird geschaltet…", 1, false);
            IntPtr fenster = Fenster();
            Hintergrund(delegate
            {
                // Without the service, the program is started again elevated with a touch
                // argument, waiting up to 60000 for its exit code.
                if (!dienst)
                {
                    // Ohne Dienst über die UAC-Erhöhung.
                    string grund;
                    int code = Erhoehung.Starte("-erhoeht " + (an ? "touch-ein" : "touch-aus"), fenster, 60000, out grund);
                    // A short pause before the actual device state is read back.
                    Thread.Sleep(400);
                    Touchgeraet t = Touch.Finde();
                    bool jetzt = t != null && t.Aktiv;
                    // A reboot-required result still counts as success.
                    bool klappts = code == Erhoehung.OK || code == Erhoehung.NEUSTART;
                    string was = Erhoehung.Grund(code, "touch", grund);
                    Protokoll.Info("Touch " + (an ? "ein" : "aus") + " über UAC: Exitcode " + code + (was.Length > 0 ? " " + was : "") + ", jetzt " + (jetzt ? "ein" : "aus"));
                    if (klappts)
                        Melde(m, "Touch-Display: " + Sprache.T(jetzt ? "Ein" : "Aus") + (was.Length > 0 ? " · " + Sprache.T(was) : ""), was.Length > 0 || jetzt != an ? 3 : 2, true);
                    else
                        Melde(m, "Touch-Display: " + Sprache.T(was), code == Erhoehung.ABGEBROCHEN ? 3 : 4, true);
                    return;
                }
                // With the service, the reported state comes from the reply field "an", not from
                // reading the device again; an Ok reply that carries a hint is reported at level
                // 3.
                Dictionary<string, object> erg = Rohr.FrageSicher("touch.set", new Dictionary<string, object>() { { "an", an } }, 35000);
                bool ok = Rohr.Ok(erg);
                string hinweis = Rohr.Text(erg, "text");
                Protokoll.Info("Touch " + (an ? "ein" : "aus") + ": " + (ok ? "ok" : "") + (hinweis.Length > 0 ? " " + hinweis : ""));
                Melde(m, "Touch-Display: " + (ok ? Sprache.T(Rohr.Bool(erg, "an") ? "Ein" : "Aus") + (hinweis.Length > 0 ? " · " + Sprache.T(hinweis) : "") : Sprache.T(hinweis)), ok ? (hinweis.Length > 0 ? 3 : 2) : 4, true);
            });
        }

        public void PraesentationSchalten(bool an, Rueckmeldung m)
        {
            Melde(m, "Präsentationsmodus: wird geschaltet…", 1, false);
            Hintergrund(delegate
            {
                // Schalte returns "" on success or a reason text.
                string grund = Praesentation.Schalte(an);
                // Nachschauen, was nach der Spanne noch steht.
                Thread.Sleep(800);
                bool jetzt = Praesentation.An();
                // An empty reason with an unchanged state is logged as "Zustand unverändert" and
                // reported at level 4.
                Protokoll.Info("Präsentationsmodus " + (an ? "ein" : "aus") + ": " + (grund.Length == 0 ? (jetzt == an ? "ok" : "Zustand unverändert") : grund));
                if (grund.Length > 0)
                    Melde(m, "Präsentationsmodus: " + grund, 4, true);
                else
                    Melde(m, "Präsentationsmodus: " + Sprache.T(jetzt ? "Ein" : "Aus"), jetzt == an ? 2 : 4, true);
            });
        }

        // Intune synchronisieren und auf das Ergebnis in den Protokollen warten, damit auf der Übersicht nichts stehen bleibt, das nur angestoßen ist.
        public void Intune(bool dienst, Rueckmeldung m)
        {
            Melde(m, "Intune: " + Sprache.T("wird angestoßen…"), 1, false);
            IntPtr fenster = Fenster();
            Hintergrund(delegate
            {
                // Completion timestamps up to two seconds before the start still count as results
                // of this sync.
                DateTime vor = DateTime.Now.AddSeconds(-2);
                bool ime = Verwaltung.ImeVorhanden();
                string benutzer = Verwaltung.IntuneSyncBenutzer();
                // True when IME is present and the user-side sync returned no error; this lets the
                // action end as a partial success when the device part fails.
                bool fertig = ime && benutzer.Length == 0;
                string wie = "Sitzung";
                // Zuerst als Benutzersitzung, wenn eine Intune-Registrierung da ist.
                string gestartet = Verwaltung.IntuneVorhanden() ? IntuneSitzungStarten() : "Keine Intune-Registrierung gefunden";
                bool gestartetOk;
                string fehlt;
                // Fallback order: the user session, then the service when available, then a check
                // for a registration, then UAC. The first route that runs sets wie and the
                // outcome.
                if (gestartet.Length == 0) { gestartetOk = true; fehlt = ""; }
                else if (dienst)
                {
                    wie = "Dienst";
                    Dictionary<string, object> erg = Rohr.FrageSicher("intune.sync", null, 35000);
                    gestartetOk = Rohr.Ok(erg); fehlt = Rohr.Text(erg, "text");
                }
                else if (!Verwaltung.IntuneVorhanden()) { gestartetOk = false; fehlt = "Keine Intune-Registrierung gefunden"; }
                else
                {
                    wie = "UAC";
                    string grund;
                    int code = Erhoehung.Starte("-erhoeht intune-sync", fenster, 60000, out grund);
                    gestartetOk = code == Erhoehung.OK; fehlt = Erhoehung.Grund(code, "intune", grund);
                }
                Protokoll.Info("Intune-Sync: Benutzer " + (!ime ? "ohne IME" : fertig ? "ok" : benutzer) + ", Gerät " + (gestartetOk ? "ok" : fehlt) + " (" + wie + (gestartet.Length > 0 && wie != "Sitzung" ? ", Sitzung: " + gestartet : "") + ")");
                // Neither the device part nor the user part worked; a cancelled UAC prompt is
                // level 3, anything else level 4.
                if (!gestartetOk && !fertig)
                {
                    Melde(m, "Intune: " + Sprache.T(fehlt), fehlt == "Abgebrochen" ? 3 : 4, true);
                    return;
                }
                // Only the user part ran, so nothing is polled and the result is partial.
                if (!gestartetOk)
                {
                    Melde(m, "Intune: " + Sprache.T("Synchronisierung angestoßen") + " · " + Sprache.T("nur Apps und Skripte"), 3, true);
                    return;
                }
                // i counts elapsed seconds before each sleep. For example, after the first 3 s
                // sleep with no result, the progress text shows 3 s.
                for (int i = 0; i < INTUNE_WARTEN_S; i += 3)
                {
                    Thread.Sleep(3000);
                    Verwaltung.Intunestand st = Verwaltung.IntuneStand();
                    // Success wins as soon as a success time at or after the start is logged.
                    if (st.Erfolg >= vor)
                    {
                        Protokoll.Info("Intune-Sync abgeschlossen " + st.Erfolg.ToString("HH:mm:ss"));
                        Melde(m, "Intune: " + Sprache.T("Synchronisierung abgeschlossen {0}", st.Erfolg.ToString("t", Sprache.Zahlen)) + " · " + Sprache.T("erfolgreich"), 2, true);
                        return;
                    }
                    // A failure counts only if it is newer than the start and also newer than the
                    // last success.
                    if (st.Fehler >= vor && st.Fehler > st.Erfolg)
                    {
                        Protokoll.Warn("Intune-Sync fehlgeschlagen " + st.Fehler.ToString("HH:mm:ss"));
                        Melde(m, "Intune: " + Sprache.T("Synchronisierung fehlgeschlagen {0}", st.Fehler.ToString("t", Sprache.Zahlen)), 4, true);
                        return;
                    }
                    Melde(m, "Intune: " + Sprache.T("Synchronisierung läuft seit {0} s…", i + 3), 1, false);
                }
                // Timeout after 180 s is a warning, not a failure, because the sync was started.
                Melde(m, "Intune: " + Sprache.T("angestoßen, keine Rückmeldung nach {0} s", INTUNE_WARTEN_S), 3, true);
            });
        }

        // Startet die Benutzersitzung und protokolliert den Start.
        static string IntuneSitzungStarten()
        {
            // The session is given 2000 to start; its parameters are logged only on success, and
            // the empty string signals success to Intune.
            string par;
            string was = Verwaltung.IntuneSyncSitzung(2000, out par);
            if (was.Length == 0) Protokoll.Info("Intune-Sitzung (Benutzer) gestartet: " + par);
            return was;
        }

        // Wie die MDM-Zeit in der Oberfläche erscheint.
        public static string Intunetext(Verwaltung.Intunestand st)
        {
            // Checks in order: not available, never synced (both times unset), last attempt
            // succeeded, else failed.
            if (st == null || !st.Vorhanden) return Sprache.T("Nicht verfügbar");
            if (st.Zugriff == DateTime.MinValue && st.Erfolg == DateTime.MinValue) return Sprache.T("Noch nie synchronisiert");
            if (st.ZuletztErfolgreich) return Sprache.T("Zuletzt erfolgreich {0}", Zeitkurz(st.Erfolg));
            // The failure time is the later of the error and access times. A known success time is
            // appended, e.g. "Fehlgeschlagen 10:00 · erfolgreich gestern, 08:15".
            DateTime wann = st.Fehler > st.Zugriff ? st.Fehler : st.Zugriff;
            string text = Sprache.T("Fehlgeschlagen {0}", Zeitkurz(wann));
            if (st.Erfolg != DateTime.MinValue) text += " · " + Sprache.T("erfolgreich {0}", Zeitkurz(st.Erfolg));
            return text;
        }

        // Kurze Form, mit Tag, wenn der Zeitpunkt nicht heute war.
        public static string Zeitkurz(DateTime t)
        {
            // Today gives the time only, yesterday gives "gestern" with the time, and older dates
            // put the short date before the time.
            string uhr = t.ToString("t", Sprache.Zahlen);
            if (t.Date == DateTime.Today) return uhr;
            if (t.Date == DateTime.Today.AddDays(-1)) return Sprache.T("gestern, {0}", uhr);
            return Datumkurz(t) + " " + uhr;
        }

        // Tag und Monat, mit dem Jahr nur wenn es ein anderes ist.
        static string Datumkurz(DateTime t)
        {
            if (t.Year != DateTime.Today.Year) return t.ToString("d", Sprache.Zahlen);
            // Removes the year from the culture's short date pattern and trims separators:
            // "M/d/yyyy" becomes "M/d", "yyyy-MM-dd" becomes "MM-dd", and "dd.MM.yyyy" keeps its
            // trailing dot as "dd.MM.".
            string muster = Sprache.Zahlen.DateTimeFormat.ShortDatePattern.Replace("yyyy", "").Replace("yy", "").Trim(new[] { '/', '-', ' ' });
            // A one-character result would be read as a standard format specifier, so it falls
            // back to the full short date.
            if (muster.Length < 2) return t.ToString("d", Sprache.Zahlen);
            return t.ToString(muster, Sprache.Zahlen);
        }

        // Der Akku mit seinem Zustand.
        public static string Akkutext(Energiestand e)
        {
            // With no battery or an unknown percentage (negative), only the power source is shown.
            if (!e.AkkuDa || e.AkkuProzent < 0) return Sprache.T(e.Netzteil ? "Netzbetrieb" : "Akkubetrieb");
            string text = e.AkkuProzent.ToString(Sprache.Zahlen) + " % · " + Sprache.T(e.Netzteil ? "Netzbetrieb" : "Akkubetrieb");
            // Remaining time is added only on battery and only when positive; 1 h 25 min becomes
            // "1 Std. 25 Min.".
            if (!e.Netzteil && e.Rest > TimeSpan.Zero) text += " · " + Sprache.T("Rest {0}", Betriebszeittext(e.Rest));
            return text;
        }

        // Was beim Zuklappen passiert. Bei Netz und Akku kann das abweichen, dann getrennt.
        public static string Zuklapptext(Energiestand e)
        {
            string ac = Sprache.T(Energie.Aktionstext(e.ZuklappenAC));
            string dc = Sprache.T(Energie.Aktionstext(e.ZuklappenDC));
            // The two actions are compared after translation, and one text is shown when they
            // match.
            if (ac == dc) return ac;
            return Sprache.T("{0} (Netz) · {1} (Akku)", ac, dc);
        }

        public static string Zuklappdetails(Energiestand e)
        {
            return Sprache.T("Netzbetrieb") + ": " + Sprache.T(Energie.Aktionstext(e.ZuklappenAC)) + "\n" +
                Sprache.T("Akkubetrieb") + ": " + Sprache.T(Energie.Aktionstext(e.ZuklappenDC));
        }

        // Energiesparmodus nach Zeit, in Minuten.
        public static string Schematext(Energiestand e)
        {
            // Either value negative means the plan could not be read.
            if (e.LeerlaufAC < 0 || e.LeerlaufDC < 0) return Sprache.T("Unbekannt");
            if (e.LeerlaufAC == e.LeerlaufDC) return e.LeerlaufAC == 0 ? Sprache.T("Energiesparmodus: Nie") : Sprache.T("Energiesparmodus nach {0} Min.", e.LeerlaufAC.ToString(Sprache.Zahlen));
            // Differing values are shown per source, e.g. AC 0 and DC 15 become "nie (Netz) · 15
            // Min. (Akku)".
            return Sprache.T("Energiesparmodus: {0}", Sprache.T("{0} (Netz) · {1} (Akku)", Leerlaufkurz(e.LeerlaufAC), Leerlaufkurz(e.LeerlaufDC)));
        }

        /// <summary>
        /// Zero minutes means never; negative values are not handled here, as Schematext rejects
        /// them earlier.
        /// </summary>
        static string Leerlaufkurz(int minuten) { return minuten == 0 ? Sprache.T("nie") : minuten.ToString(Sprache.Zahlen) + " " + Sprache.T("Min."); }

        static string Leerlauftext(int minuten)
        {
            // Unlike Leerlaufkurz, a negative value is possible here and is shown as unknown.
            if (minuten < 0) return Sprache.T("Unbekannt");
            return minuten == 0 ? Sprache.T("nie") : Sprache.T("nach {0} Min.", minuten.ToString(Sprache.Zahlen));
        }

        public static string Schemadetails(Energiestand e)
        {
            return Sprache.T("Netzbetrieb") + ": " + Leerlauftext(e.LeerlaufAC) + "\n" + Sprache.T("Akkubetrieb") + ": " + Leerlauftext(e.LeerlaufDC);
        }

        // LAN wird als Ethernet angezeigt.
        public static string Artname(string art)
        {
            // Any other type name goes through translation unchanged.
            return art == "LAN" ? Sprache.T("Ethernet") : Sprache.T(art);
        }

        // Die Kachel. Hybrid heißt beigetreten und zugleich in der Domäne.
        public static string Entratext(Geraetedaten g)
        {
            // Domain membership matters only for joined devices: joined and in a domain is Hybrid.
            if (!g.EntraBeigetreten) return Sprache.T("Nicht beigetreten");
            string text = Sprache.T(g.DomaeneBeigetreten ? "Hybrid" : "Beigetreten");
            if (g.EntraMandant.Length > 0) text += " · " + g.EntraMandant;
            return text;
        }

        public static string Entradetails(Geraetedaten g)
        {
            // Returns "" when no part is known; SupportInfo relies on that to leave the separator
            // out.
            List<string> t = new List<string>();
            if (g.EntraMandantId.Length > 0) t.Add(Sprache.T("Mandant") + " " + g.EntraMandantId);
            if (g.EntraBenutzer.Length > 0) t.Add(g.EntraBenutzer);
            if (g.EntraSync != DateTime.MinValue) t.Add(Sprache.T("Gerät zuletzt synchronisiert {0}", g.EntraSync.ToString("g", Sprache.Zahlen)));
            return string.Join(" · ", t.ToArray());
        }

        // MECM im Hintergrund über den Dienst anstoßen.
        public void Mecm(string zeitplan, string anzeige, Rueckmeldung m)
        {
            Melde(m, "MECM: " + anzeige + " " + Sprache.T("wird angestoßen…"), 1, false);
            Hintergrund(delegate
            {
                // Runs only through the service and waits up to 35000 for the trigger reply.
                Dictionary<string, object> erg = Rohr.FrageSicher("mecm.trigger", new Dictionary<string, object>() { { "zeitplan", zeitplan } }, 35000);
                bool ok = Rohr.Ok(erg);
                Protokoll.Info("MECM " + zeitplan + ": " + (ok ? "ok" : Rohr.Text(erg, "text")));
                Melde(m, "MECM: " + (ok ? Sprache.T("{0} angestoßen", anzeige) : Sprache.T(Rohr.Text(erg, "text"))), ok ? 2 : 4, true);
            });
        }

        // Die Gruppenrichtlinien aktualisieren. Der Computerteil läuft im Dienst, der Benutzerteil unter dem angemeldeten Nutzer.
        public void Gpupdate(bool erzwingen, Rueckmeldung m)
        {
            Melde(m, Sprache.T("Gruppenrichtlinien werden aktualisiert…"), 1, false);
            Hintergrund(delegate
            {
                // The computer part goes to the service with a long wait of 200000. The user part
                // runs afterwards here, even when the computer part failed.
                Dictionary<string, object> comp = Rohr.FrageSicher("gpupdate.computer", null, 200000);
                bool compOk = Rohr.Ok(comp);
                string user = Verwaltung.Gpupdate(false, erzwingen);
                bool userOk = user.Length == 0;
                Protokoll.Info("GPUpdate: Computer " + (compOk ? "ok" : Rohr.Text(comp, "text")) + ", Benutzer " + (userOk ? "ok" : user));
                // Both ok is level 2, only the computer part is level 3, and a failed computer
                // part is level 4 with any user error appended.
                if (compOk && userOk) Melde(m, Sprache.T("Gruppenrichtlinien aktualisiert"), 2, true);
                else if (compOk) Melde(m, Sprache.T("Gruppenrichtlinien: Computer aktualisiert, Benutzer fehlgeschlagen"), 3, true);
                else Melde(m, "GPUpdate: " + Sprache.T(Rohr.Text(comp, "text")) + (userOk ? "" : " / " + user), 4, true);
            });
        }

        public static string Oeffne(string vorlage, Stand s)
        {
            // Returns "" on success or an error text, which callers display.
            string url = Fuelle(vorlage, s);
            // Die Vorlage kann sonstwas sein, deshalb wird das Schema geprüft und nicht jede Datei geöffnet.
            Uri u;
            // Relative or malformed results after filling are refused before anything is started.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "Adresse ungültig";
            string sch = u.Scheme.ToLowerInvariant();
            // Only http, https, mailto and tel are opened; file paths and other schemes are
            // returned as not allowed.
            if (sch != "https" && sch != "http" && sch != "mailto" && sch != "tel") return "Adresse nicht erlaubt: " + sch;
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(url);
                si.UseShellExecute = true;
                // The shell opens the target and the returned Process object is disposed right
                // away.
                using (Process.Start(si)) { }
                return "";
            }
            catch (Exception e) { return e.Message; }
        }

        public static string Fuelle(string vorlage, Stand s)
        {
            if (string.IsNullOrEmpty(vorlage)) return "";
            // With no snapshot or device data, an empty Geraetedaten supplies the values, so
            // placeholders still get replaced.
            Geraetedaten g = s != null && s.Geraet != null ? s.Geraet : new Geraetedaten();
            string[,] werte = new string[,]
            {
                { "{hostname}", g.Rechnername },
                { "{user}", g.Benutzer },
                { "{ip}", s != null ? s.ErsteAdresse : "" },
                { "{serial}", g.Seriennummer },
                { "{model}", g.HerstellerModell },
                { "{os}", g.Betriebssystem + " " + g.Build },
                { "{version}", Programm.Version }
            };
            string o = vorlage;
            // Each placeholder is replaced case-sensitively with the URI-escaped value, and null
            // becomes "". For example, host "PC 01" turns {hostname} into "PC%2001". Values are
            // escaped even outside the URL part.
            for (int i = 0; i < werte.GetLength(0); i++) o = o.Replace(werte[i, 0], Uri.EscapeDataString(werte[i, 1] ?? ""));
            return o;
        }

        // Die Textform der Übersicht fürs Kopieren.
        public static string SupportInfo(Stand s, Konfig k) { return SupportInfo(s, k, null); }
        public static string SupportInfo(Stand s, Konfig k, string zuklappen)
        {
            StringBuilder b = new StringBuilder();
            // s itself must not be null; only a missing device record is replaced.
            Geraetedaten g = s.Geraet ?? new Geraetedaten();
            b.AppendLine(Sprache.T("Support-Info") + " Win-TorraVo " + Programm.Version);
            b.AppendLine(Sprache.T("Erstellt") + ": " + DateTime.Now.ToString("g", Sprache.Zahlen));
            b.AppendLine();
            Zeile(b, "Gerätename", g.Rechnername);
            if (k.InfoBenutzer) Zeile(b, "Benutzer", g.Benutzer);
            // Trimming drops the dangling separator when the domain name is empty, leaving e.g.
            // "Arbeitsgruppe".
            if (k.InfoDomaene) Zeile(b, "Domäne", (g.Domaene + " · " + Sprache.T(g.DomaeneBeigetreten ? "Domäne" : "Arbeitsgruppe")).Trim(' ', '·'));
            if (k.InfoEntra) Zeile(b, "Entra ID", Entratext(g) + (Entradetails(g).Length > 0 ? " · " + Entradetails(g) : ""));
            if (s.Intune != null && s.Intune.Vorhanden) Zeile(b, "Intune", Intunetext(s.Intune) + (s.Intune.Upn.Length > 0 ? " · " + s.Intune.Upn : ""));
            if (k.InfoHerstellerModell) Zeile(b, "Modell", g.HerstellerModell);
            if (k.InfoSeriennummer) Zeile(b, "Seriennummer", g.Seriennummer);
            if (k.InfoCpu) Zeile(b, "Prozessor", g.Cpu + (g.Kerne > 0 ? " · " + Sprache.T("{0} Kerne", g.Kerne) : ""));
            if (k.InfoRam) Zeile(b, "Arbeitsspeicher", Sprache.T("{0} belegt von {1}", Sprache.GB(s.RamBelegt), Sprache.GB(s.RamGesamt)));
            // Drives are listed whatever the Info switches say, one line per drive.
            foreach (Laufwerk l in s.Laufwerke) Zeile(b, Sprache.T("Datenträger") + " (" + l.Name + ")", Sprache.T("{0} frei von {1}", Sprache.GB(l.Frei), Sprache.GB(l.Gesamt)));
            bool systemAus = Netz.Ipv6SystemAus();
            foreach (Verbindung v in s.Netz)
            {
                // Art in der jeweiligen Sprache statt hartem "LAN".
                Zeile(b, Artname(v.Art) + (v.Ssid.Length > 0 ? " " + v.Ssid : ""), Netztext(v, k) + " · " + Netzdetails(v));
                string v6 = Ipv6Text(v, systemAus);
                // With several global addresses all of them are listed, replacing the "n weitere"
                // form from Ipv6Text.
                if (v.Ipv6.Count > 1) v6 = Sprache.T("Ein") + " · " + string.Join(", ", v.Ipv6.ToArray());
                // The link-local address is added only when IPv6 is on for the adapter and not
                // disabled system-wide.
                if (v.Ipv6LinkLocal.Length > 0 && v.Ipv6An && !systemAus) v6 = v6 + " · " + v.Ipv6LinkLocal;
                Zeile(b, "  IPv6", v6);
            }
            if (k.InfoBetriebssystem) Zeile(b, "Windows", g.Betriebssystem + " · " + g.Build);
            if (k.InfoBetriebszeit) Zeile(b, "Betriebszeit", Betriebszeittext(s.Betriebszeit) + (s.NeustartAusstehend ? " · " + Sprache.T("Neustart ausstehend") : ""));
            foreach (Dienststand d in s.Dienste) Zeile(b, d.Was.Titel, Diensttext(d));
            // Only printed after a touch check; a null device then reads "Nicht vorhanden".
            if (s.TouchGeprueft) Zeile(b, "Touch-Display", s.Touch == null ? Sprache.T("Nicht vorhanden") : Sprache.T(s.Touch.Aktiv ? "Ein" : "Aus"));
            Zeile(b, "Präsentationsmodus", Sprache.T(s.PraesentationAn ? "Ein" : "Aus"));
            // Akku und Zuklappen nur auf Geräten, die einen Akku oder Deckel haben.
            if (s.Energie != null && (s.Energie.AkkuDa || s.Energie.DeckelDa))
            {
                Zeile(b, "Akku", Akkutext(s.Energie));
                // A caller-supplied lid text takes precedence over the one built from the
                // snapshot.
                Zeile(b, "Zuklappen", zuklappen ?? Zuklapptext(s.Energie));
                Zeile(b, "Energiesparplan", Schematext(s.Energie));
            }
            // The version is shown only when the service answered.
            Zeile(b, "Dienst", s.DienstDa ? Sprache.T("Verbunden") + " (" + s.DienstVersion + ")" : Sprache.T("Nicht erreichbar"));
            return b.ToString();
        }

        static void Zeile(StringBuilder b, string k, string v)
        {
            // Empty values produce no line at all, so optional fields drop out on their own; the
            // key is translated.
            if (!string.IsNullOrEmpty(v)) b.Append(Sprache.T(k)).Append(": ").AppendLine(v);
        }

        public static string Netztext(Verbindung v, Konfig k)
        {
            // Without an IPv4 address no mask or DHCP state is shown.
            if (v.Adresse.Length == 0) return Sprache.T("Kein IPv4");
            return v.Adresse + (v.Maske.Length > 0 ? " · " + v.Maske : "") + " · " + Sprache.T(v.Dhcp ? "DHCP" : "manuell");
        }

        // IPv6 ist an oder aus. Die globale Adresse steht vorn, sonst nur verbindungslokal.
        public static string Ipv6Text(Verbindung v, bool systemAus)
        {
            // Disabled system-wide overrides the adapter's own setting.
            if (systemAus) return Sprache.T("Aus") + " · " + Sprache.T("im System abgeschaltet");
            if (!v.Ipv6An) return Sprache.T("Aus");
            if (v.Ipv6.Count > 0) return Sprache.T("Ein") + " · " + v.Ipv6[0] + (v.Ipv6.Count > 1 ? " · " + Sprache.T("{0} weitere", v.Ipv6.Count - 1) : "");
            return Sprache.T("Ein") + " · " + Sprache.T("nur verbindungslokal");
        }

        public static string Netzdetails(Verbindung v)
        {
            List<string> t = new List<string>();
            // The description is added only when it differs from the name.
            if (v.Name.Length > 0) t.Add(v.Name + (v.Beschreibung.Length > 0 && v.Beschreibung != v.Name ? " (" + v.Beschreibung + ")" : ""));
            // A negative prefix is left out.
            if (v.Praefix >= 0) t.Add("/" + v.Praefix);
            if (v.Gateway.Length > 0) t.Add(Sprache.T("Gateway") + " " + v.Gateway);
            if (v.Dns.Length > 0) t.Add("DNS " + v.Dns);
            if (v.Dhcp && v.DhcpServer.Length > 0) t.Add(Sprache.T("DHCP-Server") + " " + v.DhcpServer);
            if (v.Mac.Length > 0) t.Add("MAC " + v.Mac);
            if (v.Primaer) t.Add(Sprache.T("primär"));
            return string.Join(" · ", t.ToArray());
        }

        public static string Betriebszeittext(TimeSpan t)
        {
            // From one day on, days and hours: 1 day 3 h 40 min gives "1 Tage 3 Std."; below that
            // hours and minutes, and seconds are dropped.
            if (t.TotalDays >= 1) return Sprache.T("{0} Tage {1} Std.", (int)t.TotalDays, t.Hours);
            return Sprache.T("{0} Std. {1} Min.", t.Hours, t.Minutes);
        }

        public static string Diensttext(Dienststand d)
        {
            if (!d.Installiert) return Sprache.T("Nicht installiert");
            string t = Sprache.T(d.Laeuft ? "Läuft" : "Gestoppt");
            // -1, meaning not checked, adds nothing.
            if (d.Erreichbar == 1) t += " · " + Sprache.T("Internet erreichbar");
            else if (d.Erreichbar == 0) t += " · " + Sprache.T("Internet nicht erreichbar");
            return t;
        }
    }
}
