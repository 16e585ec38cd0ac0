/*
 * Tests the token usage computed from session logs under the projects folder. It covers weekly and
 * five-hour totals, the running five-hour block with its end and hourly rate, the 15-minute rate
 * per minute, today's sum and a 24-slot history. Each test starts from an emptied projects folder
 * and appends lines built by Hilfe.Antwort.
 */
using System;
using System.IO;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    public class VerbrauchTests
    {
        /// <summary>
        /// Runs before every test, since xUnit creates a new instance for each.
        /// </summary>
        public VerbrauchTests() { Hilfe.ProjekteLeeren(); }

        static string Datei(string name, string inhalt)
        {
            string pfad = Path.Combine(Hilfe.Projekte, "projekt-a", name);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            // Appends, so a file can be written in pieces, as the last test does.
            File.AppendAllText(pfad, inhalt);
            return pfad;
        }

        [Fact]
        public void ZaehltEingabeCacheSchreibenUndAusgabeUndJedeNachrichtEinmal()
        {
            DateTime t = DateTime.UtcNow.AddMinutes(-3);
            Datei("a.jsonl", Hilfe.Antwort("msg_a", t, 100, 200, 5000, 50)
                // Dieselbe Nachricht kommt beim Streamen mehrmals; die größere Zahl gilt.
                + Hilfe.Antwort("msg_b", t, 10, 0, 0, 1)
                + Hilfe.Antwort("msg_b", t, 10, 0, 0, 90)
                + Hilfe.Antwort("msg_b", t, 10, 0, 0, 40)
                + "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":\"hallo\"},\"timestamp\":\"" + Hilfe.Zeit(t) + "\"}\n");

            VerbrauchStand s = Verbrauch.Berechnen();

            // msg_a counts 100 + 200 + 50 = 350 and leaves out the 5000 in the third token field;
            // msg_b counts its 10 input plus the largest output, 90, which makes 100.
            Assert.Equal(350 + 100, s.WocheToken);
            Assert.Equal(450, s.FuenfToken);
            // Ein zweiter Lauf liest nichts doppelt.
            Assert.Equal(450, Verbrauch.Berechnen().WocheToken);
        }

        [Fact]
        public void BlockTempoHeuteUndVerlauf()
        {
            DateTime jetzt = DateTime.UtcNow;
            DateTime alt = jetzt.AddHours(-7), frueh = jetzt.AddMinutes(-92), spaet = jetzt.AddMinutes(-2);
            Datei("b.jsonl", Hilfe.Antwort("msg_alt", alt, 0, 0, 0, 7000)
                + Hilfe.Antwort("msg_frueh", frueh, 0, 0, 0, 3000)
                + Hilfe.Antwort("msg_spaet", spaet, 0, 0, 0, 1500));

            VerbrauchStand s = Verbrauch.Berechnen();

            // Der laufende Block beginnt zur vollen UTC-Stunde der ersten Nachricht nach dem alten.
            DateTime start = new DateTime(frueh.Year, frueh.Month, frueh.Day, frueh.Hour, 0, 0, DateTimeKind.Utc);
            // The week holds 7000 + 3000 + 1500; only the two messages of the last 92 minutes fall
            // into the block, giving 4500.
            Assert.Equal(11500, s.WocheToken);
            Assert.Equal(4500, s.FuenfToken);
            Assert.Equal(start.AddHours(5).ToLocalTime(), s.BlockEnde);
            // The rate divides 4500 by the hours since the block start, with bounds taken from the
            // clock before and after Berechnen; ProMinute is the 1500 tokens of the last 15
            // minutes divided by 15, so 100.
            Assert.InRange(s.ProStunde, (long)(4500 / (DateTime.UtcNow - start).TotalHours), (long)(4500 / (jetzt - start).TotalHours));
            // Nur die letzten 15 Minuten zählen für das Tempo.
            Assert.Equal(100, s.ProMinute);
            DateTime mitternacht = DateTime.Today.ToUniversalTime();
            // Only messages since local midnight, converted to UTC, count, so the expected value
            // depends on when the test runs.
            long heute = (alt >= mitternacht ? 7000 : 0) + (frueh >= mitternacht ? 3000 : 0) + (spaet >= mitternacht ? 1500 : 0);
            Assert.Equal(heute, s.Heute);
            // 24 Stücke zu 5 Minuten, 23 ist jetzt; 92 Minuten sind Stück 23 - 18.
            Assert.Equal(24, s.Verlauf.Length);
            Assert.Equal(1500, s.Verlauf[23]);
            // 92 / 5 = 18.4, which falls 18 slots before slot 23, at index 5.
            Assert.Equal(3000, s.Verlauf[5]);
        }

        [Fact]
        public void OhneLaufendenBlockBleibenBlockwerteLeer()
        {
            // Six hours ago lies outside any five-hour block, so the message counts for the week
            // only.
            Datei("c.jsonl", Hilfe.Antwort("msg_c", DateTime.UtcNow.AddHours(-6), 0, 0, 0, 800));

            VerbrauchStand s = Verbrauch.Berechnen();

            Assert.Equal(800, s.WocheToken);
            Assert.Equal(0, s.FuenfToken);
            Assert.Null(s.BlockEnde);
            Assert.Equal(0, s.ProStunde);
        }

        [Fact]
        public void AngefangeneLetzteZeileZaehltErstVollstaendig()
        {
            string zeile = Hilfe.Antwort("msg_d", DateTime.UtcNow.AddMinutes(-1), 0, 0, 0, 600);
            // The first 120 characters leave the line unfinished; it is not counted until the rest
            // is appended, and then it counts once.
            string pfad = Datei("d.jsonl", zeile.Substring(0, 120));

            Assert.Equal(0, Verbrauch.Berechnen().WocheToken);

            File.AppendAllText(pfad, zeile.Substring(120));
            Assert.Equal(600, Verbrauch.Berechnen().WocheToken);
        }
    }
}
