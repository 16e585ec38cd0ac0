/*
 * Computes token usage from JSONL log files under the user profile. Berechnen takes the lock and
 * calls Einlesen, which scans changed files. Lesen then reads only new complete lines from a
 * remembered byte offset, and Zeile extracts each assistant message's id, timestamp and summed
 * token fields into the shared Nachrichten map keyed by message id. Berechnen then drops entries
 * older than seven days and derives the weekly total, the current five-hour block, per-minute and
 * per-hour rates, today's total and a two-hour history. Both static dictionaries are touched only
 * from Berechnen under Sperre, and Kurz formats counts for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ClaudeDiscord
{
    /// <summary>
    /// Snapshot from one Berechnen call: token counts sum the three usage fields, BlockEnde is
    /// local time and null when no block is active, and Verlauf holds 24 five-minute buckets with
    /// the newest at index 23.
    /// </summary>
    public class VerbrauchStand
    {
        public long FuenfToken;
        public long WocheToken;
        public DateTime? BlockEnde;
        public long ProMinute;
        public long ProStunde;
        public long Heute;
        public long[] Verlauf;
    }

    // Liest die JSONL-Protokolle unter %USERPROFILE%\.claude\projects aus, fasst
    // Einträge nach ihrer Nachrichtenkennung zusammen und errechnet den Token-Verbrauch.
    public static class Verbrauch
    {
        /// <summary>
        /// Per-file read state: the byte offset just past the last complete line read, and the
        /// write time seen at that read, used to skip unchanged files.
        /// </summary>
        private class Datei
        {
            public long Offset;
            public DateTime Geaendert;
        }

        /// <summary>
        /// One message's UTC timestamp and its token sum.
        /// </summary>
        private struct Eintrag
        {
            public DateTime Zeit;
            public long Token;
        }

        /// <summary>
        /// Read state per log path; paths compare case-insensitively, so differently cased
        /// spellings share one entry.
        /// </summary>
        private static readonly Dictionary<string, Datei> Dateien =
            new Dictionary<string, Datei>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps message id to the largest token sum seen; it is kept across calls, so repeated or
        /// later lines of the same message replace the entry instead of adding to it.
        /// </summary>
        private static readonly Dictionary<string, Eintrag> Nachrichten =
            new Dictionary<string, Eintrag>();
        private static readonly object Sperre = new object();
        /// <summary>
        /// Captures field name and digits for the three counted usage fields; other fields, such as
        /// cache reads, are not matched because the quote must come right before the name.
        /// </summary>
        private static readonly Regex Zahl = new Regex(
            "\"(input_tokens|cache_creation_input_tokens|output_tokens)\":(\\d+)",
            RegexOptions.Compiled);

        public static string Ordner
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".claude", "projects");
            }
        }

        public static VerbrauchStand Berechnen()
        {
            lock (Sperre)
            {
                // Seven-day cutoff in UTC; it bounds which files are read, which lines are kept
                // and which entries survive the purge below.
                DateTime grenze = DateTime.UtcNow.AddDays(-7);
                Einlesen(grenze);
                List<string> veraltet = new List<string>();
                long woche = 0;
                List<Eintrag> liste = new List<Eintrag>();
                foreach (KeyValuePair<string, Eintrag> paar in Nachrichten)
                {
                    if (paar.Value.Zeit < grenze)
                    {
                        veraltet.Add(paar.Key);
                    }
                    else
                    {
                        woche += paar.Value.Token;
                        liste.Add(paar.Value);
                    }
                }
                // Removal happens after the loop because a Dictionary cannot be changed while it
                // is being enumerated.
                foreach (string schluessel in veraltet) Nachrichten.Remove(schluessel);

                // The block search below needs chronological order, which the dictionary does not
                // provide.
                liste.Sort(delegate(Eintrag a, Eintrag b) { return a.Zeit.CompareTo(b.Zeit); });

                // Aktiver Block: je fünf Stunden ab der ersten Nachricht nach einer Pause.
                DateTime blockStart = DateTime.MinValue;
                long blockToken = 0;
                foreach (Eintrag e in liste)
                {
                    // A block starts at the first entry, or at the first entry at least five hours
                    // after the current block start, rounded down to the full hour: a message at
                    // 14:37 UTC opens 14:00–19:00, and one at 19:05 opens 19:00. Only the last
                    // block's tokens remain in blockToken.
                    if (blockStart == DateTime.MinValue || e.Zeit >= blockStart.AddHours(5))
                    {
                        blockStart = new DateTime(e.Zeit.Year, e.Zeit.Month, e.Zeit.Day, e.Zeit.Hour, 0, 0,
                            DateTimeKind.Utc);
                        blockToken = 0;
                    }
                    blockToken += e.Token;
                }

                VerbrauchStand stand = new VerbrauchStand();
                stand.WocheToken = woche;
                // Only the latest block counts, and only while now lies inside its five hours;
                // otherwise FuenfToken, BlockEnde and ProStunde keep their defaults.
                if (blockStart != DateTime.MinValue && DateTime.UtcNow < blockStart.AddHours(5))
                {
                    stand.FuenfToken = blockToken;
                    stand.BlockEnde = blockStart.AddHours(5).ToLocalTime();
                    // Elapsed time has a floor of a quarter hour, so a fresh block gives no huge
                    // rate: 2,000 tokens after 5 minutes give 2,000 / 0.25 = 8,000 per hour.
                    double stunden = Math.Max(0.25, (DateTime.UtcNow - blockStart).TotalHours);
                    stand.ProStunde = (long)(blockToken / stunden);
                }
                {
                    DateTime jetzt = DateTime.UtcNow;
                    DateTime fenster = jetzt.AddMinutes(-15);
                    long mittel = 0;
                    foreach (Eintrag e in liste)
                    {
                        if (e.Zeit >= fenster) mittel += e.Token;
                    }
                    // Average over the last 15 minutes with integer division: 4,500 tokens in that
                    // window give 300 per minute.
                    stand.ProMinute = mittel / 15;

                    // Heutiger Verbrauch und Verlauf der letzten zwei Stunden in 5-Minuten-Stücken
                    DateTime heute = DateTime.Today.ToUniversalTime();
                    DateTime nun = DateTime.UtcNow;
                    stand.Verlauf = new long[24];
                    foreach (Eintrag e in liste)
                    {
                        // The day starts at local midnight, converted to UTC so it compares with
                        // entry times.
                        if (e.Zeit >= heute) stand.Heute += e.Token;
                        // An entry 12 minutes old lands in bucket 23 - (int)(12 / 5) = 21; entries
                        // 120 minutes or older give negative indexes and are left out.
                        int stueck = 23 - (int)((nun - e.Zeit).TotalMinutes / 5);
                        if (stueck >= 0 && stueck < 24) stand.Verlauf[stueck] += e.Token;
                    }
                }
                return stand;
            }
        }

        // Liest neuen Text jeder Protokolldatei ab dem letzten Stand; schneller Rücksprung
        // via Größe und Zeit, Lesen nur bei geänderter Datei.
        private static void Einlesen(DateTime grenze)
        {
            // A missing folder or a failing listing returns before the purge below, so the known
            // read state stays untouched.
            if (!Directory.Exists(Ordner)) return;
            IEnumerable<string> dateien;
            try { dateien = Directory.GetFiles(Ordner, "*.jsonl", SearchOption.AllDirectories); }
            catch { return; }

            HashSet<string> vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pfad in dateien)
            {
                FileInfo fi;
                try
                {
                    fi = new FileInfo(pfad);
                    // Files not written within the seven days are skipped and, since they are not
                    // added to vorhanden, lose their stored state below.
                    if (fi.LastWriteTimeUtc < grenze) continue;
                }
                catch { continue; }
                vorhanden.Add(pfad);

                Datei stand;
                if (!Dateien.TryGetValue(pfad, out stand))
                {
                    stand = new Datei();
                    Dateien[pfad] = stand;
                }
                // A file shorter than the stored offset is read again from the start.
                if (fi.Length < stand.Offset) stand.Offset = 0; // gekürzt oder ersetzt
                // Unchanged length and write time skip the file without opening it.
                if (fi.Length == stand.Offset && fi.LastWriteTimeUtc == stand.Geaendert) continue;

                try
                {
                    // If reading throws, offset and time stay unchanged, so the next call retries
                    // from the same position.
                    stand.Offset = Lesen(pfad, stand.Offset, grenze);
                    stand.Geaendert = fi.LastWriteTimeUtc;
                }
                catch { }
            }
            // Paths no longer listed or too old are dropped from the read state; their messages
            // stay in Nachrichten until they pass the cutoff.
            List<string> verwaist = new List<string>();
            foreach (string pfad in Dateien.Keys)
            {
                if (!vorhanden.Contains(pfad)) verwaist.Add(pfad);
            }
            foreach (string pfad in verwaist) Dateien.Remove(pfad);
        }

        private static long Lesen(string pfad, long offset, DateTime grenze)
        {
            // Shared read, write and delete access lets other processes keep appending to or
            // replacing the file while it is open.
            using (FileStream fs = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // Bytes are scanned for newlines in 1 MiB chunks; a line spanning chunks collects
                // in zeile until its newline arrives.
                byte[] puffer = new byte[1 << 20];
                MemoryStream zeile = new MemoryStream();
                long pos = offset;
                long zuletzt = offset;
                int n;
                while ((n = fs.Read(puffer, 0, puffer.Length)) > 0)
                {
                    int start = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (puffer[i] != (byte)'\n') continue;
                        zeile.Write(puffer, start, i - start);
                        // GetBuffer hands over the internal array, so only its first Length bytes
                        // belong to the line, hence the explicit length.
                        Zeile(zeile.GetBuffer(), (int)zeile.Length, grenze);
                        zeile.SetLength(0);
                        start = i + 1;
                        // pos is the file position of puffer[0]: with offset 100 and a newline at
                        // i = 9, zuletzt becomes 110.
                        zuletzt = pos + i + 1; // der nächste Lesevorgang beginnt hinter dem Zeilenende
                    }
                    zeile.Write(puffer, start, n - start);
                    pos += n;
                }
                // A trailing line without a newline is not parsed here; its bytes are read again
                // on the next call.
                return zuletzt; // nur bis zum letzten vollständigen Zeilenende
            }
        }

        private static readonly byte[] AssistentMarke = System.Text.Encoding.ASCII.GetBytes(
            "\"type\":\"assistant\"");

        // Bytesuche, damit nicht jede Zeile erst in Text umgewandelt werden muss.
        private static int IndexOf(byte[] heu, int len, byte[] nadel, int start)
        {
            // Plain byte search within the first len bytes; it returns the first match position,
            // or -1, also when the needle is longer than len.
            for (int i = start; i <= len - nadel.Length; i++)
            {
                int j = 0;
                while (j < nadel.Length && heu[i + j] == nadel[j]) j++;
                if (j == nadel.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Picks fields by string search rather than a JSON parser and merges the line's token sum
        /// into Nachrichten.
        /// </summary>
        private static void Zeile(byte[] b, int len, DateTime grenze)
        {
            // Nur Antwortereignisse mit Verbrauch; Vorprüfung ohne Umwandeln in Text.
            if (len < 40 || IndexOf(b, len, AssistentMarke, 0) < 0) return;
            string z = System.Text.Encoding.UTF8.GetString(b, 0, len);

            // LastIndexOf takes the last usage block in the line.
            int u = z.LastIndexOf("\"usage\":{", StringComparison.Ordinal);
            if (u < 0) return;
            int id = z.IndexOf("\"id\":\"msg_", StringComparison.Ordinal);
            // The message id must start with msg_ and appear before the usage block; otherwise the
            // line is ignored.
            if (id < 0 || id > u) return;
            // Adding 6 skips the six characters of the quoted id key, colon and opening quote, so
            // kennung begins with msg_.
            int ende = z.IndexOf('"', id + 6);
            string kennung = z.Substring(id + 6, ende - id - 6);

            // The last timestamp key in the line is used; 13 is the length of the quoted key,
            // colon and opening quote.
            int ts = z.LastIndexOf("\"timestamp\":\"", StringComparison.Ordinal);
            if (ts < 0) return;
            DateTime zeit;
            int tsEnde = z.IndexOf('"', ts + 13);
            // A timestamp with an offset is converted to UTC, and one without an offset is taken
            // as UTC.
            if (!DateTime.TryParse(z.Substring(ts + 13, tsEnde - ts - 13),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out zeit)) return;
            if (zeit < grenze) return;

            // The search for numbers runs from usage up to the iterations key, or over at most 400
            // characters when that key is missing.
            int schluss = z.IndexOf("\"iterations\"", u, StringComparison.Ordinal);
            string abschnitt = z.Substring(u, (schluss > u ? schluss : Math.Min(z.Length, u + 400)) - u);
            long token = 0;
            // Only the first value of each field name counts, so input 10, cache creation 200 and
            // output 50 give 260 even if a name repeats later in the section.
            HashSet<string> gesehen = new HashSet<string>();
            foreach (Match m in Zahl.Matches(abschnitt))
            {
                string was = m.Groups[1].Value;
                if (gesehen.Add(was)) token += long.Parse(m.Groups[2].Value);
            }

            Eintrag alt;
            // Bei mehreren Zeilen derselben Nachricht zählt der größte Wert.
            if (!Nachrichten.TryGetValue(kennung, out alt) || token > alt.Token)
            {
                // The timestamp of the line with the largest sum is kept; a later line with an
                // equal or smaller sum leaves the entry as it is.
                Nachrichten[kennung] = new Eintrag { Zeit = zeit, Token = token };
            }
        }

        /// <summary>
        /// Abbreviates with German number format: 1,234,567 gives "1,2 Mio", 12,345,678 gives "12
        /// Mio", 45,600 gives "46 Tsd", and anything below 1,000 stays a plain number. Rounding
        /// makes 999,500 to 999,999 show as "1000 Tsd".
        /// </summary>
        public static string Kurz(long t)
        {
            CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
            if (t >= 1000000000)
                return (t / 1000000000.0).ToString(t >= 10000000000 ? "0" : "0.0", de) + " Mrd";
            if (t >= 1000000)
                return (t / 1000000.0).ToString(t >= 10000000 ? "0" : "0.0", de) + " Mio";
            if (t >= 1000)
                return (t / 1000.0).ToString("0", de) + " Tsd";
            return t.ToString(de);
        }
    }
}
