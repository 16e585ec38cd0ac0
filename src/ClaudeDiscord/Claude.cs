/*
 * Builds a snapshot of what the assistant is doing and how much of its usage windows is spent,
 * then turns it into two template-driven status lines and tray menu entries. Lesen is the entry
 * point: it checks for a running app process, derives an activity from the tail of the newest
 * session log, reads plan and account id from the user's config file, and pulls percentages and
 * reset times for that account from usage files. Werte turns the snapshot into a placeholder
 * dictionary. Gestalten fills a template from it, drops segments whose placeholders are empty,
 * turns Markdown shorthand into bracket tags, and BbCode renders those as Unicode letter styles.
 * The plan and account cache is static state shared by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ClaudeDiscord {
    // Was die Statusdatei für die Anzeige und Discord hergibt.
    /// <summary>Was der Claude-Assistent gerade tut.</summary>
    public class Anzeige {
        /// <summary>
        /// Set by Laeuft; when false, Lesen returns before Details and State are built, so both
        /// stay null.
        /// </summary>
        public bool ClaudeOffen;             // Claude-App auf dem Bildschirm
        public string Taetigkeit;            // "schreibt Code", null wenn inaktiv
        public string Plan;                  // "Claude Max"
        /// <summary>
        /// Stays null unless a usage file holds a percent for the current account; a reset time
        /// already in the past turns it into 0 (see Prozent).
        /// </summary>
        public double? FuenfProzent;         // Verbrauch Fenster 5 Stunden, 0-100
        public double? WocheProzent;         // Verbrauch Woche, 0-100
        /// <summary>
        /// Null when no reset time was parsed, or when the parsed time had already passed.
        /// </summary>
        public DateTime? FuenfResetZeit;     // wann die 5 Stunden leer sind (Ortszeit)
        public DateTime? WocheResetZeit;     // wann die Woche leer ist (Ortszeit)
        /// <summary>
        /// Filled only by ModProzent; Werte and TrayZeilen format their own times through Tag
        /// instead.
        /// </summary>
        public string FuenfReset;            // "10:40" oder "Do 10:40"
        public string WocheReset;
        /// <summary>
        /// Passed in by the caller; without percentages, Werte and TrayZeilen fall back to its
        /// counts and block end.
        /// </summary>
        public VerbrauchStand Token;         // Token dieses Gerätes
        /// <summary>
        /// Null while the app is closed; otherwise at least two characters long.
        /// </summary>
        public string Details;               // Zeile 1 nach Vorlage
        /// <summary>
        /// Also null when usage display is switched off or the rendered text is shorter than two
        /// characters.
        /// </summary>
        public string State;                 // Zeile 2 nach Vorlage

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same Token object.
        /// </summary>
        public Anzeige Kopie() {
            return (Anzeige)MemberwiseClone();
        }
    }

    /// <summary>Zeichen und Vorlagen.</summary>
    public static class Claude {
        public const string LogoUrl = "https://claude.ai/apple-touch-icon.png";
        const string BilderUrl = "https://downloads.example/apps/downloads/claudediscord/bilder/";

        /// <summary>
        /// A session log last written longer ago than this counts as idle, and Taetigkeit returns
        /// null.
        /// </summary>
        const int AktivMinuten = 10;
        /// <summary>
        /// Between this and AktivMinuten, any activity other than waiting is reported as waiting
        /// for input.
        /// </summary>
        const int HaengtMinuten = 5;

        /// <summary>
        /// Home folder under which the config file and one of the usage files are looked up.
        /// </summary>
        static readonly string Heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Lifts the serializer's default length limit so large config files or log lines still
        /// parse.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Placeholders stand in braces, ** marks bold and • separates segments; used when the
        /// setting is null.
        /// </summary>
        public const string StandardZeile1 = "**{plan}** • {act}";
        public const string StandardZeile2 = "**5H:** {5h%} *({5h-time})* • **7D:** {w%} *({w-time})*";

        /// <summary>Bild neben den Balken, je nach Taetigkeit.</summary>
        public static string LogoBild(string taetigkeit) {
            // Example: "liest Dateien" gives "logo_lesen.gif" under the image base.
            return BilderUrl + "claude/logo_" + Schluessel(taetigkeit) + ".gif?v=4";
        }

        /// <summary>Das kleine Bild, je nach Taetigkeit.</summary>
        public static string ClawdBild(string taetigkeit) {
            return BilderUrl + "claude/clawd_" + Schluessel(taetigkeit) + ".gif?v=4";
        }

        /// <summary>
        /// Maps activity texts from WerkzeugText and LetzterSchritt to image keys; null, "wartet
        /// auf Eingabe" and any unknown text fall to "wartet".
        /// </summary>
        static string Schluessel(string taetigkeit) {
            switch (taetigkeit ?? "") {
                case "schreibt Code": case "schreibt": return "code";
                case "führt Befehle aus": return "befehle";
                case "liest Dateien": return "lesen";
                case "sucht im Netz": case "surft im Netz": return "netz";
                case "arbeitet mit Helfern": return "helfer";
                case "steuert den PC": return "pc";
                case "denkt nach": return "denkt";
                default: return "wartet";
            }
        }

        /// <summary>
        /// Plan must run before ModProzent because it supplies the account id. Percentages are
        /// gathered even while the app is closed, so the tray can still show them.
        /// </summary>
        public static Anzeige Lesen(Einstellungen e, VerbrauchStand token) {
            var a = new Anzeige { ClaudeOffen = Laeuft(), Taetigkeit = Taetigkeit(), Token = token };
            string konto;
            a.Plan = Plan(out konto);
            ModProzent(konto, a);
            if (!a.ClaudeOffen) return a;                                 // zu ist zu, unabhängig vom Schalter
            // Computed once and shared by both lines, so both see the same times.
            var w = Werte(a, e);
            a.Details = Gestalten(e.Zeile1 ?? StandardZeile1, w);
            if (a.Details.Length < 2) a.Details = "Claude";                // nie ganz leer schalten, genau eine Ansage
            if (e.Verbrauch) {
                // Built only when usage display is on; otherwise State stays null.
                a.State = Gestalten(e.Zeile2 ?? StandardZeile2, w);
                // A line two that is too short is dropped rather than shown as a stub.
                if (a.State.Length < 2) a.State = null;
            }
            return a;
        }

        // ---------- Schrift ----------

        /// <summary>Buchstaben in eine Pseudo-Unicode-Schrift. Ziffern nur dort, wo es einen
        /// Codepunkt gibt - der Rest bleibt.</summary>
        public static string Schrift(string s, string art) {
            // The style name is looked up in Schriften; "normal" (index 0), an unknown name (-1)
            // or null text return the input unchanged. Example: style "fett" turns 'B' into the
            // codepoint from column 0 of row 1 plus 1.
            int reihe = Array.IndexOf(Schriften, art ?? "normal");
            if (reihe <= 0 || s == null) return s;
            var b = new StringBuilder();
            foreach (char c in s) {
                string ab;
                // Only the doppel style has exceptions, and they are looked up before the
                // arithmetic mapping.
                if (art == "doppel" && DoppelAusnahmen.TryGetValue(c, out ab)) { b.Append(ab); continue; }
                // ConvertFromUtf32 yields a two-char surrogate pair here, so the output is longer
                // than the input. Digits map only when the digit column is non-zero; the schraeg
                // row has 0, so its digits stay plain.
                if (c >= 'A' && c <= 'Z') b.Append(char.ConvertFromUtf32(SchriftStart[reihe, 0] + c - 'A'));
                else if (c >= 'a' && c <= 'z') b.Append(char.ConvertFromUtf32(SchriftStart[reihe, 1] + c - 'a'));
                else if (c >= '0' && c <= '9' && SchriftStart[reihe, 2] != 0) b.Append(char.ConvertFromUtf32(SchriftStart[reihe, 2] + c - '0'));
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>Jede Art zwischen zwei Fundstellen ist an oder aus.</summary>
        static string Markdown(string s) {
            // Scans left to right and tries the shorthands in Kurzformen order at each position,
            // so the first match wins. Each marker toggles its style: the first "**" opens "[b]",
            // the next closes it with "[/b]". Example: "**5H:**" becomes "[b]5H:[/b]". An unpaired
            // marker leaves its tag open, and BbCode keeps that style to the end of the line.
            var b = new StringBuilder();
            var an = new HashSet<string>();
            for (int i = 0; i < s.Length; ) {
                bool gefunden = false;
                for (int k = 0; k < Kurzformen.GetLength(0); k++) {
                    string zeichen = Kurzformen[k, 0];
                    if (string.CompareOrdinal(s, i, zeichen, 0, zeichen.Length) != 0) continue;
                    string art = Kurzformen[k, 1];
                    bool warOffen = an.Contains(art);
                    if (warOffen) an.Remove(art); else an.Add(art);
                    string schluss = warOffen ? "/" : "";
                    b.Append(art == "bi"
                        ? (warOffen ? "[/i][/b]" : "[b][i]")              // fett-kursiv wird zwei Arten
                        : "[" + schluss + art + "]");
                    i += zeichen.Length;
                    gefunden = true;
                    break;
                }
                // No marker starts here, so exactly one character is copied.
                if (!gefunden) b.Append(s[i++]);
            }
            return b.ToString();
        }

        /// <summary>
        /// The index of a name is its row in SchriftStart; index 0 means no change.
        /// </summary>
        static readonly string[] Schriften = { "normal", "fett", "kursiv", "serif", "schreib", "fraktur", "doppel", "mono", "schraeg" };

        // Spalten: Grossbuchstaben, Kleinbuchstaben, Ziffern
        static readonly int[,] SchriftStart = {
            {0, 0, 0}, {0x1D5D4, 0x1D5EE, 0x1D7EC}, {0x1D63C, 0x1D656, 0x1D7EC}, {0x1D400, 0x1D41A, 0x1D7CE},
            {0x1D4D0, 0x1D4EA, 0x1D7CE}, {0x1D56C, 0x1D586, 0x1D7CE}, {0x1D538, 0x1D552, 0x1D7D8}, {0x1D670, 0x1D68A, 0x1D7F6}, {0x1D608, 0x1D622, 0},
        };
        // Doppelt gestrichene Buchstaben haben keinen Block - sie liegen zwischen den Ebenen.
        static readonly Dictionary<char, string> DoppelAusnahmen = new Dictionary<char, string> {
            { 'C', "ℂ" }, { 'H', "ℍ" }, { 'N', "ℕ" }, { 'P', "ℙ" }, { 'Q', "ℚ" }, { 'R', "ℝ" }, { 'Z', "ℤ" },
        };

        // Reihenfolge matters: *** vor ** vor *, sonst bleibt ein Rest uebrig.
        // "bi" ist die kursive Fettschrift und liest die Vorlage auf [b][i].
        static readonly string[,] Kurzformen = {
            {"***", "bi"}, {"**", "b"}, {"~~", "s"}, {"__", "u"}, {"*", "i"}, {"`", "mono"},
        };

        // Was frueher geschrieben stand, damit eine gespeicherte Zeile weiter stimmt.
        static readonly Dictionary<string, string> AlteNamen = new Dictionary<string, string> {
            { "abo", "plan" }, { "tätigkeit", "act" }, { "woche", "w%" }, { "5h", "5h%" }, { "w", "w%" },
            { "5h-zeit", "5h-time" }, { "woche-zeit", "w-time" }, { "5h-rest", "5h-left" }, { "5h-uhr", "5h-at" },
            { "w-reset", "w-at" }, { "5h-token", "5h-tok" }, { "woche-token", "w-tok" }, { "token-min", "tpm" },
            { "token-std", "tph" },
        };

        /// <summary>
        /// Trims and lowercases before the lookup, so "{ Woche }" resolves to "w%" and current
        /// names pass through unchanged.
        /// </summary>
        static string Name(string k) {
            k = k.Trim().ToLowerInvariant();
            string neu;
            return AlteNamen.TryGetValue(k, out neu) ? neu : k;
        }

        /// <summary>
        /// The capture group makes Regex.Split keep each separator at the odd indexes: "a • b"
        /// splits into "a", "•", "b". Gestalten relies on this layout.
        /// </summary>
        static readonly Regex TrennRx = new Regex(@"\s*([·•|])\s*");
        /// <summary>
        /// A single brace placeholder with no nested braces; group 1 holds the raw name.
        /// </summary>
        static readonly Regex PlatzRx = new Regex(@"\{([^{}]+)\}");
        /// <summary>
        /// A parenthesised group plus the whitespace before it, without nested parentheses, so it
        /// can be removed as one unit.
        /// </summary>
        static readonly Regex KlammerRx = new Regex(@"\s*\(([^()]*)\)");
        /// <summary>
        /// The backreference only matches a pair with the same name, such as "[b] [/b]".
        /// </summary>
        static readonly Regex LeerTagRx = new Regex(@"\[(\w+)\]\s*\[/\1\]");
        /// <summary>
        /// Group 1 holds the slash of a closing tag and group 2 the style name; IgnoreCase lets
        /// "[B]" count too.
        /// </summary>
        static readonly Regex TagRx = new Regex(@"\[(/?)(b|i|u|s|serif|script|frak|dbl|mono|schreib|fraktur|doppel)\]", RegexOptions.IgnoreCase);

        /// <summary>
        /// A null value means missing, which makes Gestalten drop the segment or parenthesis around
        /// it. Real percentages take precedence; otherwise the device's token counts and block end
        /// fill the same keys. Example: 42.6 gives "43%". Math.Round rounds midpoints to even, so
        /// 42.5 gives "42%".
        /// </summary>
        public static Dictionary<string, string> Werte(Anzeige a, Einstellungen e) {
            var w = new Dictionary<string, string>();
            w["plan"] = e.Abo ? a.Plan : null;                              // null fliegt raus
            w["act"] = e.Taetigkeit ? (a.Taetigkeit ?? "Leerlauf") : null;
            bool echt = a.FuenfProzent.HasValue || a.WocheProzent.HasValue;
            // Without percentages, the 5-hour end comes from the token block end, and the week has
            // no end at all.
            DateTime? fuenfBis = echt ? a.FuenfResetZeit : (a.Token == null ? (DateTime?)null : a.Token.BlockEnde);
            DateTime? wocheBis = echt ? a.WocheResetZeit : (DateTime?)null;
            if (echt) {
                w["5h%"] = a.FuenfProzent.HasValue ? Math.Round(a.FuenfProzent.Value) + "%" : null;
                w["w%"] = a.WocheProzent.HasValue ? Math.Round(a.WocheProzent.Value) + "%" : null;
            } else if (a.Token != null && a.Token.WocheToken > 0) {
                // Ohne Prozentwerte stehen die Token dieses Geraetes da.
                w["5h%"] = Verbrauch.Kurz(a.Token.FuenfToken);
                // Only the weekly fallback carries the " Token" suffix; the 5-hour value shows the
                // bare count.
                w["w%"] = Verbrauch.Kurz(a.Token.WocheToken) + " Token";
            }
            w["5h-left"] = Rest(fuenfBis);
            w["5h-at"] = Tag(fuenfBis);
            w["w-left"] = RestLang(wocheBis);
            w["w-at"] = Tag(wocheBis);
            // With Reset off, this is null, so the "({5h-time})" group in the default line
            // disappears. Uhrzeit chooses between the clock time and the remaining time.
            w["5h-time"] = e.Reset ? (e.Uhrzeit ? w["5h-at"] : w["5h-left"]) : null;
            w["w-time"] = e.Reset ? (e.Uhrzeit ? w["w-at"] : w["w-left"]) : null;
            var t = a.Token;
            // Zero counts count as missing, but "tpm" is filled whenever a token record exists,
            // even at zero.
            w["5h-tok"] = t != null && t.FuenfToken > 0 ? Verbrauch.Kurz(t.FuenfToken) : null;
            w["w-tok"] = t != null && t.WocheToken > 0 ? Verbrauch.Kurz(t.WocheToken) : null;
            w["tpm"] = t != null ? Verbrauch.Kurz(t.ProMinute) + "/min" : null;
            w["tph"] = t != null && t.ProStunde > 0 ? Verbrauch.Kurz(t.ProStunde) + "/h" : null;
            return w;
        }

        /// <summary>Zeilen fuer das Menue im Infobereich.</summary>
        public static List<string> TrayZeilen(Anzeige a) {
            // Builds up to three lines. A usage line shows the percent with the token count in
            // parentheses, or only the count; it is left out when both are missing.
            var v = new List<string>();
            var t = a.Token;
            // The token block end is used whenever the file gave no reset time, even when a
            // percentage exists.
            DateTime? fenster = a.FuenfResetZeit ?? (t == null ? (DateTime?)null : t.BlockEnde);
            string blockToken = t != null && t.FuenfToken > 0 ? Verbrauch.Kurz(t.FuenfToken) + " Token" : null;
            string wocheToken = t != null && t.WocheToken > 0 ? Verbrauch.Kurz(t.WocheToken) + " Token" : null;
            string blockz = a.FuenfProzent.HasValue ? Math.Round(a.FuenfProzent.Value) + "%" + (blockToken != null ? " (" + blockToken + ")" : "") : blockToken;
            string wochez = a.WocheProzent.HasValue ? Math.Round(a.WocheProzent.Value) + "%" + (wocheToken != null ? " (" + wocheToken + ")" : "") : wocheToken;
            if (blockz != null) v.Add("5 Stunden: " + blockz + (Tag(fenster) != null ? " • neu " + Tag(fenster) : ""));
            // The weekly line has no token fallback for its reset time.
            if (wochez != null) v.Add("Woche: " + wochez + (a.WocheResetZeit != null ? " • neu " + Tag(a.WocheResetZeit) : ""));
            if (t != null) {
                // The speed line appears only when at least one rate is positive.
                if (t.ProMinute > 0 || t.ProStunde > 0)
                    v.Add("Tempo: " + Verbrauch.Kurz(t.ProMinute) + "/min • Block " + Verbrauch.Kurz(t.ProStunde) + "/h");
            }
            return v;
        }

        // ---------- Schablonenlese ----------

        static bool Fehlt(string s, Dictionary<string, string> w) {
            // True when any placeholder is unknown or has a null or empty value; a text without
            // placeholders never counts as missing.
            foreach (Match m in PlatzRx.Matches(s)) {
                string v;
                if (!w.TryGetValue(Name(m.Groups[1].Value), out v) || string.IsNullOrEmpty(v)) return true;
            }
            return false;
        }

        /// <summary>Platzhalter ersetzen, fehlt einer, verschwindet Klammer und Trenner.</summary>
        public static string Gestalten(string vorlage, Dictionary<string, string> w) {
            // Even indexes hold segment text and odd indexes hold the separator that came before
            // the next segment. Example: "**{plan}** • {act}" with no plan drops the first
            // segment, and the result is "Leerlauf". A kept segment is joined with the separator
            // that stood directly before it.
            var aus = new StringBuilder();
            var teile = TrennRx.Split(vorlage ?? "");
            for (int i = 0; i < teile.Length; i += 2) {
                string s = Markdown(teile[i]);
                // Fehlt sees the parentheses too, so a group is removed as a whole together with
                // its leading space.
                s = KlammerRx.Replace(s, m => Fehlt(m.Value, w) ? "" : m.Value);
                // A missing placeholder outside any parentheses drops the whole segment.
                if (Fehlt(s, w)) continue;
                // Every remaining placeholder was checked by Fehlt, so the indexer finds each one.
                s = PlatzRx.Replace(s, m => w[Name(m.Groups[1].Value)]);
                string vorher;
                // Repeated until stable, because removing an inner pair can leave an outer one
                // empty: "[b][i][/i][/b]" needs two passes.
                do { vorher = s; s = LeerTagRx.Replace(s, ""); } while (s != vorher);
                // A segment made only of tags and spaces would add a stray separator, so it is
                // skipped.
                if (TagRx.Replace(s, "").Trim().Length == 0) continue;
                if (aus.Length > 0) aus.Append(' ').Append(i > 0 ? teile[i - 1] : "•").Append(' ');
                aus.Append(s.Trim());
            }
            // Tags are resolved only after joining, so a style left open also covers later
            // separators.
            return BbCode(aus.ToString());
        }

        // Setzt die BbCode-Marken in Unicode-Schrift um.
        public static string BbCode(string s) {
            // Text between tags gets the styles open at that point. An opening tag appends its
            // name; a closing tag removes the first match, and a close with no open match changes
            // nothing.
            var offen = new List<string>();
            var b = new StringBuilder();
            int i = 0;
            foreach (Match m in TagRx.Matches(s)) {
                Anhaengen(b, s.Substring(i, m.Index - i), offen);
                string art = m.Groups[2].Value.ToLowerInvariant();
                if (m.Groups[1].Value == "") offen.Add(art); else offen.Remove(art);
                i = m.Index + m.Length;
            }
            Anhaengen(b, s.Substring(i), offen);
            return b.ToString();
        }
        /// <summary>
        /// Bold plus italic maps to "kursiv", bold alone to "fett" and italic alone to "schraeg".
        /// Any other open style overrides these, and the last one in the list wins. The names
        /// script, frak and dbl are aliases for rows in Schriften.
        /// </summary>
        static void Anhaengen(StringBuilder sb, string text, List<string> offen) {
            string art = "normal";
            bool fett = offen.Contains("b"), kursiv = offen.Contains("i");
            if (fett && kursiv) art = "kursiv"; else if (fett) art = "fett"; else if (kursiv) art = "schraeg";
            foreach (string o in offen) {
                if (o == "b" || o == "i" || o == "u" || o == "s") continue;
                art = o == "script" ? "schreib" : o == "frak" ? "fraktur" : o == "dbl" ? "doppel" : o;
            }
            string z = Schrift(text, art);
            // Without underline or strike-through, the styled text is appended as it is.
            if (!offen.Contains("u") && !offen.Contains("s")) { sb.Append(z); return; }
            for (int j = 0; j < z.Length; j++) {                         // Unter- und Durchstreichen setzt nach jedem Zeichen ein Mal
                sb.Append(z[j]);
                // Keeps a surrogate pair together, so the combining mark follows the whole letter
                // and does not split it.
                if (char.IsHighSurrogate(z[j]) && j + 1 < z.Length) sb.Append(z[++j]);
                if (offen.Contains("u")) sb.Append('̲');
                if (offen.Contains("s")) sb.Append('̶');
            }
        }

        // ---------- Claude ----------

        static bool Laeuft() {
            // A process counts when its path is a desktop install with a main window, or a
            // command-line install under .local\bin or npm with or without a window. Processes
            // that exit or deny access are skipped, and each one is disposed.
            foreach (var p in Process.GetProcessesByName("claude")) {
                try {
                    string pfad = p.MainModule.FileName;
                    bool app = pfad.IndexOf("\\WindowsApps\\Claude_", StringComparison.OrdinalIgnoreCase) >= 0
                            || pfad.IndexOf("\\AnthropicClaude\\", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (app && p.MainWindowHandle != IntPtr.Zero) return true;
                    if (pfad.IndexOf("\\.local\\bin\\", StringComparison.OrdinalIgnoreCase) >= 0
                        || pfad.IndexOf("\\npm\\", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                } catch { // Prozess weg oder kein Zugriff
                } finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// planGelesen starts at DateTime.MinValue, so the first call always reads the file.
        /// </summary>
        static string planCache;
        static DateTime planGelesen;
        static string kontoCache;

        /// <summary>
        /// Returns the cached plan and account for 60 seconds. The timestamp is set before reading,
        /// so a failed read also holds nulls for a minute.
        /// </summary>
        static string Plan(out string konto) {                           // hoechstens einmal pro Minute gelesen
            if ((DateTime.Now - planGelesen).TotalSeconds < 60) { konto = kontoCache; return planCache; }
            planGelesen = DateTime.Now;
            // Cleared first, so an account removed from the file does not linger.
            planCache = null; kontoCache = null;
            try {
                var wurzel = Json.DeserializeObject(File.ReadAllText(Path.Combine(Heim, ".claude.json"))) as IDictionary;
                var oauth = wurzel == null ? null : wurzel["oauthAccount"] as IDictionary;
                if (oauth != null) {
                    kontoCache = oauth["accountUuid"] as string;
                    string art = (oauth["organizationType"] as string ?? "").ToLowerInvariant();
                    string tier = (oauth["organizationRateLimitTier"] as string ?? "").ToLowerInvariant();
                    // The ultra test comes first and also checks the tier, so a "max" type with a
                    // "20x" tier shows as Ultra. A non-empty unknown type gives Free, and an empty
                    // one leaves the plan null.
                    if (art.Contains("ultra") || tier.Contains("ultra") || tier.Contains("20x")) planCache = "Claude Ultra";
                    else if (art.Contains("max")) planCache = "Claude Max";
                    else if (art.Contains("pro")) planCache = "Claude Pro";
                    else if (art.Contains("team")) planCache = "Claude Team";
                    else if (art.Contains("enterprise")) planCache = "Claude Enterprise";
                    else if (art.Length > 0) planCache = "Claude Free";
                }
            } catch { } // fehlt oder gerade im Schreiben
            konto = kontoCache;
            return planCache;
        }

        /// <summary>
        /// Reads both usage files, skipping any that is missing or older than eight days. An entry
        /// matches by key or by "id", and across both files the one whose "stand" sorts ordinally
        /// highest wins. JSON that is not an object makes the loop throw, which the catch absorbs.
        /// </summary>
        static void ModProzent(string konto, Anzeige a) {
            if (konto == null) return;
            IDictionary belegung = null;
            string juengster = null;
            foreach (string datei in new[] { ModBruecke.Datei, Path.Combine(Heim, ".claude", "limit-balken-konten.json") }) {
                try {
                    if (!File.Exists(datei)) continue;
                    if ((DateTime.Now - File.GetLastWriteTime(datei)).TotalDays > 8) continue;
                    var daten = Json.DeserializeObject(File.ReadAllText(datei)) as IDictionary;
                    foreach (DictionaryEntry kt in daten) {
                        var eintrag = kt.Value as IDictionary;
                        if (eintrag == null) continue;
                        if ((string)kt.Key == konto || eintrag["id"] as string == konto) {
                            // Die juengste Fassung von diesem Konto zaehlt, nicht die erste der Datei.
                            string stand = eintrag["stand"] as string ?? "";
                            if (belegung == null || string.CompareOrdinal(stand, juengster) > 0) { belegung = eintrag; juengster = stand; }
                        }
                    }
                } catch { } // gerade im Schreiben
            }
            if (belegung == null) return;
            DateTime? bis;
            // The same out variable carries each window's reset time into its own field.
            a.FuenfProzent = Prozent(belegung["fuenf"] as IDictionary, out bis); a.FuenfResetZeit = bis;
            a.WocheProzent = Prozent(belegung["woche"] as IDictionary, out bis); a.WocheResetZeit = bis;
            var zu = CultureInfo.GetCultureInfo("de-DE");
            // de-DE gives German weekday abbreviations; the weekday appears only when the reset
            // falls on a later date.
            if (a.FuenfResetZeit.HasValue) a.FuenfReset = a.FuenfResetZeit.Value.ToString(a.FuenfResetZeit.Value.Date == DateTime.Today ? "HH:mm" : "ddd HH:mm", zu);
            if (a.WocheResetZeit.HasValue) a.WocheReset = a.WocheResetZeit.Value.ToString(a.WocheResetZeit.Value.Date == DateTime.Today ? "HH:mm" : "ddd HH:mm", zu);
        }

        /// <summary>
        /// The percent is converted with the invariant culture. The reset is parsed round-trip and
        /// converted to local time. A reset already in the past means the window has restarted, so
        /// the result is 0 with no reset time. An unparsable reset keeps the percent without a
        /// time.
        /// </summary>
        static double? Prozent(IDictionary balken, out DateTime? reset) {
            reset = null;
            if (balken == null || balken["percent"] == null) return null;
            double v = Convert.ToDouble(balken["percent"], CultureInfo.InvariantCulture);
            DateTime bis;
            string roh = balken["resetsAt"] as string;
            if (roh != null && DateTime.TryParse(roh, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out bis)) {
                bis = bis.ToLocalTime();
                if (bis < DateTime.Now) return 0;                         // Stand vergessen
                reset = bis;
            }
            return v;
        }

        /// <summary>Wie lange bis das Fenster leer ist, in Stunden und Minuten.</summary>
        static string Rest(DateTime? bis) {
            // Hours are not capped: 26.5 hours remaining gives "26H 30M", and 2 hours 5 minutes
            // gives "2H 05M".
            if (bis == null) return null; var r = bis.Value - DateTime.Now; if (r < TimeSpan.Zero) return null;
            return (int)r.TotalHours + "H " + r.Minutes.ToString("00") + "M";
        }
        /// <summary>Wie Rest(), aber mit Tagen.</summary>
        static string RestLang(DateTime? bis) {
            if (bis == null) return null; var r = bis.Value - DateTime.Now; if (r < TimeSpan.Zero) return null;
            // Example: 3 days 4 hours gives "3D 04H"; under a day, 5 hours 20 minutes gives "05H
            // 20M".
            if (r.TotalDays >= 1) return (int)r.TotalDays + "D " + r.Hours.ToString("00") + "H";
            return r.Hours.ToString("00") + "H " + r.Minutes.ToString("00") + "M";
        }
        /// <summary>"10:40" bei heute, "Do. 10:40" danach.</summary>
        static string Tag(DateTime? bis) {
            if (bis == null) return null;
            var zu = CultureInfo.GetCultureInfo("de-DE");
            // The quoted dot adds a literal period after the weekday. The comparison uses the
            // local date.
            return bis.Value.Date == DateTime.Today ? bis.Value.ToString("HH:mm", zu) : bis.Value.ToString("ddd'.' HH:mm", zu);
        }

        /// <summary>Was Claude gerade tut, aus der juengsten Sitzungsdatei.</summary>
        static string Taetigkeit() {
            // Picks the most recently written .jsonl file in any subfolder; an enumeration error
            // keeps whatever was found up to that point.
            string ordner = Verbrauch.Ordner;
            if (!Directory.Exists(ordner)) return null;
            FileInfo neueste = null;
            try {
                foreach (var f in new DirectoryInfo(ordner).EnumerateFiles("*.jsonl", SearchOption.AllDirectories))
                    if (neueste == null || f.LastWriteTimeUtc > neueste.LastWriteTimeUtc) neueste = f;
            } catch { }
            if (neueste == null) return null;
            double muede = (DateTime.UtcNow - neueste.LastWriteTimeUtc).TotalMinutes;
            if (muede > AktivMinuten) return null;
            string was = LetzterSchritt(neueste.FullName);
            if (was == null) return null;
            // Example: a file last written 7 minutes ago whose last step is "schreibt Code"
            // reports "wartet auf Eingabe".
            if (was != "wartet auf Eingabe" && muede > HaengtMinuten) return "wartet auf Eingabe";
            return was;
        }

        /// <summary>Liest nur das Ende, die Datei kann gross werden.</summary>
        static string LetzterSchritt(string pfad) {
            string[] teile;
            try {
                // Sharing read, write and delete lets this read while the log is still being
                // written.
                using (var fs = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // At most the last 512 KiB are read. The first line there is usually cut off,
                    // so it fails to parse and is skipped.
                    long laenge = fs.Length, merk = Math.Min(laenge, 512 * 1024);
                    fs.Seek(laenge - merk, SeekOrigin.Begin);
                    var puffer = new byte[merk];
                    int n = 0;
                    while (n < merk) { int g = fs.Read(puffer, n, (int)merk - n); if (g <= 0) break; n += g; }
                    teile = Encoding.UTF8.GetString(puffer, 0, n).Split('\n');
                }
            } catch { return null; }
            // Walks from the newest line backward. Only lines that start with '{' and contain a
            // compact "type" marker for assistant or user get parsed.
            for (int i = teile.Length - 1; i >= 0; i--) {
                string z = teile[i].Trim();
                if (z.Length == 0 || z[0] != '{' || (z.IndexOf("\"type\":\"assistant\"", StringComparison.Ordinal) < 0
                    && z.IndexOf("\"type\":\"user\"", StringComparison.Ordinal) < 0)) continue;
                IDictionary eintrag;
                try { eintrag = Json.DeserializeObject(z) as IDictionary; }
                catch { continue; }                                      // unvollstaendige Zeile
                if (eintrag == null) continue;
                var art = eintrag["type"] as string;
                var nachricht = eintrag["message"] as IDictionary;
                if (nachricht == null) continue;
                var bausteine = nachricht["content"] as IList;

                // The last tool_use block in the message decides the activity. Without one, a stop
                // reason that ends the turn means waiting; any other reason means text is still
                // being written.
                if (art == "assistant") {
                    // Ein Werkzeugaufruf gewinnt vor dem Text, den Claude daneben schreibt.
                    string werkzeug = null;
                    if (bausteine != null) foreach (object b in bausteine) {
                        var d = b as IDictionary;
                        if (d != null && d["type"] as string == "tool_use") werkzeug = d["name"] as string;
                    }
                    if (werkzeug != null) return WerkzeugText(werkzeug);
                    string grund = nachricht["stop_reason"] as string;
                    if (grund == "end_turn" || grund == "stop_sequence" || grund == "max_tokens" || grund == "refusal")
                        return "wartet auf Eingabe";
                    return "schreibt";
                }
                // A user line is either input or a tool result, so the next step is the
                // assistant's.
                if (art == "user") {
                    // Nach Eingabe oder Werkzeugergebnis ist Claude wieder dran.
                    return "denkt nach";
                }
            }
            return null;
        }

        /// <summary>
        /// Exact tool names are checked first, then substrings of the lowercased name, in order, so
        /// "computer-use" wins over "browser". Any other name gives "denkt nach".
        /// </summary>
        static string WerkzeugText(string t) {
            switch (t) {
                case "Edit": case "Write": case "MultiEdit": case "NotebookEdit": return "schreibt Code";
                case "Bash": case "PowerShell": return "führt Befehle aus";
                case "Read": case "Grep": case "Glob": case "LS": return "liest Dateien";
                case "WebSearch": case "WebFetch": return "sucht im Netz";
                case "Agent": case "Task": return "arbeitet mit Helfern";
            }
            string n = t.ToLowerInvariant();
            if (n.Contains("computer-use")) return "steuert den PC";
            if (n.Contains("browser") || n.Contains("chrome") || n.Contains("firefox")) return "surft im Netz";
            if (n.Contains("terminal")) return "führt Befehle aus";
            return "denkt nach";
        }
    }
}
