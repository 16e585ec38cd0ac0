/*
 * Tests Claude.Lesen against session files in the throwaway home's projects folder and against two
 * usage files, ModBruecke.Datei and limit-balken-konten.json. The constructor empties the projects
 * tree and deletes both usage files, and Dispose deletes the usage files again, so no test sees
 * another test's percentages. The Taetigkeit helper writes one session file, backdates its write
 * time and returns only the activity that Lesen derives from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Claude.Lesen: Tätigkeit, Abo und Prozente, wie die Discord-Zeilen sie brauchen.</summary>
    public class ClaudeLesenTests : IDisposable
    {
        /// <summary>
        /// Lives in project folder p. ProjekteLeeren deletes the whole projects tree, so the
        /// constructor has to recreate this folder before any write.
        /// </summary>
        readonly string Sitzung = Path.Combine(Hilfe.Projekte, "p", "sitzung.jsonl");
        readonly string Konten = Path.Combine(Hilfe.Heim, ".claude", "limit-balken-konten.json");

        public ClaudeLesenTests()
        {
            Hilfe.ProjekteLeeren();
            Directory.CreateDirectory(Path.GetDirectoryName(Sitzung));
            File.Delete(ModBruecke.Datei);
            File.Delete(Konten);
        }

        public void Dispose()
        {
            File.Delete(ModBruecke.Datei);
            File.Delete(Konten);
        }

        /// <summary>
        /// Each call overwrites the same file, so only that call's lines count. The write time is
        /// set after writing, because the write itself stamps it with now.
        /// </summary>
        string Taetigkeit(string zeilen, double minutenAlt = 0)
        {
            File.WriteAllText(Sitzung, zeilen);
            File.SetLastWriteTimeUtc(Sitzung, DateTime.UtcNow.AddMinutes(-minutenAlt));
            return Claude.Lesen(new Einstellungen(), null).Taetigkeit;
        }

        /// <summary>
        /// Builds one assistant line holding a text block and a tool_use block with the given tool
        /// name, with stop reason tool_use.
        /// </summary>
        static string Werkzeug(string name)
        {
            return Hilfe.Antwort("msg_w", DateTime.UtcNow, 1, 0, 0, 1, "[{\"type\":\"text\",\"text\":\"so\"},{\"type\":\"tool_use\",\"name\":\"" + name + "\",\"input\":{}}]", "\"tool_use\"");
        }

        [Fact]
        public void TaetigkeitAusDerNeuestenSitzung()
        {
            string ende = Hilfe.Antwort("msg_e", DateTime.UtcNow, 1, 0, 0, 1, "[{\"type\":\"text\",\"text\":\"fertig\"}]", "\"end_turn\"");
            string nutzer = "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":\"weiter\"}}\n";

            // With Edit followed by Bash, the later Bash line decides the result.
            Assert.Equal("führt Befehle aus", Taetigkeit(Werkzeug("Edit") + Werkzeug("Bash")));
            // A tool name starting with mcp__browser__ counts as browsing.
            Assert.Equal("surft im Netz", Taetigkeit(Werkzeug("mcp__browser__klick")));
            // A closing end_turn line after a tool call means waiting.
            Assert.Equal("wartet auf Eingabe", Taetigkeit(Werkzeug("Bash") + ende));
            // A user line after the finished answer means Claude is working on a new turn.
            Assert.Equal("denkt nach", Taetigkeit(ende + nutzer));
            // Fünf bis zehn Minuten still: wartet; älter: nichts.
            Assert.Equal("wartet auf Eingabe", Taetigkeit(Werkzeug("Edit"), 7));
            Assert.Null(Taetigkeit(Werkzeug("Edit"), 11));

            // Eine ältere Datei zählt nicht, auch wenn sie zuletzt gelesen wurde.
            string alt = Path.Combine(Hilfe.Projekte, "q", "alt.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(alt));
            File.WriteAllText(alt, Werkzeug("Read"));
            File.SetLastWriteTimeUtc(alt, DateTime.UtcNow.AddMinutes(-2));
            Assert.Equal("schreibt Code", Taetigkeit(Werkzeug("Edit")));
        }

        [Fact]
        public void MitClaudeZuZeigtDiscordNichts()
        {
            File.WriteAllText(Sitzung, Werkzeug("Edit"));
            Hilfe.Prozente(ModBruecke.Datei, Hilfe.Konto, 13, 2, DateTime.UtcNow.AddHours(2), DateTime.UtcNow.AddDays(3), "2026-01-01");

            Anzeige a = Claude.Lesen(new Einstellungen(), null);

            // No claude process is started here, so both Discord lines stay null.
            Assert.False(a.ClaudeOffen);
            Assert.Null(a.Details);
            Assert.Null(a.State);
            // Gelesen wird trotzdem: Fenster und Infobereich zeigen es.
            Assert.Equal("Claude Max", a.Plan);
            Assert.Equal(13, a.FuenfProzent);
        }

        [Fact]
        public void ProzenteDesKontosAusDemJuengstenStand()
        {
            DateTime fuenf = DateTime.UtcNow.AddHours(2), woche = DateTime.UtcNow.AddDays(3);
            // Both files hold konto-1. The entry in Konten has the later stand, 11:00 against
            // 10:00, so its 40 and 9 win.
            Hilfe.Prozente(ModBruecke.Datei, Hilfe.Konto, 13, 2, fuenf, woche, "2026-12-13T10:00:00.000Z");
            Hilfe.Prozente(Konten, Hilfe.Konto, 40, 9, fuenf, woche, "2026-12-13T11:00:00.000Z");

            Anzeige a = Claude.Lesen(new Einstellungen(), null);
            Assert.Equal(40, a.FuenfProzent);
            Assert.Equal(9, a.WocheProzent);
            // The g format drops seconds, so the local reset time is compared only to the minute.
            Assert.Equal(fuenf.ToLocalTime().ToString("g"), a.FuenfResetZeit.Value.ToString("g"));

            // Ein anderes Konto zählt nicht, auch mit jüngerem Stand.
            Hilfe.Prozente(Konten, "konto-2", 90, 90, fuenf, woche, "2026-12-13T12:00:00.000Z");
            Assert.Equal(13, Claude.Lesen(new Einstellungen(), null).FuenfProzent);

            // Ein Reset in der Vergangenheit heißt: das Fenster ist neu, 0 %.
            Hilfe.Prozente(ModBruecke.Datei, Hilfe.Konto, 13, 2, DateTime.UtcNow.AddMinutes(-1), woche, "2026-12-13T10:00:00.000Z");
            a = Claude.Lesen(new Einstellungen(), null);
            Assert.Equal(0, a.FuenfProzent);
            Assert.Null(a.FuenfResetZeit);
            Assert.Equal(2, a.WocheProzent);
        }
    }
}
