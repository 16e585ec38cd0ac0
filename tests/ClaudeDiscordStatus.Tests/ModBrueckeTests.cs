/*
 * Tests the setup and removal of the Claude Code plugin. Einrichten writes the plugin folder and
 * adds it to CLAUDE_CODE_PLUGIN_DIRS in the user's settings.json, and Entfernen takes it out
 * again. The tests read the settings back with JavaScriptSerializer and check several things:
 * unrelated keys survive, the previous file is backed up once, a second Einrichten changes
 * nothing, and unparsable settings are left as they were. One test loads the plugin in a node host
 * and reads back the percentages it reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Der Mod für Claude Code: ModBruecke und der Host-Stand-in, der ihn lädt.</summary>
    public class ModBrueckeTests : IDisposable
    {
        static readonly string Einstellungen = Path.Combine(Hilfe.Heim, ".claude", "settings.json");

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so every test
        /// starts and ends without settings, backup, bridge file or plugin folder.
        /// </summary>
        public ModBrueckeTests() { Aufraeumen(); }
        public void Dispose() { Aufraeumen(); }

        static void Aufraeumen()
        {
            foreach (string d in new[] { Einstellungen, Einstellungen + ".vor-claude-discord", ModBruecke.Datei }) File.Delete(d);
            // Deleted recursively because the plugin folder holds subfolders such as hooks and
            // .claude-plugin.
            if (Directory.Exists(ModBruecke.Ordner)) Directory.Delete(ModBruecke.Ordner, true);
        }

        static Dictionary<string, object> Lesen() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Einstellungen)); }
        static string Eintrag() { return (string)((Dictionary<string, object>)Lesen()["env"])["CLAUDE_CODE_PLUGIN_DIRS"]; }

        [Fact]
        public void DerHostLaedtDenModUndDieProzenteKommenAn()
        {
            ModBruecke.Einrichten();
            DateTime fuenf = DateTime.UtcNow.AddHours(3).AddMinutes(10), woche = DateTime.UtcNow.AddDays(5);

            string stub = Path.GetDirectoryName(typeof(ModBrueckeTests).Assembly.Location);
            while (!Directory.Exists(Path.Combine(stub, "stubs"))) stub = Path.GetDirectoryName(stub);
            // The host gets the five-hour percentage 13 and the weekly 2, each followed by its
            // reset time, in the order the assertions below expect.
            var start = new ProcessStartInfo("node", "claude-code.js 13 " + Hilfe.Zeit(fuenf) + " 2 " + Hilfe.Zeit(woche))
            {
                WorkingDirectory = Path.Combine(stub, "stubs", "claude-code"), UseShellExecute = false, RedirectStandardError = true
            };
            using (Process node = Process.Start(start))
            {
                string fehler = node.StandardError.ReadToEnd();
                node.WaitForExit();
                // Passing stderr as the message shows the host's error when the check fails.
                Assert.True(node.ExitCode == 0 && fehler == "", fehler);
            }

            Anzeige a = Claude.Lesen(new Einstellungen(), null);
            Assert.Equal(13, a.FuenfProzent);
            Assert.Equal(2, a.WocheProzent);
            // Compared as local time in the "g" format, to the minute, so seconds lost on the way
            // do not matter.
            Assert.Equal(fuenf.ToLocalTime().ToString("g"), a.FuenfResetZeit.Value.ToString("g"));
            Assert.Equal(woche.ToLocalTime().ToString("g"), a.WocheResetZeit.Value.ToString("g"));
        }

        [Fact]
        public void EinrichtenOhneEinstellungen()
        {
            ModBruecke.Einrichten();

            Assert.Equal(ModBruecke.Ordner, Eintrag());
            Assert.Contains("\"fentalix-discord-status\"", File.ReadAllText(Path.Combine(ModBruecke.Ordner, ".claude-plugin", "plugin.json")));
            Assert.Contains("./register.ts", File.ReadAllText(Path.Combine(ModBruecke.Ordner, "hooks", "hooks.json")));
            Assert.Contains("export const register", File.ReadAllText(Path.Combine(ModBruecke.Ordner, "hooks", "register.ts")));
        }

        [Fact]
        public void EinrichtenBehaeltDenRestErsetztDenAltenEintragUndEntfernenNimmtNurDenMod()
        {
            string alt = "{\n  \"model\": \"opus\",\n  \"env\": {\n    \"FOO\": \"1\",\n    \"CLAUDE_CODE_PLUGIN_DIRS\": \"/a;/alt/mods/fentalix-discord-status/\"\n  },\n  \"permissions\": { \"allow\": [\"Bash\"] }\n}\n";
            Directory.CreateDirectory(Path.GetDirectoryName(Einstellungen));
            File.WriteAllText(Einstellungen, alt);

            ModBruecke.Einrichten();
            string nachher = File.ReadAllText(Einstellungen);

            // From the old list "/a;/alt/mods/.../" the plain "/a" is kept and the stale plugin
            // path is replaced by the current Ordner.
            Assert.Equal("/a;" + ModBruecke.Ordner, Eintrag());
            Assert.Equal(alt, File.ReadAllText(Einstellungen + ".vor-claude-discord"));
            Dictionary<string, object> d = Lesen();
            Assert.Equal("opus", d["model"]);
            Assert.Equal("1", ((Dictionary<string, object>)d["env"])["FOO"]);
            Assert.Equal("Bash", ((System.Collections.IList)((Dictionary<string, object>)d["permissions"])["allow"])[0]);

            // Ein zweites Mal ändert nichts.
            File.Delete(Einstellungen + ".vor-claude-discord");
            ModBruecke.Einrichten();
            Assert.Equal(nachher, File.ReadAllText(Einstellungen));
            Assert.False(File.Exists(Einstellungen + ".vor-claude-discord"));

            // Gives Entfernen a bridge file to delete.
            File.WriteAllText(ModBruecke.Datei, "{}");
            ModBruecke.Entfernen();
            Assert.Equal("/a", Eintrag());
            Assert.Equal("opus", Lesen()["model"]);
            Assert.False(Directory.Exists(ModBruecke.Ordner));
            Assert.False(File.Exists(ModBruecke.Datei));
        }

        [Fact]
        public void EinrichtenInEinenEigenenEnvBlockUndEntfernenDesEinzigenEintrags()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Einstellungen));
            File.WriteAllText(Einstellungen, "{ \"theme\": \"dark\", \"env\": {} }");

            ModBruecke.Einrichten();
            Assert.Equal(ModBruecke.Ordner, Eintrag());
            Assert.Equal("dark", Lesen()["theme"]);

            ModBruecke.Entfernen();
            // Removing the only entry leaves the env block present but empty, with no key holding
            // an empty string.
            Assert.Empty((Dictionary<string, object>)Lesen()["env"]);
            Assert.Equal("dark", Lesen()["theme"]);
        }

        [Fact]
        public void KaputteEinstellungenBleibenUnberuehrt()
        {
            // Aendern throws both for truncated JSON and for a root that is an array instead of an
            // object.
            Assert.ThrowsAny<Exception>(() => ModBruecke.Aendern("{ \"env\": ", true, "/x"));
            Assert.ThrowsAny<Exception>(() => ModBruecke.Aendern("[1, 2]", true, "/x"));

            Directory.CreateDirectory(Path.GetDirectoryName(Einstellungen));
            foreach (string kaputt in new[] { "{ \"env\": ", "[1, 2]" })
            {
                File.WriteAllText(Einstellungen, kaputt);
                ModBruecke.Einrichten();
                // Einrichten does not pass that failure on: the file keeps its text and no backup
                // is made.
                Assert.Equal(kaputt, File.ReadAllText(Einstellungen));
                Assert.False(File.Exists(Einstellungen + ".vor-claude-discord"));
            }
        }
    }
}
