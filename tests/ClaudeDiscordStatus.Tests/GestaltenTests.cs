/*
 * Tests how Claude.Werte turns an Anzeige plus settings into placeholder values and how
 * Claude.Gestalten fills a line template with them. The templates' markdown-like marks come out as
 * Unicode letter styles: ** as bold sans-serif, * as italic sans-serif, __ as underline, and
 * [frak] as fraktur. Zeilen uses the settings' own lines when they are set, otherwise the standard
 * templates.
 */
using System;
using System.Collections.Generic;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Die zwei Discord-Zeilen: Claude.Gestalten über Claude.Werte.</summary>
    public class GestaltenTests
    {
        const string Zeile1 = "**{plan}** • {act}";
        const string Zeile2 = "**5H:** {5h%} *({5h-time})* • **7D:** {w%} *({w-time})*";

        /// <summary>
        /// The five-hour reset is 4 h 17 m 30 s away, shown as 4H 17M. The week reset is 150 h 12 m
        /// 30 s away, which is 6 days plus 6 h, shown as 6D 06H.
        /// </summary>
        static Anzeige Voll()
        {
            // Eine halbe Minute Luft, damit die Restzeit beim Rechnen nicht auf die Minute davor fällt.
            return new Anzeige
            {
                Plan = "Claude Max", Taetigkeit = "schreibt Code", FuenfProzent = 13.2, WocheProzent = 2,
                FuenfResetZeit = DateTime.Now.AddHours(4).AddMinutes(17).AddSeconds(30),
                WocheResetZeit = DateTime.Now.AddHours(150).AddMinutes(12).AddSeconds(30)
            };
        }

        static string[] Zeilen(Anzeige a, Einstellungen e)
        {
            Dictionary<string, string> w = Claude.Werte(a, e);
            return new[] { Claude.Gestalten(e.Zeile1 ?? Zeile1, w), Claude.Gestalten(e.Zeile2 ?? Zeile2, w) };
        }

        [Fact]
        public void StandardzeilenMitAllenWerten()
        {
            string[] z = Zeilen(Voll(), new Einstellungen());

            Assert.Equal("𝗖𝗹𝗮𝘂𝗱𝗲 𝗠𝗮𝘅 • schreibt Code", z[0]);
            // 13.2 percent is shown as 13%.
            Assert.Equal("𝟱𝗛: 13% (4𝘏 17𝘔) • 𝟳𝗗: 2% (6𝘋 06𝘏)", z[1]);
            Assert.Equal(Zeile1, Claude.StandardZeile1);
            Assert.Equal(Zeile2, Claude.StandardZeile2);
        }

        [Fact]
        public void FehlenderWertNimmtSeinenTeilOderNurSeineKlammer()
        {
            Anzeige a = Voll();
            a.Plan = null;
            a.FuenfResetZeit = null;
            string[] z = Zeilen(a, new Einstellungen());

            // Der Teil mit {plan} geht samt Trenner, von {5h-time} nur die Klammer.
            Assert.Equal("schreibt Code", z[0]);
            // Only the five-hour clock part goes; its percentage and the week part remain.
            Assert.Equal("𝟱𝗛: 13% • 𝟳𝗗: 2% (6𝘋 06𝘏)", z[1]);

            // Abgeschaltet heißt fehlend: ohne Abo und Tätigkeit bleibt nichts.
            Assert.Equal("", Zeilen(Voll(), new Einstellungen { Abo = false, Taetigkeit = false })[0]);
        }

        [Fact]
        public void AlteNamenUndSchriften()
        {
            Dictionary<string, string> w = Claude.Werte(Voll(), new Einstellungen());

            // Spaces inside braces and the name Abo still resolve to the plan, and {5h} resolves
            // to the five-hour percentage.
            Assert.Equal("Claude Max | 13%", Claude.Gestalten("{ Abo } | {5h}", w));
            Assert.Equal("𝘴𝘤𝘩𝘳𝘦𝘪𝘣𝘵 · 𝕬𝖇", Claude.Gestalten("*schreibt* · [frak]Ab[/frak]", w));
            // Each underlined character is followed by the combining low line U+0332.
            Assert.Equal("a\u0332b\u0332", Claude.Gestalten("__ab__", w));
        }

        [Fact]
        public void ResetAusUndUhrzeitAn()
        {
            Anzeige a = Voll();
            Assert.Equal("𝟱𝗛: 13% • 𝟳𝗗: 2%", Zeilen(a, new Einstellungen { Reset = false })[1]);

            // Uhrzeit statt Restzeit: am selben Tag nur die Zeit, sonst mit Wochentag.
            a.FuenfResetZeit = DateTime.Today.AddHours(23).AddMinutes(59);
            a.WocheResetZeit = DateTime.Today.AddDays(2).AddHours(2);
            string tag = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" }[(int)a.WocheResetZeit.Value.DayOfWeek];
            Assert.Equal("𝟱𝗛: 13% (23:59) • 𝟳𝗗: 2% (" + Schraeg(tag) + ". 02:00)", Zeilen(a, new Einstellungen { Uhrzeit = true })[1]);
        }

        /// <summary>
        /// Maps A to Z onto U+1D608 onwards and a to z onto U+1D622 onwards, the italic sans-serif
        /// letters, to build the expected weekday abbreviation.
        /// </summary>
        static string Schraeg(string s)
        {
            string aus = "";
            foreach (char c in s) aus += char.ConvertFromUtf32((char.IsUpper(c) ? 0x1D608 - 'A' : 0x1D622 - 'a') + c);
            return aus;
        }
    }
}
