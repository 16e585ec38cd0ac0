/*
 * Shared runtime services for the installer, the background process and the updater: a size-capped
 * log file, a status file with a mutex-based liveness check, install and uninstall routines, and a
 * signed update pipeline. The foreground process reaches the background process only through the
 * named stop event, the named mutex and the pid in status.json. An update runs as Pruefen, then
 * Laden, then Austauschen, with Aufraeumen deleting the leftover .alt and .neu files. Wiederholen
 * retries file operations that fail while Windows still holds a file. Logging does nothing until
 * Log.Datei is set.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Win32;

namespace Sky
{
    /// <summary>
    /// Fehlerprotokoll neben dem Programm. Alle Programmteile schreiben dort hinein.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Size limit for the log in bytes, 100 KiB; once it is exceeded after a write, the file is
        /// cut to its newest 300 lines.
        /// </summary>
        private const long Max = 100 * 1024;

        /// <summary>
        /// Null means logging is off; Installieren sets it to protokoll.log in the install folder
        /// and Deinstallieren sets it back to null.
        /// </summary>
        public static string Datei;
        /// <summary>
        /// Serializes writers across threads in this process, so that the trim step never
        /// interleaves with an append.
        /// </summary>
        private static readonly object Sperre = new object();

        public static void Schreiben(string text)
        {
            if (Datei == null) return;
            lock (Sperre)
            {
                try
                {
                    // Creates the folder first, so a log path whose folder does not exist still
                    // works; this is also why logging must be off before the program folder is
                    // deleted.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Datei));
                    System.IO.File.AppendAllText(Datei,
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text + Environment.NewLine);
                    // Wird die Datei zu gross, nur die letzten 300 Zeilen behalten.
                    if (new System.IO.FileInfo(Datei).Length > Max)
                    {
                        string[] alle = System.IO.File.ReadAllLines(Datei);
                        // A file with fewer than 300 lines is kept whole; with 1000 lines, the
                        // copy starts at index 700.
                        int n = Math.Min(300, alle.Length);
                        string[] rest = new string[n];
                        Array.Copy(alle, alle.Length - n, rest, 0, n);
                        System.IO.File.WriteAllLines(Datei, rest);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Laufzeitdaten, die neben dem Programm liegen.
    /// </summary>
    public static class Status
    {
        /// <summary>
        /// The status file sits next to the installed exe, so it follows a custom install folder.
        /// </summary>
        public static string Datei(AppInfo a) { return System.IO.Path.Combine(a.InstallOrdner, "status.json"); }

        public static void Schreiben(AppInfo a, System.Collections.Generic.Dictionary<string, object> werte)
        {
            try
            {
                // Adds pid, version and time to the caller's dictionary, changing it in place;
                // HintergrundBeenden later uses the pid to find the process.
                werte["pid"] = Process.GetCurrentProcess().Id;
                werte["version"] = a.Version;
                werte["zeit"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                string json = new JavaScriptSerializer().Serialize(werte);
                // Writes to a .tmp file first, then replaces the real file, so a reader sees
                // either the old or the new complete JSON and not a half-written one.
                string tmp = Datei(a) + ".tmp";
                System.IO.File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(Datei(a))) System.IO.File.Delete(Datei(a));
                System.IO.File.Move(tmp, Datei(a));
            }
            catch { }
        }

        public static System.Collections.Generic.Dictionary<string, object> Lesen(AppInfo a)
        {
            try
            {
                // Returns null when the file is missing, unreadable or not valid JSON; callers
                // must check for null.
                return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(Datei(a)));
            }
            catch { return null; }
        }

        public static bool HintergrundLaeuft(AppInfo a)
        {
            Mutex m;
            // Only checks whether the mutex exists and then releases the handle; it never waits on
            // it or takes ownership.
            if (!Mutex.TryOpenExisting(a.MutexName, out m)) return false;
            m.Dispose();
            return true;
        }
    }

    /// <summary>
    /// Installieren, Starten, Beenden, Deinstallieren.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// Kopiert das laufende Programm an den Installationsort und richtet Autostart,
        /// Startmenue und die App-Verwaltung von Windows ein.
        /// </summary>
        public static void Installieren(AppInfo a, bool autostart, Action<int, string> schritt)
        {
            // The callback receives steps 0 to 4 in order, with 4 meaning done, suitable for a
            // progress display.
            schritt(0, "Vorbereiten");
            // Stops a running background instance first, because its exe would otherwise block the
            // copy over it.
            HintergrundBeenden(a);
            if (a.VorInstallieren != null)
            {
                try { a.VorInstallieren(); } catch (Exception ex) { Log.Schreiben("Altlasten: " + ex.Message); }
            }

            schritt(1, "Dateien kopieren");
            System.IO.Directory.CreateDirectory(a.InstallOrdner);
            // The folder is stored before copying, so that a later run and the updater find the
            // program in the chosen folder.
            if (a.OrtWaehlbar)
            {
                // Nachher wird der Ort des Programms hier gefunden, und der
                // Aktualisierer ersetzt die Datei auch dort.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.OrtKey))
                    k.SetValue("Ordner", a.InstallOrdner);
            }
            // Skipped when already running from the install location, because the source and
            // target would be the same file.
            if (!a.LaeuftInstalliert)
            {
                Wiederholen(delegate { System.IO.File.Copy(a.EigeneExe, a.InstallExe, true); });
            }
            // Logging starts only now, once the install folder exists.
            Log.Datei = System.IO.Path.Combine(a.InstallOrdner, "protokoll.log");
            Log.Schreiben(a.Name + " " + a.Version + " installiert.");

            schritt(2, "Windows einrichten");
            AutostartSetzen(a, autostart);
            Verknuepfung(a.StartmenueLnk, a.InstallExe, "", a.Kurz);
            Verknuepfung(a.DeinstallLnk, a.InstallExe, "--deinstallieren", a.Name + " entfernen");
            // Runs after the copy, because the Apps entry reads the size of the installed exe.
            AppsEintrag(a);
            if (a.NachInstallieren != null)
            {
                try { a.NachInstallieren(); } catch (Exception ex) { Log.Schreiben("Einrichten: " + ex.Message); }
            }

            schritt(3, "Starten");
            HintergrundStarten(a);
            // Gives the new background process a moment to start before the progress display
            // reports done.
            Thread.Sleep(600);
            schritt(4, "Fertig");
        }

        public static void Deinstallieren(AppInfo a)
        {
            // Uninstall order: stop the background, remove autostart, shortcuts and the Apps
            // entry, run the hook, and delete files last.
            HintergrundBeenden(a);
            AutostartSetzen(a, false);
            foreach (string pfad in new[] { a.StartmenueLnk, a.DeinstallLnk })
            {
                try { if (System.IO.File.Exists(pfad)) System.IO.File.Delete(pfad); } catch { }
            }
            try
            {
                // The shared fentaLix Start menu folder is removed only when no other entries
                // remain in it.
                string ordner = System.IO.Path.GetDirectoryName(a.StartmenueLnk);
                if (System.IO.Directory.Exists(ordner) && System.IO.Directory.GetFileSystemEntries(ordner).Length == 0)
                    System.IO.Directory.Delete(ordner);
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(a.UninstallKey, false); } catch { }
            if (a.BeimDeinstallieren != null)
            {
                try { a.BeimDeinstallieren(); } catch (Exception ex) { Log.Schreiben("Entfernen: " + ex.Message); }
            }
            // Das laufende Programm liegt im Programmordner und kann ihn nicht
            // loeschen. Der Aufrufer startet dann die Kopie an einem freien Ort.
            if (a.LaeuftInstalliert) throw new Exception("Deinstallation laeuft aus dem Programmordner");
            // Logging is turned off first, because Log.Schreiben would otherwise create the
            // program folder again while it is being deleted.
            Log.Datei = null;
            string programmOrdner = a.InstallOrdner;
            // Computed before the OrtKey is deleted, because GewaehlterOrdner may still have to
            // read that key.
            bool eigenerOrt = a.OrtWaehlbar && a.EigenerOrt;
            if (a.OrtWaehlbar) { try { Registry.CurrentUser.DeleteSubKeyTree(a.OrtKey, false); } catch { } }
            if (eigenerOrt)
            {
                // Bei einem frei gewaehlten Ordner werden nur die
                // Programmdateien geloescht, nie der ganze Ordner.
                foreach (string d in new[] { a.Exe, a.Exe + ".alt", a.Exe + ".neu",
                                             "status.json", "status.json.tmp", "protokoll.log",
                                             "einstellungen.json" })
                {
                    string ziel = System.IO.Path.Combine(programmOrdner, d);
                    if (System.IO.File.Exists(ziel)) Wiederholen(delegate { System.IO.File.Delete(ziel); });
                }
                try
                {
                    // The chosen folder is removed only if nothing else is left in it.
                    if (System.IO.Directory.Exists(programmOrdner)
                        && System.IO.Directory.GetFileSystemEntries(programmOrdner).Length == 0)
                        System.IO.Directory.Delete(programmOrdner);
                }
                catch { }
            }
            else
            {
                // The standard folder belongs to the app alone, so it is deleted with all its
                // contents, retried while files are still held.
                if (System.IO.Directory.Exists(programmOrdner))
                    Wiederholen(delegate { System.IO.Directory.Delete(programmOrdner, true); });
                // The parent fentaLix folder may hold other apps, so it is removed only when empty.
                try
                {
                    string firma = System.IO.Path.GetDirectoryName(a.InstallOrdner);
                    if (System.IO.Directory.Exists(firma)
                        && System.IO.Directory.GetFileSystemEntries(firma).Length == 0)
                        System.IO.Directory.Delete(firma);
                }
                catch { }
            }
        }

        public static void DeinstallerStarten(AppInfo a)
        {
            // Copies the running exe to the temp path and starts it with the uninstall switch; the
            // copy then runs Deinstallieren from outside the program folder, so the
            // LaeuftInstalliert check no longer throws there.
            Wiederholen(delegate { System.IO.File.Copy(a.EigeneExe, a.DeinstallExe, true); });
            Process.Start(new ProcessStartInfo(a.DeinstallExe, "--deinstallieren")
            {
                UseShellExecute = false,
                WorkingDirectory = System.IO.Path.GetTempPath()
            });
        }

        public static void HintergrundStarten(AppInfo a)
        {
            // Starts the installed exe in background mode, with the install folder as working
            // directory, so relative paths resolve next to status.json.
            Process.Start(new ProcessStartInfo(a.InstallExe, "--hintergrund")
            {
                UseShellExecute = false,
                WorkingDirectory = a.InstallOrdner
            });
        }

        public static void HintergrundBeenden(AppInfo a)
        {
            EventWaitHandle stop;
            // Polite stop: sets the event, then polls the mutex up to 80 times at 100 ms, about 8
            // seconds, until the background process has released it.
            if (EventWaitHandle.TryOpenExisting(a.StopName, out stop))
            {
                using (stop) stop.Set();
                for (int i = 0; i < 80 && Status.HintergrundLaeuft(a); i++) Thread.Sleep(100);
            }
            if (!Status.HintergrundLaeuft(a)) return;
            // Reagiert der Hintergrund nicht, wird er beendet.
            var werte = Status.Lesen(a);
            // Without a readable pid no process can be killed, so a background process that does
            // not respond keeps running in that case.
            if (werte == null || !werte.ContainsKey("pid")) return;
            try
            {
                using (Process p = Process.GetProcessById(Convert.ToInt32(werte["pid"])))
                {
                    // Kills only if the pid is not this process and belongs to the installed exe,
                    // so a reused pid of an unrelated program is not hit; any access error is
                    // ignored.
                    if (p.Id != Process.GetCurrentProcess().Id
                        && string.Equals(p.MainModule.FileName, a.InstallExe, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when the Run key has a value with the app's RunName; its content is not
        /// checked.
        /// </summary>
        public static bool Autostart(AppInfo a)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k != null && k.GetValue(a.RunName) != null;
        }

        public static void AutostartSetzen(AppInfo a, bool an)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The exe path is quoted so paths with spaces work; the value is deleted only when
                // present, because DeleteValue throws for a missing name.
                if (an) k.SetValue(a.RunName, "\"" + a.InstallExe + "\" --hintergrund");
                else if (k.GetValue(a.RunName) != null) k.DeleteValue(a.RunName);
            }
        }

        // Windows Script Host, weil es ohne Zusatzbibliothek Verknuepfungen anlegt.
        private static void Verknuepfung(string pfad, string ziel, string argumente, string beschreibung)
        {
            try
            {
                // The Start menu subfolder may not exist yet; creating it is harmless if it does.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pfad));
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                // The COM object is used late-bound through reflection, so no interop assembly is
                // needed.
                object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                                            null, shell, new object[] { pfad });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { ziel });
                lt.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { argumente });
                // The shortcut's working folder is the folder of the target exe.
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk,
                                new object[] { System.IO.Path.GetDirectoryName(ziel) });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { beschreibung });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
            }
            catch (Exception ex) { Log.Schreiben("Startmenue: " + ex.Message); }
        }

        private static void AppsEintrag(AppInfo a)
        {
            // A per-user entry under HKEY_CURRENT_USER, which makes the app appear in the Windows
            // Apps list without admin rights.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.UninstallKey))
            {
                k.SetValue("DisplayName", a.Name);
                k.SetValue("DisplayVersion", a.Version);
                k.SetValue("Publisher", a.Herausgeber);
                // ",0" selects the first icon inside the exe.
                k.SetValue("DisplayIcon", a.InstallExe + ",0");
                k.SetValue("InstallLocation", a.InstallOrdner);
                k.SetValue("UninstallString", "\"" + a.InstallExe + "\" --deinstallieren");
                k.SetValue("URLInfoAbout", "https://fentalix.example/apps/downloads/");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes, for example 2,560,000 bytes become 2500; if the
                // exe cannot be read, the value is skipped.
                try { k.SetValue("EstimatedSize", (int)(new System.IO.FileInfo(a.InstallExe).Length / 1024), RegistryValueKind.DWord); }
                catch { }
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        /// <summary>
        /// Windows haelt die Datei kurz nach dem Beenden noch fest. Darum wartet
        /// die Aktion ein paar Mal ab.
        /// </summary>
        public static void Wiederholen(Action aktion)
        {
            // Up to 31 attempts with 30 pauses of 200 ms, about 6 seconds; only IO and access
            // errors are retried, and after the last attempt the error is passed on.
            for (int i = 0; ; i++)
            {
                try { aktion(); return; }
                catch (System.IO.IOException) { if (i >= 30) throw; Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { if (i >= 30) throw; Thread.Sleep(200); }
            }
        }
    }

    /// <summary>
    /// Prueft, ob es eine neue Version gibt, laedt sie und prueft die Unterschrift.
    /// </summary>
    public static class Updater
    {
        // Oeffentlicher Teil des Signierschluessels, als Ressource eingebettet.
        private static string OeffentlicherSchluessel()
        {
            // Reads the public key as an XML string from an embedded resource; it is used only to
            // verify the signature of the update manifest.
            using (System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalraNix"))
            using (var r = new System.IO.StreamReader(s))
                return r.ReadToEnd();
        }

        private static System.Net.WebClient Client(AppInfo a)
        {
            // TLS 1.2 und 1.3; wird 1.3 abgelehnt, bleibt es bei 1.2.
            try { System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
            catch { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
            var c = new System.Net.WebClient();
            // Identifies app and version to the server; no-cache asks proxies not to serve a stale
            // manifest.
            c.Headers[System.Net.HttpRequestHeader.UserAgent] = "fentaLix-Updater/1.0 (" + a.Id + " " + a.Version + ")";
            c.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        /// <summary>
        /// Meldet einen Grund an den Server zurueck, ohne dass der Nutzer etwas
        /// davon bemerkt. Antwortet der Server nicht, wird nur protokolliert.
        /// </summary>
        /// <param name="grund">Kurzer Grund der Rueckmeldung</param>
        /// <param name="text">Freitext, zb "updater.exe fehlt" oder "httpStatus=503"</param>
        public static bool Rueckmeldung(AppInfo a, string grund, string text)
        {
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
                catch { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
                var w = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "app", a.Id },
                    { "reason", grund },
                    { "text", (text ?? "").Trim() },
                    { "version", a.Version }
                };
                string json = new JavaScriptSerializer().Serialize(w);
                byte[] daten = System.Text.Encoding.UTF8.GetBytes(json);
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                    a.UpdateBasis + "feedback.php");
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = daten.Length;
                // Both timeouts of 5 seconds keep an unreachable server from blocking the caller
                // for long.
                req.Timeout = 5000;
                req.ReadWriteTimeout = 5000;
                req.UserAgent = "fentaLix-Updater/1.0 (" + a.Id + " " + a.Version + ")";
                using (var s = req.GetRequestStream()) s.Write(daten, 0, daten.Length);
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                {
                    Log.Schreiben("Feedback gesendet (" + grund + ").");
                    // Returns true only for status 200; error statuses make GetResponse throw and
                    // end in the catch below.
                    return resp.StatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // Der Fehler ist erwartbar (Netz weg, Server 500, ...), darum
                // nur ins Protokoll und kein Fehlerdialog.
                Log.Schreiben("Feedback nicht gesendet: " + ex.Message);
                return false;
            }
        }

        /// <summary>null: kein Update. Gibt eine Ausnahme, wenn das Update nicht pruefbar ist.</summary>
        public static UpdateInfo Pruefen(AppInfo a)
        {
            string basis = a.UpdateBasis + a.Id + "/";
            // The tick count changes the URL on each call, so caches cannot return an old
            // manifest.
            string q = "?t=" + DateTime.UtcNow.Ticks;
            byte[] info;
            byte[] sig;
            using (var c = Client(a))
            {
                info = c.DownloadData(basis + "latest.json" + q);
                // The signature file holds base64 text; surrounding whitespace is trimmed before
                // decoding.
                sig = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(c.DownloadData(basis + "latest.sig" + q)).Trim());
            }

            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(OeffentlicherSchluessel());
                // Verifies an RSA signature with SHA-256 over the raw manifest bytes before they
                // are parsed, so an unsigned or changed manifest is never read.
                if (!rsa.VerifyData(info,
                        System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new Exception("Unterschrift des Updates ungueltig");
            }
            var doc = new JavaScriptSerializer().Deserialize<
                System.Collections.Generic.Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(info));
            // A validly signed manifest for another app is rejected too, so one app cannot be
            // replaced by another.
            if ((string)doc["id"] != a.Id) throw new Exception("Update gehoert zu einem anderen Programm");

            var u = new UpdateInfo
            {
                Version = (string)doc["version"],
                Datei = (string)doc["datei"],
                Groesse = Convert.ToInt64(doc["groesse"]),
                Sha256 = ((string)doc["sha256"]).ToLowerInvariant(),
                Hinweis = doc.ContainsKey("hinweis") ? doc["hinweis"] as string : null
            };
            // The name must start with a letter or digit, may contain only letters, digits, dot,
            // underscore and hyphen, and must end with .exe; this blocks slashes and so paths
            // outside the app's folder.
            if (!Regex.IsMatch(u.Datei, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.exe$"))
                throw new Exception("Ungueltiger Dateiname im Update");
            // Only a strictly higher version counts: 1.2.0 against 1.2.1 gives an update, equal or
            // lower versions give null.
            if (new Version(u.Version) <= new Version(a.Version)) return null;
            return u;
        }

        /// <summary>Laedt die neue Datei, prueft ihre Pruefsumme und speichert sie daneben.</summary>
        public static string Laden(AppInfo a, UpdateInfo u)
        {
            // Downloads next to the installed exe, so the later rename stays on the same drive; an
            // old .neu is deleted first.
            string tmp = a.InstallExe + ".neu";
            if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
            using (var c = Client(a))
                c.DownloadFile(a.UpdateBasis + a.Id + "/" + u.Datei, tmp);
            var fi = new System.IO.FileInfo(tmp);
            string sha;
            using (var h = System.Security.Cryptography.SHA256.Create())
            using (var s = System.IO.File.OpenRead(tmp))
                sha = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            // Both size and SHA-256 hash must match the signed manifest; on a mismatch the file is
            // deleted, so no unverified file is left.
            if (fi.Length != u.Groesse || sha != u.Sha256)
            {
                System.IO.File.Delete(tmp);
                throw new Exception("Update-Datei beschaedigt (Pruefsumme passt nicht)");
            }
            return tmp;
        }

        /// <summary>
        /// Ersetzt das Programm durch die neue Datei. Die bisherige Datei wird
        /// dazu umbenannt und bei einem Fehler zurueckgeholt.
        /// </summary>
        public static void Austauschen(AppInfo a, string neu)
        {
            string alt = a.InstallExe + ".alt";
            // The order matters: first remove an old .alt, then move the current exe aside, then
            // move the new file into its place.
            Installation.Wiederholen(delegate { if (System.IO.File.Exists(alt)) System.IO.File.Delete(alt); });
            Installation.Wiederholen(delegate { System.IO.File.Move(a.InstallExe, alt); });
            try
            {
                Installation.Wiederholen(delegate { System.IO.File.Move(neu, a.InstallExe); });
            }
            catch
            {
                // If the new file cannot be moved in, the previous exe is put back, so the install
                // location never stays without a program.
                System.IO.File.Move(alt, a.InstallExe);
                throw;
            }
            // Die in der App-Verwaltung eingetragene Version mit berichtigen.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(a.UninstallKey, true))
                    if (k != null) k.SetValue("DisplayVersion", new UpdateLesen(a.InstallExe).Version);
            }
            catch { }
        }

        public static void Aufraeumen(AppInfo a)
        {
            string alt = a.InstallExe + ".alt";
            // The previous exe may still be held for a short while; up to 20 attempts with 500 ms
            // pauses, after that the file stays.
            for (int i = 0; i < 20 && System.IO.File.Exists(alt); i++)
            {
                try { System.IO.File.Delete(alt); }
                catch { System.Threading.Thread.Sleep(500); }
            }
            try { if (System.IO.File.Exists(a.InstallExe + ".neu")) System.IO.File.Delete(a.InstallExe + ".neu"); }
            catch { }
        }
    }

    public class UpdateInfo
    {
        public string Version;
        public string Datei;
        public long Groesse;
        public string Sha256;
        public string Hinweis;
    }

    internal class UpdateLesen
    {
        public string Version;
        public UpdateLesen(string exe)
        {
            var fi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            // Prefers the product version and uses the file version only when the product version
            // is null.
            Version = fi.ProductVersion ?? fi.FileVersion;
        }
    }
}
