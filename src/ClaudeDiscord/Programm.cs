/*
 * Starts the program either as a setup or status window, or with --hintergrund as a single
 * background instance. That instance runs worker threads that share static fields. A token loop
 * fills TokenStand every 30 s. A presence loop reads the settings and TokenStand every 2 s, sends
 * changes to Discord, and refreshes the tray text and the status file. An update loop checks
 * periodically and may set NeuStarten. One shared stop event ends all three loops and closes the
 * tray, and JetztPruefen wakes the update loop early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sky;

namespace ClaudeDiscord
{
    static class Programm
    {
        const string DiscordAppId = "YOUR_DISCORD_APP_ID";

        /// <summary>
        /// The first update check happens 2 minutes (120000 ms) after start.
        /// </summary>
        const int ErsteUpdatePruefungMs = 120000;
        /// <summary>
        /// The normal gap between update checks is 6 h, which is 21,600,000 ms and fits easily in
        /// an int.
        /// </summary>
        const int UpdateAbstandMs = 6 * 60 * 60 * 1000;
        /// <summary>
        /// This shorter 1 h gap is used after a failed check.
        /// </summary>
        const int UpdateFehlerAbstandMs = 60 * 60 * 1000;

        public static AppInfo App;
        /// <summary>
        /// The update loop sets this once a new version is installed. Hintergrund reads it after
        /// shutdown to relaunch instead of deleting the status file. It is volatile because it is
        /// written and read on different threads.
        /// </summary>
        static volatile bool NeuStarten;
        /// <summary>
        /// This holds the last update result text, which the presence loop copies into each status
        /// snapshot.
        /// </summary>
        static string UpdateText = "";
        /// <summary>
        /// It resets automatically, so one tray click wakes the update loop for a single check.
        /// Warten treats this signal as "check now", not as stop.
        /// </summary>
        static readonly AutoResetEvent JetztPruefen = new AutoResetEvent(false);
        /// <summary>
        /// The token loop replaces this whole with the latest result of Verbrauch.Berechnen, and
        /// the presence loop reads it. It stays null until the first calculation succeeds.
        /// </summary>
        static volatile VerbrauchStand TokenStand;
        /// <summary>
        /// The tray tooltip text and extra lines are replaced by the presence loop and read through
        /// the delegates handed to Tray.
        /// </summary>
        static string TrayText = "startet";
        static List<string> TrayInfos = new List<string>();

        [STAThread]
        static int Main(string[] args)
        {
            // The shared AppInfo is configured before any mode runs, because both the window path
            // and the background path read it.
            App = AppDaten.Erzeugen();
            App.OrtWaehlbar = true;
            App.SymbolXaml = Symbol;
            // Each entry pairs a path geometry string with the caption shown beside it.
            App.Merkmale = new string[][]
            {
                new string[] { "M4,5 L20,5 L20,16 L13,16 L8,20 L8,16 L4,16 Z M8,9 L16,9 M8,12 L13,12", "Abo, Tätigkeit und Verbrauch im Discord-Profil" },
                new string[] { "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9.5 A2.5,2.5 0 1 0 12.01,9.5 Z", "Kostet keine Token – liest nur mit" },
                new string[] { "M3,5 L21,5 L21,19 L3,19 Z M3,15 L21,15 M15.5,17 L18,17", "Symbol neben der Uhr, startet mit Windows" }
            };
            App.FertigText = "Läuft im Hintergrund. Discord zeigt jetzt, was Claude macht.";
            App.StatusZeilen = StatusZeilen;
            App.StatusTeil = new Ansicht(App);
            App.StatusBreite = 780;
            App.StatusHoehe = 528;
            // These are the install hooks: leftovers are removed before installing, the mod bridge
            // is set up afterwards, and it is removed on uninstall.
            App.VorInstallieren = AltlastenEntfernen;
            App.NachInstallieren = ModBruecke.Einrichten;
            App.BeimDeinstallieren = ModBruecke.Entfernen;
            // This is a fixed example status with nearly the same keys the presence loop writes.
            App.BeispielStatus = Beispiel();
            App.ExtraBild = TextEditor.Bild;

            // The log goes to a file here only when installed; the background path sets the same
            // file unconditionally.
            if (App.IstInstalliert) Log.Datei = Path.Combine(App.InstallOrdner, "protokoll.log");
            // The first argument picks the mode, ignoring case. Without arguments the mode is
            // empty and the window path runs.
            string modus = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                if (modus == "--hintergrund") { Hintergrund(); return 0; }
                // --bild and --icon need a second argument; without it they fall through to the
                // normal window start.
                if (modus == "--bild" && args.Length > 1) return Oberflaeche.Bilder(App, args[1]);
                if (modus == "--icon" && args.Length > 1) return Oberflaeche.IconSchreiben(App, args[1]);
                if (modus == "--deinstallieren")
                    return Oberflaeche.Starten(App, "entfernen");
                // An installed running copy opens the status page, otherwise the installer page
                // opens.
                return Oberflaeche.Starten(App, App.LaeuftInstalliert ? "status" : "installieren");
            }
            catch (Exception e)
            {
                // Any exception from any mode is logged together with the mode and becomes exit
                // code 1. The stderr write is guarded so it cannot replace that result with a new
                // exception.
                Log.Schreiben("FEHLER (" + modus + "): " + e);
                try { Console.Error.WriteLine(e); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Builds a fixed example: header and state lines rendered from the standard templates with
        /// sample variables, times relative to now so countdowns look live, and a 24-entry history.
        /// </summary>
        static Dictionary<string, object> Beispiel()
        {
            var st = new Dictionary<string, object>();
            st["discord"] = true;
            st["claude"] = true;
            var vars = new Dictionary<string, string>
            {
                { "plan", "Claude Max" }, { "act", "schreibt Code" },
                { "5h%", "13%" }, { "w%", "2%" },
                { "5h-time", "4H 17M" }, { "w-time", "6D 06H" }
            };
            st["details"] = Claude.Gestalten(Claude.StandardZeile1, vars);
            st["state"] = Claude.Gestalten(Claude.StandardZeile2, vars);
            // The session started 64 minutes ago. An ende of 0 means no countdown.
            st["start"] = DateTimeOffset.UtcNow.AddMinutes(-64).ToUnixTimeMilliseconds();
            st["ende"] = 0L;
            st["gross"] = Claude.LogoBild("schreibt Code");
            st["klein"] = Claude.ClawdBild("schreibt Code");
            st["fuenfP"] = 13.0;
            st["wocheP"] = 2.0;
            st["fuenfReset"] = "19:00";
            st["wocheReset"] = "Mi 02:00";
            // 255 min is 4 h 15 m ahead, close to the "4H 17M" sample text.
            st["fuenfEndeMs"] = DateTimeOffset.UtcNow.AddMinutes(255).ToUnixTimeMilliseconds();
            // 150 h 12 min is 6 days 6 h 12 min, which matches "6D 06H".
            st["wocheEndeMs"] = DateTimeOffset.UtcNow.AddHours(150).AddMinutes(12).ToUnixTimeMilliseconds();
            st["fuenfT"] = 1640000L;
            st["wocheT"] = 15200000L;
            st["tpm"] = 12400L;
            st["tph"] = 1510000L;
            st["heute"] = 3240000L;
            st["verlauf"] = new long[] { 0, 0, 40000, 85000, 120000, 30000, 0, 0, 0, 15000, 60000, 140000, 210000, 160000, 90000, 45000, 0, 20000, 75000, 130000, 95000, 180000, 120000, 62000 };
            st["update"] = "aktuell · geprüft 18:40";
            return st;
        }

        /// <summary>
        /// Ignores st and returns a fresh empty list on every call.
        /// </summary>
        static List<string[]> StatusZeilen(Dictionary<string, object> st)
        {
            // Die grosse Anzeige kommt vollstaendig aus der Ansicht.
            return new List<string[]>();
        }

        // --------------------------- Einstellungen ---------------------------

        static string EinstellungsDatei { get { return Path.Combine(App.InstallOrdner, "einstellungen.json"); } }

        /// <summary>
        /// Starts from the Einstellungen defaults and overrides only the keys present in the file.
        /// A missing file, bad JSON or an unconvertible value is swallowed, so callers always get
        /// an object, and keys applied before the failing one keep their new values.
        /// </summary>
        public static Einstellungen EinstellungenLesen()
        {
            var e = new Einstellungen();
            try
            {
                var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(EinstellungsDatei));
                if (d.ContainsKey("abo")) e.Abo = Convert.ToBoolean(d["abo"]);
                if (d.ContainsKey("taetigkeit")) e.Taetigkeit = Convert.ToBoolean(d["taetigkeit"]);
                if (d.ContainsKey("verbrauch")) e.Verbrauch = Convert.ToBoolean(d["verbrauch"]);
                if (d.ContainsKey("reset")) e.Reset = Convert.ToBoolean(d["reset"]);
                // "as string" turns a non-string value into null instead of throwing.
                if (d.ContainsKey("zeile1")) e.Zeile1 = d["zeile1"] as string;
                if (d.ContainsKey("zeile2")) e.Zeile2 = d["zeile2"] as string;
                if (d.ContainsKey("uhrzeit")) e.Uhrzeit = Convert.ToBoolean(d["uhrzeit"]);
                if (d.ContainsKey("countdown")) e.Countdown = Convert.ToBoolean(d["countdown"]);
            }
            catch { }
            return e;
        }

        /// <summary>
        /// Writes all eight settings under the same keys EinstellungenLesen reads. Failures are
        /// only logged and never rethrown.
        /// </summary>
        public static void EinstellungenSchreiben(Einstellungen e)
        {
            try
            {
                var d = new Dictionary<string, object>();
                d["abo"] = e.Abo; d["taetigkeit"] = e.Taetigkeit;
                d["verbrauch"] = e.Verbrauch; d["reset"] = e.Reset;
                d["zeile1"] = e.Zeile1; d["zeile2"] = e.Zeile2;
                d["uhrzeit"] = e.Uhrzeit; d["countdown"] = e.Countdown;
                File.WriteAllText(EinstellungsDatei, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(d));
            }
            catch (Exception ex) { Log.Schreiben("Einstellungen: " + ex.Message); }
        }

        /// <summary>
        /// Runs the background instance: it takes the named mutex, starts the worker threads, runs
        /// the tray message loop until stop is set, then cleans up or relaunches.
        /// </summary>
        static void Hintergrund()
        {
            Log.Datei = Path.Combine(App.InstallOrdner, "protokoll.log");
            using (var einzeln = new Mutex(false, App.MutexName))
            {
                bool frei;
                // Waits up to 15 s for another holder to release the mutex. An abandoned mutex
                // counts as acquired because its owner is gone.
                try { frei = einzeln.WaitOne(15000); }
                catch (AbandonedMutexException) { frei = true; }
                if (!frei)
                {
                    // Another instance still holds the mutex, so this one exits quietly.
                    return;
                }
                try
                {
                    // This manual-reset event is named by App.StopName, so other processes can
                    // open it. Once set it stays set, and every waiter sees it.
                    using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, App.StopName))
                    {
                        // A stop left set from an earlier shutdown is cleared here. Otherwise each
                        // loop would end at its first wait.
                        stop.Reset();
                        Log.Schreiben(App.Name + " " + App.Version + " gestartet.");

                        // One-shot tasks run alongside the loops. All of them are background
                        // threads, so none keeps the process alive.
                        Starte(delegate
                        {
                            Updater.Aufraeumen(App);
                        });
                        Starte(delegate { ModBruecke.Einrichten(); });
                        Starte(delegate
                        {
                            TokenSchleife(stop);
                        });
                        // Only the presence thread is kept, so shutdown can give it time to clear
                        // the Discord activity.
                        var schleife = Starte(delegate
                        {
                            PraesenzSchleife(stop);
                        });
                        Starte(delegate
                        {
                            UpdateSchleife(stop);
                        });

                        var eintraege = new List<KeyValuePair<string, Action>>();
                        eintraege.Add(new KeyValuePair<string, Action>("Status öffnen", delegate
                        {
                            System.Diagnostics.Process.Start(App.InstallExe);
                        }));
                        eintraege.Add(new KeyValuePair<string, Action>("Nach Updates suchen", delegate { JetztPruefen.Set(); }));
                        eintraege.Add(new KeyValuePair<string, Action>("", null));
                        eintraege.Add(new KeyValuePair<string, Action>("Beenden", delegate { stop.Set(); }));

                        // The tray reads TrayText and TrayInfos through delegates, so it picks up
                        // each new value the presence loop stores.
                        var tray = new Tray(App, delegate { return TrayText; }, eintraege);
                        tray.Infos = delegate { return TrayInfos; };
                        // Bridges stop to the UI: whether stop comes from the menu, the update
                        // loop or another holder of the named event, the tray closes and
                        // Application.Run returns.
                        Starte(delegate
                        {
                            stop.WaitOne();
                            tray.Schliessen();
                        });

                        System.Windows.Forms.Application.Run(tray);
                        // If the message loop ends on its own, shutdown still waits here until
                        // stop is set.
                        stop.WaitOne();
                        // Gives the presence loop up to 4 s to finish its 2-second wait and clear
                        // the Discord activity.
                        schleife.Join(4000);
                        Log.Schreiben(NeuStarten ? "Beendet fuer Update." : "Beendet.");
                    }
                }
                finally { einzeln.ReleaseMutex(); }
            }
            // After a normal exit the status file is deleted; when restarting it is kept.
            try { if (File.Exists(Status.Datei(App)) && !NeuStarten) File.Delete(Status.Datei(App)); } catch { }
            // The relaunch happens only after the mutex is released and disposed, so the new
            // instance can acquire it.
            if (NeuStarten) Installation.HintergrundStarten(App);
        }

        /// <summary>
        /// Every thread is marked background before it starts.
        /// </summary>
        static System.Threading.Thread Starte(System.Threading.ThreadStart a)
        {
            var t = new System.Threading.Thread(a) { IsBackground = true };
            t.Start();
            return t;
        }

        /// <summary>
        /// Recomputes usage at once and then every 30 s at below-normal priority. A failure is
        /// logged and the previous TokenStand stays.
        /// </summary>
        static void TokenSchleife(EventWaitHandle stop)
        {
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            do
            {
                try { TokenStand = Verbrauch.Berechnen(); }
                catch (Exception e) { Log.Schreiben("Token zaehlen: " + e.Message); }
            } while (!stop.WaitOne(30000));
        }

        /// <summary>
        /// Every 2 s this loop reads the settings, builds the display via Claude.Lesen, and sends
        /// to Discord only when the change key differs. It then refreshes the tray text and the
        /// status file. After stop it clears the activity and closes the connection.
        /// </summary>
        static void PraesenzSchleife(EventWaitHandle stop)
        {
            var discord = new DiscordRpc(DiscordAppId);
            string zuletzt = null;
            string statusZuletzt = null;
            long start = 0;
            var statusZeit = DateTime.MinValue;

            do
            {
                try
                {
                    // Settings are reread on every cycle, so edits to the file apply within about
                    // 2 s without a restart.
                    var e = EinstellungenLesen();
                    Anzeige f = Claude.Lesen(e, TokenStand);

                    // start marks when a session began. It resets to 0 whenever there are no
                    // details, is set to now on the first cycle that has them, and is kept after
                    // that.
                    if (f.Details == null) start = 0;
                    else if (start == 0) start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // After a reconnect, zuletzt is cleared so the current activity is sent again
                    // even if it has not changed.
                    if (!discord.Verbunden) { zuletzt = null; discord.Verbinden(); }

                    // The countdown target prefers the reported five-hour reset and falls back to
                    // the token block end.
                    DateTime? blockEnde = f.FuenfResetZeit ?? (f.Token != null ? f.Token.BlockEnde : (DateTime?)null);
                    // The value is in ms but truncated to whole seconds, so 12:00:00.750 becomes
                    // 12:00:00.000. It is 0 when the countdown is disabled, the target is unknown,
                    // or the target has passed.
                    long countdown = e.Countdown && blockEnde.HasValue && blockEnde.Value > DateTime.Now
                        ? new DateTimeOffset(blockEnde.Value).ToUnixTimeSeconds() * 1000 : 0;

                    // The change key is empty when there are no details; otherwise it joins
                    // details, state, activity and countdown.
                    string schluessel = f.Details == null ? ""
                        : f.Details + "|" + f.State + "|" + f.Taetigkeit + "|" + countdown;

                    var gross = Claude.LogoBild(f.Taetigkeit);
                    var klein = Claude.ClawdBild(f.Taetigkeit);

                    // zuletzt moves on only when Setzen reports success, so a failed send is
                    // retried on the next cycle.
                    if (discord.Verbunden && schluessel != zuletzt)
                    {
                        var tat = f.Taetigkeit ?? "Leerlauf";
                        // Capitalizes the first letter, so "schreibt Code" becomes "Schreibt
                        // Code".
                        tat = char.ToUpper(tat[0]) + tat.Substring(1);
                        // The plan name is shown only when it is known and the abo setting is on;
                        // otherwise the fixed label "Claude" is used.
                        var abo = (f.Plan != null && e.Abo) ? f.Plan : "Claude";
                        if (discord.Setzen(f.Details, f.State, start, abo, gross, klein, tat, countdown))
                            zuletzt = schluessel;
                    }

                    var infos = Claude.TrayZeilen(f);
                    TrayInfos = infos;
                    // Without details, the headline depends on whether Claude is open. With
                    // details and a connection, it shows the plan and the activity.
                    string zustand = f.Details == null ? (f.ClaudeOffen ? "wartet auf Discord" : "Claude ist zu")
                        : (discord.Verbunden ? (f.Plan != null ? f.Plan + " • " : "") + (f.Taetigkeit ?? "Leerlauf") : "wartet auf Discord");
                    // Appends at most the first two info lines, shortening "5 Stunden" to "5H" in
                    // the first.
                    TrayText = zustand
                        + (infos.Count > 0 ? "\n" + infos[0].Replace("5 Stunden", "5H") : "")
                        + (infos.Count > 1 ? "\n" + infos[1] : "");

                    // Für die Live-Anzeige in der Status-Datei schreiben.
                    var st = new Dictionary<string, object>();
                    // Session fields are blanked while Discord is disconnected, but usage fields
                    // are filled in either way.
                    st["discord"] = discord.Verbunden;
                    st["claude"] = f.ClaudeOffen;
                    st["details"] = discord.Verbunden ? f.Details : null;
                    st["state"] = discord.Verbunden ? f.State : null;
                    st["start"] = discord.Verbunden ? start : 0L;
                    st["ende"] = discord.Verbunden ? countdown : 0L;
                    st["gross"] = gross;
                    st["klein"] = klein;
                    st["fuenfP"] = f.FuenfProzent;
                    st["wocheP"] = f.WocheProzent;
                    st["fuenfReset"] = f.FuenfReset;
                    st["wocheReset"] = f.WocheReset;
                    st["fuenfEndeMs"] = blockEnde.HasValue ? new DateTimeOffset(blockEnde.Value).ToUnixTimeMilliseconds() : 0L;
                    st["wocheEndeMs"] = f.WocheResetZeit.HasValue ? new DateTimeOffset(f.WocheResetZeit.Value).ToUnixTimeMilliseconds() : 0L;
                    var tok = f.Token;
                    st["fuenfT"] = tok != null ? tok.FuenfToken : 0L;
                    st["wocheT"] = tok != null ? tok.WocheToken : 0L;
                    st["tpm"] = tok != null ? tok.ProMinute : 0L;
                    st["tph"] = tok != null ? tok.ProStunde : 0L;
                    st["heute"] = tok != null ? tok.Heute : 0L;
                    st["verlauf"] = tok != null ? tok.Verlauf : null;
                    // Formatted as HH:mm, or null when there is no token data or no block end.
                    st["blockEnde"] = (tok != null && tok.BlockEnde.HasValue) ? tok.BlockEnde.Value.ToString("HH:mm") : null;
                    st["update"] = UpdateText;
                    var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(st);
                    // Schreibt nur bei Aenderung neu – sonst wuerde die Anzeige jede
                    // Sekunde neu gezeichnet und flackern.
                    if (json != statusZuletzt || (DateTime.Now - statusZeit).TotalSeconds > 30)
                    {
                        // The 30 s rule rewrites an unchanged file too. With the 2 s loop and
                        // nothing changing, this is about every 16th cycle (32 s).
                        Status.Schreiben(App, st);
                        statusZuletzt = json;
                        statusZeit = DateTime.Now;
                    }
                }
                catch (Exception e) { Log.Schreiben("Anzeige: " + e.Message); }
            } while (!stop.WaitOne(2000));

            // Sends an all-empty activity before closing. Errors are ignored because the loop is
            // ending.
            try { discord.Setzen(null, null, 0, null, null, null, null, 0); discord.Schliessen(); } catch { }
        }

        /// <summary>
        /// Waits on stop and JetztPruefen together. It returns true only when stop (index 0) fired,
        /// and false on a timeout or a manual check request, so the caller checks right away.
        /// </summary>
        static bool Warten(EventWaitHandle stop, int ms)
        {
            return WaitHandle.WaitAny(new WaitHandle[] { stop, JetztPruefen }, ms) == 0;
        }

        /// <summary>
        /// Checks for updates every 6 h, or 1 h after an error. A found update is downloaded and
        /// swapped in, then the whole instance is stopped so it can restart.
        /// </summary>
        static void UpdateSchleife(EventWaitHandle stop)
        {
            // Direkt nach dem Start nicht prüfen – erst die Anzeige loslaufen lassen.
            if (Warten(stop, ErsteUpdatePruefungMs)) return;

            // Holds the last error message, so a repeated error is logged only once until a check
            // succeeds.
            string zuletzt = null;
            int abstand;
            do
            {
                abstand = UpdateAbstandMs;
                try
                {
                    var info = Updater.Pruefen(App);
                    if (info == null)
                    {
                        UpdateText = "aktuell · geprüft " + DateTime.Now.ToString("HH:mm");
                        zuletzt = null;
                    }
                    else
                    {
                        Log.Schreiben("Update " + info.Version + " gefunden, lade …");
                        var datei = Updater.Laden(App, info);
                        Updater.Austauschen(App, datei);
                        Log.Schreiben("Update " + info.Version + " installiert, starte neu.");
                        // NeuStarten is set before stop, so Hintergrund sees it once its wait
                        // returns.
                        NeuStarten = true;
                        stop.Set();
                        break;
                    }
                }
                catch (Exception e)
                {
                    if (e.Message != zuletzt) Log.Schreiben("Update-Pruefung: " + e.Message);
                    zuletzt = e.Message;
                    UpdateText = "Prüfung fehlgeschlagen";
                    // An error shortens the next wait to 1 h.
                    abstand = UpdateFehlerAbstandMs;
                }
            } while (!Warten(stop, abstand));
        }

        /// <summary>
        /// Before installing, removes an old startup shortcut and kills other processes with this
        /// exe's name that run from somewhere else.
        /// </summary>
        static void AltlastenEntfernen()
        {
            string autostart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Claude Discord Status.lnk");
            if (File.Exists(autostart)) { File.Delete(autostart); Log.Schreiben("Alte Autostart-Verknuepfung entfernt."); }

            int eigene = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(App.Exe)))
            {
                try
                {
                    // Skips this process, any copy inside the install folder, and the exe running
                    // now. MainModule can throw for inaccessible processes; the catch skips those.
                    if (p.Id == eigene) continue;
                    string pfad = p.MainModule.FileName;
                    if (string.Equals(Path.GetDirectoryName(pfad), App.InstallOrdner, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(pfad, App.EigeneExe, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    // Waits up to 3 s for each killed process to exit.
                    p.WaitForExit(3000);
                    Log.Schreiben("Alte Version beendet: " + pfad);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        /// <summary>
        /// XAML for the app symbol: a canvas that rotates forever, one turn every 40 s. %ACC%
        /// stands in the stroke and shadow colors and must be replaced before the markup is parsed.
        /// </summary>
        static readonly string Symbol = "<Canvas Width=\"64\" Height=\"64\" RenderTransformOrigin=\"0.5,0.5\">"
            + "<Canvas.RenderTransform><RotateTransform/></Canvas.RenderTransform>"
            + "<Canvas.Triggers><EventTrigger RoutedEvent=\"Loaded\"><BeginStoryboard><Storyboard RepeatBehavior=\"Forever\">"
            + "<DoubleAnimation Storyboard.TargetProperty=\"RenderTransform.Angle\" From=\"0\" To=\"360\" Duration=\"0:0:40\"/>"
            + "</Storyboard></BeginStoryboard></EventTrigger></Canvas.Triggers>"
            + "<Path Stroke=\"%ACC%\" StrokeThickness=\"5.5\" StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\" "
            + "Data=\"M32,22 L32,4 M39.1,24.9 L46.8,17.2 M42,32 L60,32 M39.1,39.1 L46.8,46.8 M32,42 L32,60 M24.9,39.1 L17.2,46.8 M22,32 L4,32 M24.9,24.9 L17.2,17.2\">"
            + "<Path.Effect><DropShadowEffect Color=\"%ACC%\" BlurRadius=\"12\" ShadowDepth=\"0\" Opacity=\".7\"/></Path.Effect></Path></Canvas>";
    }
}
