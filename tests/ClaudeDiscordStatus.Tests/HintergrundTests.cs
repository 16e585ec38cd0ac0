/*
 * Runs the background loop the way the program starts it, against DiscordStandIn.Discord, with a
 * session log that holds an Edit tool call. It checks that the status file and the Discord
 * activity show the same text. It then sets the named stop event and checks that the loop exits,
 * clears the activity and deletes its status file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ClaudeDiscord;
using Sky;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Der Hintergrund, wie Main ihn mit --hintergrund startet, gegen den Discord-Stand-in.</summary>
    public class HintergrundTests
    {
        [Fact]
        public void ZeigtInDiscordWasClaudeTutUndRaeumtBeimBeendenAuf()
        {
            // An emptied projects folder makes the one session written below the only log the loop
            // can read.
            Hilfe.ProjekteLeeren();
            string sitzung = Path.Combine(Hilfe.Projekte, "p", "s.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(sitzung));
            File.WriteAllText(sitzung, Hilfe.Antwort("msg_h", DateTime.UtcNow, 1000, 0, 0, 500,
                "[{\"type\":\"tool_use\",\"name\":\"Edit\",\"input\":{}}]", "\"tool_use\""));
            Hilfe.Prozente(ModBruecke.Datei, Hilfe.Konto, 13, 2, DateTime.UtcNow.AddHours(3), DateTime.UtcNow.AddDays(4), "2026-12-13T10:00:00.000Z");
            AppInfo a = Hilfe.App();
            var ausgabe = new StringWriter();
            // A running Claude process is needed for the status to report claude as true.
            using (Process claude = Hilfe.ClaudeStarten())
            using (var discord = new DiscordStandIn.Discord(ausgabe))
            {
                var hintergrund = new Thread(delegate()
                {
                    // Hintergrund is private and static, so it is looked up by reflection; it runs
                    // until stopped, which is why it gets its own thread.
                    typeof(Programm).GetMethod("Hintergrund", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                });
                try
                {
                    hintergrund.Start();
                    Dictionary<string, object> st = null;
                    // Polls at most 100 times with 200 ms between reads, about 20 seconds in all,
                    // until the status carries details.
                    for (int i = 0; i < 100 && (st == null || st["details"] == null); i++)
                    {
                        Thread.Sleep(200);
                        st = Status.Lesen(a);
                    }

                    Assert.NotNull(st);
                    Assert.True((bool)st["claude"]);
                    Assert.Equal("𝗖𝗹𝗮𝘂𝗱𝗲 𝗠𝗮𝘅 • schreibt Code", st["details"]);
                    // The five-hour reset was set three hours ahead, so by the time the status is
                    // read a moment has passed and it shows 2H 59M.
                    Assert.StartsWith("𝟱𝗛: 13% (2𝘏 59𝘔) • 𝟳𝗗: 2% (", (string)st["state"]);
                    Assert.Equal(st["details"], discord.Aktivitaet["details"]);
                    Assert.Equal(st["state"], discord.Aktivitaet["state"]);
                }
                finally
                {
                    // Inside finally, so the loop is stopped, joined and the process killed even
                    // when an assertion above fails.
                    EventWaitHandle.OpenExisting(a.StopName).Set();
                    Assert.True(hintergrund.Join(20000));
                    claude.Kill();
                    File.Delete(ModBruecke.Datei);
                }
                Assert.Null(discord.Aktivitaet);
                Assert.Contains("leer", ausgabe.ToString());
                Assert.False(File.Exists(Status.Datei(a)));
            }
        }
    }
}
