using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using ClaudeDiscord;
using Xunit;

// Die Tests teilen sich statischen Zustand (Caches in Claude und Verbrauch), darum nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Gemeinsames für die Tests: das Wegwerf-HOME, Ordner und Sitzungsdateien.</summary>
    static class Hilfe
    {
        public const string Konto = "konto-1";
        public static readonly string Heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string Projekte = Path.Combine(Heim, ".claude", "projects");

        static Hilfe()
        {
            // Nie das echte ~/.claude anfassen: HOME muss ein Wegwerf-Ordner sein (README).
            if (!Heim.StartsWith(Path.GetTempPath().TrimEnd('/'), StringComparison.Ordinal))
                throw new InvalidOperationException("HOME ist kein Wegwerf-Ordner: " + Heim);
            // Claude.Plan merkt sich seine Antwort 60 s, darum ein Konto für alle Tests.
            Directory.CreateDirectory(Path.Combine(Heim, ".claude"));
            File.WriteAllText(Path.Combine(Heim, ".claude.json"),
                "{\"oauthAccount\":{\"accountUuid\":\"" + Konto + "\",\"organizationType\":\"claude_max\"}}");
        }

        public static string Ordner()
        {
            string d = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Die App wie in Programm.Main, mit dem Installordner im Wegwerf-Ordner.</summary>
        public static Sky.AppInfo App(string ordner = null)
        {
            Sky.AppInfo a = AppDaten.Erzeugen();
            a.OrtWaehlbar = true;
            a.InstallOrdnerTest = ordner ?? Ordner();
            Programm.App = a;
            return a;
        }

        /// <summary>Leert die Sitzungsdateien und den Zählstand von Verbrauch.</summary>
        public static void ProjekteLeeren()
        {
            if (Directory.Exists(Projekte)) Directory.Delete(Projekte, true);
            Directory.CreateDirectory(Projekte);
            foreach (string feld in new[] { "Nachrichten", "Dateien" })
                ((IDictionary)typeof(Verbrauch).GetField(feld, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        /// <summary>
        /// Ein Prozess namens claude, dessen Pfad \.local\bin\ enthält: so erkennt Claude.Laeuft die
        /// Kommandozeilen-Installation. Unter Linux darf ein Ordnername Backslashes tragen.
        /// </summary>
        public static Process ClaudeStarten()
        {
            string ordner = Path.Combine(Ordner(), "\\.local\\bin\\");
            Directory.CreateDirectory(ordner);
            string claude = Path.Combine(ordner, "claude");
            File.Copy("/bin/sleep", claude);
            // Mono macht aus Backslashes im Programmpfad Schrägstriche; darum startet die Shell es, mit dem
            // Pfad aus der Umgebung.
            var start = new ProcessStartInfo("/bin/sh", "-c '\"$CLAUDE\" 600 >/dev/null 2>&1 & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["CLAUDE"] = claude;
            int pid;
            using (Process sh = Process.Start(start)) pid = int.Parse(sh.StandardOutput.ReadLine());
            // Mono merkt sich den Namen eines Prozesses, sobald es ihn öffnet: erst, wenn die Shell zu
            // claude geworden ist.
            for (int i = 0; i < 100 && File.ReadAllText("/proc/" + pid + "/comm").Trim() != "claude"; i++)
                System.Threading.Thread.Sleep(20);
            return Process.GetProcessById(pid);
        }

        /// <summary>Schreibt die Nutzungsdatei, wie der Mod sie ablegt.</summary>
        public static void Prozente(string datei, string konto, double fuenf, double woche, DateTime fuenfReset, DateTime wocheReset, string stand)
        {
            File.WriteAllText(datei, "{\"" + konto + "\":{\"id\":\"" + konto + "\",\"fuenf\":{\"percent\":" + fuenf.ToString(CultureInfo.InvariantCulture) + ",\"resetsAt\":\"" + Zeit(fuenfReset)
                + "\"},\"woche\":{\"percent\":" + woche.ToString(CultureInfo.InvariantCulture) + ",\"resetsAt\":\"" + Zeit(wocheReset) + "\"},\"stand\":\"" + stand + "\"}}");
        }

        public static string Zeit(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

        /// <summary>Eine Antwortzeile, wie Claude sie ins Sitzungsprotokoll schreibt.</summary>
        public static string Antwort(string id, DateTime utc, long ein, long cacheNeu, long cacheLesen, long aus,
                                     string inhalt = "[]", string grund = "null")
        {
            return "{\"message\":{\"id\":\"" + id + "\",\"type\":\"message\",\"role\":\"assistant\",\"content\":" + inhalt
                + ",\"stop_reason\":" + grund + ",\"usage\":{\"input_tokens\":" + ein + ",\"cache_creation_input_tokens\":" + cacheNeu
                + ",\"cache_read_input_tokens\":" + cacheLesen + ",\"cache_creation\":{\"ephemeral_5m_input_tokens\":" + cacheNeu
                + "},\"output_tokens\":" + aus + ",\"service_tier\":\"standard\"}},\"type\":\"assistant\",\"timestamp\":\"" + Zeit(utc) + "\"}\n";
        }
    }
}
