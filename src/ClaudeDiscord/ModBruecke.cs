/*
 * Installs and removes a Claude Code mod that writes the 5-hour and weekly usage into a JSON file
 * this program reads, and registers the mod's folder in the CLAUDE_CODE_PLUGIN_DIRS entry of the
 * env block in settings.json. Einrichten writes the three mod files, each only when its content
 * differs, and then calls PfadSetzen. Entfernen unregisters first, then deletes the folder and the
 * data file. PfadSetzen hands the current settings text to Aendern, which edits the raw text
 * rather than reserializing it, so other keys and their formatting stay as they were, and checks
 * the result by parsing it again before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ClaudeDiscord
{
    /// <summary>
    /// Legt einen Claude-Code-Mod ab, der den 5h- und Wochen-Verbrauch bei <c>session.start</c> und
    /// <c>session.measure</c> in eine Datei schreibt, und trägt ihn in settings.json ein.
    /// Der Mod erzeugt keine Tokens und schickt keine Nachrichten.
    /// </summary>
    public static class ModBruecke
    {
        /// <summary>
        /// Folder name of the mod; Aendern also uses it to recognise its own entries in the env
        /// value.
        /// </summary>
        public const string Name = "fentalix-discord-status";
        private const string Schluessel = "CLAUDE_CODE_PLUGIN_DIRS";

        private const string PluginJson = "{\n  \"name\": \"fentalix-discord-status\",\n  \"version\": \"1.0.0\",\n  \"author\": { \"name\": \"4-Sky\" },\n  \"description\": \"Gibt 5h- und Wochen-Verbrauch an Claude Discord Status weiter (4-Sky)\"\n}\n";

        private const string HooksJson = "{ \"modules\": [\"./register.ts\"] }\n";

        /// <summary>
        /// TypeScript module loaded by the mod: after session.start and session.measure it reads
        /// the five_hour and seven_day rate limits and stores them, keyed by account id, in
        /// .claude/claude-discord-limits.json under the home directory, the same path as Datei. It
        /// writes nothing when both percentages are null or no account id is found, and it swallows
        /// its own errors.
        /// </summary>
        private const string Register = "// Claude Discord Status (4-Sky): writes the 5h/week usage Claude gets with every answer to a file.\n// No tools, no prompt changes, no model calls -> no tokens.\nimport type { EngineInterface, Register } from 'claude-code'\n\ntype Bar = { percent: number | null; resetsAt?: string }\n\nasync function heim($: EngineInterface) {\n  return (await $.env.get('USERPROFILE')) ?? (await $.env.get('HOME')) ?? ''\n}\n\nasync function konto($: EngineInterface): Promise<string | null> {\n  const ausDatei = async (pfad: string) => {\n    try { return JSON.parse(await $.fs.read(pfad))?.oauthAccount?.accountUuid ?? null } catch { return null }\n  }\n  const ordner = await $.env.get('CLAUDE_CONFIG_DIR')\n  if (ordner) return ausDatei(`${ordner}/.claude.json`)\n  const id = await $.env.get('CLAUDE_CODE_ACCOUNT_UUID')\n  if (id) return id\n  return ausDatei(`${await heim($)}/.claude.json`)\n}\n\nasync function merken($: EngineInterface) {\n  try {\n    const u = await $.session.usage({ breakdown: 'summary' })\n    const bar = (kind: string): Bar => {\n      const l = u.rateLimits.find(r => r.kind === kind)\n      return l ? { percent: l.percentUsed, resetsAt: l.resetsAt } : { percent: null }\n    }\n    const fuenf = bar('five_hour'), woche = bar('seven_day')\n    if (fuenf.percent === null && woche.percent === null) return\n    const id = await konto($)\n    if (!id) return\n    const datei = `${await heim($)}/.claude/claude-discord-limits.json`\n    let alle: Record<string, unknown> = {}\n    try { alle = JSON.parse(await $.fs.read(datei)) ?? {} } catch {}\n    alle[id] = { id, fuenf, woche, stand: new Date().toISOString() }\n    await $.fs.write(datei, JSON.stringify(alle, null, 1))\n  } catch {}\n}\n\nexport const register: Register = on => {\n  on('session.start', async ($, e, next) => {\n    const r = await next(e)\n    await merken($)\n    return r\n  })\n  on('session.measure', async ($, e, next) => {\n    const r = await next(e)\n    await merken($)\n    return r\n  })\n}\n";

        /// <summary>
        /// Resolved once when the class is first used; every path below is built from it.
        /// </summary>
        private static readonly string Heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string Ordner => Path.Combine(Heim, ".claude", "mods", Name);

        /// <summary>Datei, in die der Mod die Zahlen schreibt; ohne installierten Mod entsteht sie nicht.</summary>
        public static string Datei => Path.Combine(Heim, ".claude", "claude-discord-limits.json");

        private static string Einstellungen => Path.Combine(Heim, ".claude", "settings.json");

        /// <summary>Legt den Mod ab und trägt ihn in settings.json ein. Läuft bei jedem Start; Fehler landen nur im Log.</summary>
        public static void Einrichten()
        {
            try
            {
                // Schreiben skips unchanged files, so running this at every start leaves the files
                // untouched when nothing changed.
                Schreiben(Path.Combine(Ordner, ".claude-plugin", "plugin.json"), PluginJson);
                Schreiben(Path.Combine(Ordner, "hooks", "hooks.json"), HooksJson);
                Schreiben(Path.Combine(Ordner, "hooks", "register.ts"), Register.Replace("\r\n", "\n"));
                // Registration comes after the files exist, so the folder named in settings.json
                // is already filled.
                PfadSetzen(true);
            }
            catch (Exception ex) { Sky.Log.Schreiben("Mod einrichten: " + ex.Message); }
        }

        /// <summary>Für "Beendet alles": trägt den Mod aus settings.json aus und löscht Mod-Ordner und Datei.</summary>
        public static void Entfernen()
        {
            // Each step has its own try, so a failure to edit settings.json still lets the folder
            // and the data file be deleted.
            try { PfadSetzen(false); } catch (Exception ex) { Sky.Log.Schreiben("Mod austragen: " + ex.Message); }
            try { if (Directory.Exists(Ordner)) Directory.Delete(Ordner, true); } catch { }
            try { if (File.Exists(Datei)) File.Delete(Datei); } catch { }
        }

        private static void Schreiben(string pfad, string inhalt)
        {
            // Creates missing parent folders, e.g. hooks, on first install.
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            if (File.Exists(pfad) && File.ReadAllText(pfad) == inhalt)
                return; // unverändert, nicht anrühren
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(pfad, inhalt, new UTF8Encoding(false));
        }

        private static void PfadSetzen(bool an)
        {
            string pfad = Einstellungen;
            // A missing settings.json is passed as empty text, which Aendern turns into a new
            // object when registering and leaves alone when unregistering.
            string neu = Aendern(File.Exists(pfad) ? File.ReadAllText(pfad) : "", an, Ordner);
            if (neu == null) return; // steht schon so drin

            // Aendern has already returned verified text at this point; if it throws,
            // settings.json is neither copied nor written. The backup holds the version before
            // each write and is overwritten every time.
            if (File.Exists(pfad)) File.Copy(pfad, pfad + ".vor-claude-discord", true);
            File.WriteAllText(pfad, neu, new UTF8Encoding(false));
            Sky.Log.Schreiben(an ? "Mod in settings.json eingetragen." : "Mod aus settings.json ausgetragen.");
        }

        /// <summary>
        /// Findet den <c>env</c>-Block auf oberster Ebene von settings.json und gibt die Stelle hinter seiner
        /// öffnenden Klammer zurück, sonst -1.
        /// </summary>
        private static int ObersterEnvBlock(string t)
        {
            // Depth counts open braces and brackets outside strings; depth 1 means keys of the
            // root object.
            var tiefe = 0;
            for (var i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"')
                {
                    int s = i;
                    i++;
                    // Skips the string body; a backslash also skips the next character, so an
                    // escaped quote does not end the string. After the loop i sits on the closing
                    // quote.
                    while (i < t.Length && t[i] != '"') { if (t[i] == '\\') i++; i++; }
                    // Only an env key at the root counts: in {"a":{"env":{}},"env": {"x":1}} the
                    // inner one sits at depth 2 and is passed over, and the second one matches.
                    if (tiefe == 1 && t.Substring(s, i - s + 1) == "\"env\"")
                    {
                        int j = i + 1;
                        while (j < t.Length && char.IsWhiteSpace(t[j])) j++;
                        if (j < t.Length && t[j] == ':')
                        {
                            j++;
                            while (j < t.Length && char.IsWhiteSpace(t[j])) j++;
                            // Returns the index just after the opening brace, where a new key can
                            // be inserted.
                            if (j < t.Length && t[j] == '{') return j + 1;
                        }
                    }
                }
                else if (c == '{' || c == '[') tiefe++;
                else if (c == '}' || c == ']') tiefe--;
            }
            return -1;
        }

        /// <summary>
        /// Trägt den Mod-Ordner in <c>env</c> ein oder aus. Gibt den neuen Text von settings.json zurück,
        /// oder <c>null</c>, wenn es nichts zu ändern gibt.
        /// </summary>
        public static string Aendern(string text, bool an, string ordner)
        {
            // Empty text: registering starts from an empty object, unregistering has nothing to
            // do.
            if (text.Trim().Length == 0) { if (an) text = "{\n}\n"; else return null; }

            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Parsing checks that the text is valid JSON with an object at the root; the edits
            // below still work on the raw text.
            var alt = js.DeserializeObject(text) as Dictionary<string, object>;
            if (alt == null) throw new Exception("settings.json ist kein JSON-Objekt");

            string vorhanden = null;
            object envAlt;
            Dictionary<string, object> env = null;
            if (alt.TryGetValue("env", out envAlt)) env = envAlt as Dictionary<string, object>;
            object wert;
            if (env != null && env.TryGetValue(Schluessel, out wert))
                vorhanden = wert as string;

            var eintraege = new List<string>();
            // Entries are split on ';'. Any entry ending in fentalix-discord-status is dropped,
            // ignoring case and a trailing slash, so the current folder appears once and at the
            // end: "C:\a;D:\x\fentalix-discord-status\" becomes "C:\a;" followed by Ordner.
            foreach (var teil in (vorhanden ?? "").Split(';'))
            {
                string e = teil.Trim();
                if (e.Length == 0) continue;
                // eigene Einträge raus, der aktuelle kommt unten wieder dazu
                if (e.TrimEnd('\\', '/').EndsWith("\\" + Name, StringComparison.OrdinalIgnoreCase)
                    || e.TrimEnd('\\', '/').EndsWith("/" + Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                eintraege.Add(e);
            }
            if (an) eintraege.Add(ordner);

            // When unregistering and no other entries remain, the new value is empty and the key
            // is removed below.
            string neuerWert = string.Join(";", eintraege.ToArray());
            // Unchanged value means nothing to write, which makes repeated Einrichten calls a
            // no-op; unregistering with no value present also ends here, since "" equals "".
            if (neuerWert == (vorhanden ?? "")) return null;

            // Serialize yields a quoted JSON string with backslashes doubled, e.g. C:\a becomes
            // "C:\\a".
            string jsonWert = js.Serialize(neuerWert);

            // Matches the key with its whole string value, allowing escaped characters such as \"
            // or \\ inside the value.
            var envRx = new Regex("\"CLAUDE_CODE_PLUGIN_DIRS\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"");
            string o;
            if (vorhanden != null && envRx.IsMatch(text))
            {
                if (neuerWert.Length > 0)
                    o = envRx.Replace(text, "\"CLAUDE_CODE_PLUGIN_DIRS\": " + jsonWert, 1);
                else
                {
                    // übrig gebliebene Komma dran mit weg
                    var zeiger = new Regex(",\\s*\"CLAUDE_CODE_PLUGIN_DIRS\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"|\"CLAUDE_CODE_PLUGIN_DIRS\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"\\s*,?");
                    // The first alternative takes a preceding comma, the second a following one,
                    // so the key is removed cleanly whether it stands first, in the middle or
                    // last.
                    o = zeiger.Replace(text, "", 1);
                }
            }
            else
            {
                // No existing value to replace: when unregistering there is nothing to remove.
                if (!an) return null;
                if (env != null)
                {
                    int brace = ObersterEnvBlock(text);
                    if (brace < 0) throw new Exception("env-Block nicht gefunden");
                    bool leer = env.Count == 0;
                    // Inserts the key right after env's brace; an empty env gets no comma and a
                    // newline before its closing brace, a non-empty one gets a comma before the
                    // existing keys.
                    o = text.Substring(0, brace) + "\n    \"CLAUDE_CODE_PLUGIN_DIRS\": " + jsonWert + (leer ? "\n  " : ",") + text.Substring(brace);
                }
                else
                {
                    // No env object: a new env block goes right after the root's opening brace,
                    // followed by a comma unless the root object was empty.
                    int brace = text.IndexOf('{');
                    bool leer = alt.Count == 0;
                    o = text.Substring(0, brace + 1) + "\n  \"env\": {\n    \"CLAUDE_CODE_PLUGIN_DIRS\": " + jsonWert + "\n  }" + (leer ? "\n" : ",") + text.Substring(brace + 1);
                }
            }

            // nie schreiben, was Claude Code nicht mehr lesen kann;
            var neu = js.DeserializeObject(o) as Dictionary<string, object>;
            if (neu == null) throw new Exception("Ergebnis ist kein JSON");
            string getroffen = null;
            object neuEnv, neuWert;
            if (neu.TryGetValue("env", out neuEnv) && neuEnv is Dictionary<string, object>
                && ((Dictionary<string, object>)neuEnv).TryGetValue(Schluessel, out neuWert))
                getroffen = neuWert as string;
            // The value read back from the root env must equal the intended one; otherwise the
            // method throws and the caller writes nothing.
            if ((getroffen ?? "") != neuerWert) throw new Exception("Eintrag landete nicht im env-Block oben");
            return o;
        }
    }
}
