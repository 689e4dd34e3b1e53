/*
 * Runs a named-pipe server ("Win-TorraVo") that accepts one-line requests from client processes,
 * works out the caller's session, user name and administrator status from the operating system,
 * and answers each request with one encoded line. Start reads the protected configuration and the
 * licence, restores the touch display and the lid action, and then starts the listener thread and
 * the update component. Each accepted connection is handed to the thread pool, where Bediene reads
 * the request, attaches the admin flag and passes it to Bearbeite, which throttles, rereads the
 * configuration and dispatches by command name. Slow actions run through MitZeit so that a hanging
 * call cannot block a reply forever.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;

namespace WinTorravo
{
    // --- Der Kern: Pipe-Server und Wiederherstellung -------------------------
    // Die gemeinsame Logik der Dienstfassung und des Konsolenprogramms.
    // Sie kennt keinen Windows-Dienst, sondern nur Anmeldungen und Aufträge.
    internal class Dienstkern
    {
        /// <summary>
        /// Replaced wholesale by every KonfigLesen call (at Start, for each non-status request,
        /// after a write and on konfig.neu), so command handlers always see the most recently read
        /// state.
        /// </summary>
        private Konfig konfig = new Konfig();
        private Thread horcher;
        private volatile bool laeuft;
        /// <summary>
        /// Key of the last ownership warning (owner plus timestamp ticks); empty while the
        /// configuration is properly owned.
        /// </summary>
        private string fremdGemeldet = "";
        /// <summary>
        /// Time of the last accepted call for each throttled command name; only read and written
        /// under schloss because several pool threads can serve requests at once.
        /// </summary>
        private readonly Dictionary<string, DateTime> zuletzt = new Dictionary<string, DateTime>();
        private readonly object schloss = new object();
        private Aktualisierung update;

        // Die Einstellung liegt gesichert in ProgramData. Besitzt sie weder SYSTEM
        // noch die Administratoren, wird das einmal je Stand gemeldet.
        private Konfig KonfigLesen()
        {
            var k = Konfig.LiesGeschuetzt();
            if (k.Fremd)
            {
                // Combining owner and timestamp means the warning repeats only when either
                // changes, e.g. a new foreign write produces a new Stand and therefore one new
                // warning.
                string kennung = k.Besitzer + "|" + k.Stand.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (kennung != fremdGemeldet)
                {
                    fremdGemeldet = kennung;
                    Protokoll.Warn("config.json gehört weder SYSTEM noch den Administratoren (Besitzer " + k.Besitzer + "): der Dienst nutzt die Vorgaben");
                }
            }
            else fremdGemeldet = "";
            return k;
        }

        // --- Start / Stop ----------------------------------------------------

        public void Start()
        {
            // The configuration must be loaded before TouchWiederherstellen, which reads konfig to
            // decide whether to act.
            konfig = KonfigLesen();
            if (konfig.Fehler.Length > 0)
                Protokoll.Warn("Konfiguration: " + konfig.Fehler + " -- Vorgaben gelten");
            Lizenz.Lies();
            Protokoll.Info("Lizenz: " + Lizenz.Zustand());
            // Set before the listener thread starts, otherwise Horche would leave its loop at
            // once.
            laeuft = true;
            TouchWiederherstellen("Start");
            try
            {
                // At startup the lid action is reset regardless of
                // DeckelNachAnmeldungZuruecksetzen, unlike in Entsperrt.
                string warnung = Energie.DeckelZuruecksetzen();
                if (warnung.Length > 0) Protokoll.Warn("Deckelaktion zurückstellen: " + warnung);
            }
            catch (Exception e) { Protokoll.Fehler("Deckelaktion", e); }
            horcher = new Thread(Horche);
            horcher.IsBackground = true;
            horcher.Name = "Rohr";
            horcher.Start();
            update = new Aktualisierung();
            update.Start();
        }

        public void Stop()
        {
            // Clearing the flag first makes Horche stop after the current WaitForConnection
            // returns and suppresses its error logging while shutting down.
            laeuft = false;
            if (update != null) update.Stop();
            try
            {
                // A throwaway client connection wakes the listener from its blocking
                // WaitForConnection so it can see laeuft == false; a failed or timed-out connect
                // is ignored.
                using (var klient = new NamedPipeClientStream(".", "Win-TorraVo",
                                                              PipeDirection.InOut))
                    klient.Connect(500);
            }
            catch { }
            // Waits at most 3 s; the listener is a background thread, so it cannot keep the
            // process alive if it does not finish.
            if (horcher != null) horcher.Join(3000);
            Protokoll.Info("Dienst beendet");
        }

        // Bei einer Anmeldung wird das Touch-Display wieder eingeschaltet,
        // falls es deaktiviert ist.
        public void Anmeldung(int sitzung)
        {
            TouchWiederherstellen("Anmeldung Sitzung " + sitzung);
        }

        // Die Sperre wurde aufgehoben: den Stromdeckel auf die Vorgabe
        // zurückstellen, falls die Konfiguration es vorsieht.
        public void Entsperrt(int sitzung)
        {
            try
            {
                // Reads the konfig field as it was last loaded; this method does not reread the
                // file.
                if (!konfig.DeckelNachAnmeldungZuruecksetzen) return;
                string fehler = Energie.DeckelZuruecksetzen();
                if (fehler.Length > 0)
                    Protokoll.Warn("Deckelaktion zurückstellen (Sitzung " + sitzung + "): " + fehler);
            }
            catch (Exception e) { Protokoll.Fehler("Deckelaktion", e); }
        }

        private void TouchWiederherstellen(string anlass)
        {
            try
            {
                // Acts only when restoring is enabled and the touch feature is not switched off,
                // and only when a device is found and currently deactivated.
                if (!konfig.TouchBeimStartWiederAn || konfig.Touch == Schalter.Aus) return;
                var dev = Touch.Finde();
                if (dev == null || !dev.Deaktiviert) return;
                string fehler = Touch.Schalte(true);
                Protokoll.Info("Touch-Display wieder eingeschaltet (" + anlass + ")"
                               + (fehler.Length > 0 ? ": " + fehler : ""));
            }
            catch (Exception e) { Protokoll.Fehler("Touch wiederherstellen", e); }
        }

        // --- Der Rohrserver --------------------------------------------------

        // Die Liste gibt dem eigenen Konto, SYSTEM und den Administratoren volle
        // Rechte, angemeldeten Benutzern Lesen und Schreiben, und sperrt Zugriffe
        // über das Netz.
        private static PipeSecurity Sicherheit()
        {
            var listen = new PipeSecurity();

            try
            {
                // The service's own account gets full control; if it cannot be determined, the
                // remaining entries still apply.
                var ich = WindowsIdentity.GetCurrent().User;
                if (ich != null)
                    listen.AddAccessRule(new PipeAccessRule(ich, PipeAccessRights.FullControl,
                                                            AccessControlType.Allow));
            }
            catch { }

            listen.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            listen.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            listen.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // The deny entry for the network SID blocks remote callers even if they would match
            // the authenticated-users entry.
            listen.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Deny));
            return listen;
        }

        private void Horche()
        {
            while (laeuft)
            {
                NamedPipeServerStream rohr = null;
                try
                {
                    // A new server instance is created for each connection;
                    // MaxAllowedServerInstances lets further clients connect while earlier ones
                    // are still being served on the pool.
                    rohr = new NamedPipeServerStream("Win-TorraVo",
                                PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, Sicherheit());
                    rohr.WaitForConnection();
                    if (!laeuft) break;
                    // Ownership passes to Bediene, which disposes the stream; setting rohr to null
                    // keeps the finally block from closing a connection that is still in use.
                    var verbunden = rohr; rohr = null;
                    ThreadPool.QueueUserWorkItem(_ => Bediene(verbunden));
                }
                catch (Exception e)
                {
                    // The one-second pause keeps a persistent error such as a failed pipe creation
                    // from turning into a tight logging loop.
                    if (laeuft) { Protokoll.Fehler("Pipe", e); Thread.Sleep(1000); }
                }
                finally { if (rohr != null) rohr.Dispose(); }
            }
        }

        private void Bediene(NamedPipeServerStream s)
        {
            using (s)
            {
                try
                {
                    // Vertreten lässt sich der Client erst, wenn von ihm gelesen wurde.
                    string zeile = Rohr.LiesZeile(s, 5000);
                    // Session stays 0 if the client PID or its session cannot be resolved, and the
                    // request is still processed.
                    uint pid = 0, sitzung = 0;
                    try
                    {
                        if (Win32.GetNamedPipeClientProcessId(
                                s.SafePipeHandle.DangerousGetHandle(), out pid))
                            Win32.ProcessIdToSessionId(pid, out sitzung);
                    }
                    catch { }
                    string benutzer = "";
                    try { benutzer = s.GetImpersonationUserName(); } catch { }

                    // Die Gruppenmitgliedschaft wird aus dem Token des Clients
                    // erhoben, während der Dienst ihn vertritt.
                    bool admin = false;
                    try
                    {
                        // Group membership is checked on the client's token: membership in the
                        // built-in Administrators SID S-1-5-32-544, or an Einrichtung.Erhebungsart
                        // result of 3, sets admin; any failure leaves it false.
                        s.RunAsClient(() =>
                        {
                            using (var i = WindowsIdentity.GetCurrent())
                            {
                                if (i.Groups != null)
                                    foreach (var g in i.Groups)
                                        if (g.Value == "S-1-5-32-544")
                                            admin = true;
                                if (!admin && Einrichtung.Erhebungsart(i.Token) == 3)
                                    admin = true;
                            }
                        });
                    }
                    catch { }

                    // An unreadable line gets an error reply instead of closing the connection
                    // without an answer.
                    var auftrag = Rohr.Dekodiere(zeile);
                    Dictionary<string, object> antwort;
                    if (auftrag == null)
                        antwort = Rohr.Antwort(false, "Anfrage nicht lesbar");
                    else
                    {
                        // Die Herkunft kommt nicht aus dem Auftrag, den der Anmeldende
                        // beschreibt, sondern vom Betriebssystem.
                        if (auftrag != null) auftrag["_admin"] = admin;
                        // Exceptions from a handler become an error reply carrying the exception
                        // message, so the client always receives one line.
                        try { antwort = Bearbeite(auftrag, (int)sitzung, benutzer); }
                        catch (Exception e)
                        {
                            Protokoll.Fehler("Anfrage " + Rohr.Text(auftrag, "befehl"), e);
                            antwort = Rohr.Antwort(false, e.Message);
                        }
                    }
                    Rohr.SchreibeZeile(s, Rohr.Kodiere(antwort));
                    // Waiting for the drain keeps the using block from closing the pipe before the
                    // client has read the reply.
                    try { s.WaitForPipeDrain(); } catch { }
                }
                catch (Exception e) { Protokoll.Warn("Pipe-Verbindung: " + e.Message); }
            }
        }

        // --- Aufträge --------------------------------------------------------

        private Dictionary<string, object> Bearbeite(Dictionary<string, object> a, int sitzung, string benutzer)
        {
            string befehl = Rohr.Text(a, "befehl");
            // These read-only status commands skip throttling, the configuration reread and
            // Info-level logging.
            bool leiste = (befehl == "ping" || befehl == "touch.get" || befehl == "update.status" || befehl == "supportinfo.basis");
            if (!leiste)
            {
                lock (schloss)
                {
                    DateTime frueher;
                    // Throttles per command name: touch.set accepted at t=0 is rejected at t=1.5
                    // s, and since a rejection does not update the timestamp it is accepted again
                    // at t=2.1 s.
                    if (zuletzt.TryGetValue(befehl, out frueher)
                        && (DateTime.UtcNow - frueher).TotalSeconds < 2)
                        return Rohr.Antwort(false, "Zu schnell hintereinander, bitte kurz warten");
                    zuletzt[befehl] = DateTime.UtcNow;
                }
                // Each throttled request rereads the configuration, so permission checks below use
                // the file's current content.
                konfig = KonfigLesen();
                Protokoll.Info("Anfrage " + befehl + " aus Sitzung " + sitzung
                               + (benutzer.Length > 0 ? " (" + benutzer + ")" : ""));
            }
            else Protokoll.Einzelheit("Anfrage " + befehl + " aus Sitzung " + sitzung);

            switch (befehl)
            {
                // ping reports the version and profile without checking any permission.
                case "ping":
                {
                    var f = Rohr.Antwort(true, "");
                    f["version"] = Programm.Version;
                    f["profil"] = konfig.Profil;
                    return f;
                }

                case "touch.get":
                {
                    var g = Touch.Finde();
                    var f = Rohr.Antwort(true, "");
                    f["vorhanden"] = g != null;
                    f["an"] = g != null && g.Aktiv;
                    f["name"] = g == null ? "" : g.Name;
                    return f;
                }

                case "touch.set":
                {
                    if (konfig.Touch == Schalter.Aus || !konfig.Darf("touch"))
                        return Rohr.Antwort(false, "nicht freigeschaltet");
                    // Rohr.Bool reads the requested state from the request; the switch call is
                    // capped at 30 s.
                    bool an = Rohr.Bool(a, "an");
                    string fehler = MitZeit(() => Touch.Schalte(an), 30000);
                    Protokoll.Info("Touch-Display " + (an ? "ein" : "aus")
                                   + (fehler.Length > 0 ? " -- " + fehler : ""));
                    // A short pause before rereading the device, so the reported state reflects
                    // the switch just made.
                    Thread.Sleep(400);
                    var g = Touch.Finde();
                    // "Neustart nötig" counts as success, but its text is still passed back as the
                    // message.
                    var f = Rohr.Antwort(fehler.Length == 0 || fehler == "Neustart nötig", fehler);
                    f["vorhanden"] = g != null;
                    f["an"] = g != null && g.Aktiv;
                    return f;
                }

                case "intune.sync":
                {
                    if (konfig.Intune == Schalter.Aus || !konfig.Darf("intune"))
                        return Rohr.Antwort(false, "nicht freigeschaltet");
                    string fehler = MitZeit(Verwaltung.IntuneSyncSystem, 30000);
                    return Rohr.Antwort(fehler.Length == 0, fehler);
                }

                case "mecm.trigger":
                {
                    if (konfig.Mecm == Schalter.Aus || !konfig.Darf("mecm"))
                        return Rohr.Antwort(false, "nicht freigeschaltet");
                    string zeitplan = Rohr.Text(a, "zeitplan");
                    bool erlaubt = false;
                    // The requested schedule must match an entry in MecmZeitplaene, ignoring case;
                    // otherwise it is refused and named in the reply.
                    foreach (string z in konfig.MecmZeitplaene)
                        if (string.Equals(z, zeitplan, StringComparison.OrdinalIgnoreCase)) erlaubt = true;
                    if (!erlaubt) return Rohr.Antwort(false, "nicht freigeschaltet: " + zeitplan);
                    string fehler = MitZeit(() => Verwaltung.MecmAusloesen(zeitplan), 30000);
                    return Rohr.Antwort(fehler.Length == 0, fehler);
                }

                case "gpupdate.computer":
                {
                    if (konfig.Gpupdate == Schalter.Aus || !konfig.Darf("gpupdate"))
                        return Rohr.Antwort(false, "nicht freigeschaltet");
                    // Allows up to 200 s, far longer than the other actions.
                    string fehler = MitZeit(() => Verwaltung.Gpupdate(true, konfig.GpupdateErzwingen), 200000);
                    return Rohr.Antwort(fehler.Length == 0, fehler);
                }

                case "energie.deckel":
                {
                    if (konfig.Energie == Schalter.Aus) return Rohr.Antwort(false, "nicht freigeschaltet");
                    string modus = Rohr.Text(a, "modus");
                    // Only "weiterlaufen" needs the energy permission; any other mode, including
                    // an empty one, resets the lid action.
                    if (modus == "weiterlaufen" && !konfig.Darf("energie"))
                        return Rohr.Antwort(false, "nicht freigeschaltet");
                    string fehler = MitZeit(() => modus == "weiterlaufen" ? Energie.DeckelFreigeben()
                                                                          : Energie.DeckelZuruecksetzen(), 15000);
                    Protokoll.Info("Deckelaktion " + modus + (fehler.Length > 0 ? " -- " + fehler : ""));
                    return Rohr.Antwort(fehler.Length == 0, fehler);
                }

                case "supportinfo.basis":
                {
                    Dictionary<string, object> b = null;
                    // On timeout or exception b stays null and the reply carries MitZeit's
                    // message; on success the result of Telefon.Basis is returned as the whole
                    // reply.
                    string fehler = MitZeit(() => { b = Telefon.Basis(); return ""; }, 8000);
                    return b != null ? b : Rohr.Antwort(false, fehler);
                }

                case "update.status":
                    // Returns an error only if Start has not created the update component yet.
                    return update != null ? update.Status() : Rohr.Antwort(false, "keine Aktualisierung");

                case "update.jetzt":
                    // Reports success even when no update component exists.
                    if (update != null) update.Jetzt();
                    return Rohr.Antwort(true, "");

                case "konfig.schreiben":
                {
                    // Es zählt, was der Dienst beim Entgegennehmen im Token des
                    // Clients gesehen hat, nicht ein Feld im Auftrag des Anmeldenden.
                    bool erhoeht = Rohr.Bool(a, "_admin");
                    if (!erhoeht)
                        return Rohr.Antwort(false, "Nur Administratoren dürfen die Konfiguration ändern");
                    string text = Rohr.Text(a, "text");
                    try
                    {
                        // The text must parse as a JSON object; an array or a scalar gives
                        // "Konfiguration ungültig", and invalid JSON throws and is answered with
                        // the parser's message.
                        var geprueft = new JavaScriptSerializer()
                                .DeserializeObject(text) as Dictionary<string, object>;
                        if (geprueft == null)
                            return Rohr.Antwort(false, "Konfiguration ungültig");
                        Konfig.Schreibe(text);
                        Protokoll.Info("Konfiguration geschrieben von " + benutzer
                                       + " (" + text.Length + " Zeichen)");
                        // Rereading right after writing makes the new settings active for later
                        // requests and logs an ownership warning if the written file is
                        // foreign-owned.
                        konfig = KonfigLesen();
                        return Rohr.Antwort(true, "");
                    }
                    catch (Exception e) { return Rohr.Antwort(false, e.Message); }
                }

                case "konfig.neu":
                    // Rereads again on top of the reread at the start of Bearbeite; success
                    // depends only on whether the configuration reports an error.
                    konfig = KonfigLesen();
                    return Rohr.Antwort(konfig.Fehler.Length == 0, konfig.Fehler);

                default:
                    // Unknown names are throttled like other commands before reaching this branch.
                    return Rohr.Antwort(false, "Unbekannter Befehl: " + befehl);
            }
        }

        // Ein ausgelagerter Auftrag darf nicht endlos laufen.
        private static string MitZeit(Func<string> f, int ms)
        {
            string ergebnis = null;
            Exception fehler = null;
            // Exceptions are caught in the worker thread and turned into their message instead of
            // tearing down the process.
            var w = new Thread(() => { try { ergebnis = f(); } catch (Exception e) { fehler = e; } });
            w.IsBackground = true;
            w.Start();
            // On timeout the worker is not stopped and keeps running in the background; the
            // message uses whole seconds, e.g. 30000 ms gives "30 s" and 200000 ms gives "200 s".
            if (!w.Join(ms)) return "Zeitüberschreitung nach " + (ms / 1000) + " s";
            // A null result from f becomes an empty string, which callers treat as success.
            return fehler != null ? fehler.Message : (ergebnis ?? "");
        }
    }
}
