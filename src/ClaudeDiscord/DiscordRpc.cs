/*
 * Keeps one client connection to the local Discord IPC pipe and sets or clears the rich-presence
 * activity over it. Verbinden tries pipes 0 to 9, sends the opcode-0 handshake and keeps the first
 * pipe whose reply contains READY. Setzen then sends opcode-1 SET_ACTIVITY frames built as
 * hand-written JSON, with Q quoting every string. Schreiben and Lesen share the pipe field and
 * frame each message as an 8-byte header plus a UTF-8 body. A read that ends early or a write that
 * throws in Setzen closes the pipe, so Verbunden turns false and Verbinden must run again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace ClaudeDiscord
{
    /// <summary>Spricht mit der laufenden Discord-App über den Pipe, den sie selbst öffnet, \\.\pipe\discord-ipc-0 bis -9.</summary>
    public class DiscordRpc
    {
        private readonly string clientId;
        private NamedPipeClientStream pipe;
        /// <summary>
        /// Earliest time for the next connection attempt; MinValue lets the first call try at once.
        /// </summary>
        private DateTime naechsterVersuch = DateTime.MinValue;

        public DiscordRpc(string id) { clientId = id; }

        public bool Verbunden => pipe != null && pipe.IsConnected;

        public void Verbinden()
        {
            // Wenn Discord zu ist, nicht im Sekundentakt neu anklopfen.
            if (DateTime.Now < naechsterVersuch) return;
            // The wait is set before trying, so even a successful connect blocks another attempt
            // for ten seconds; calls in that window return without touching the pipe.
            naechsterVersuch = DateTime.Now.AddSeconds(10);

            Schliessen();
            for (int i = 0; i < 10; i++)
            {
                var kandidat = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut);
                try
                {
                    // Waits at most 250 ms per pipe, so a scan of ten absent pipes costs about 2.5
                    // s.
                    kandidat.Connect(250);
                    pipe = kandidat;
                    Schreiben(0, "{\"v\":1,\"client_id\":" + Q(clientId) + "}");
                    string antwort = Lesen();
                    // A missing reply or one without READY means this pipe did not accept the
                    // client id; Schliessen disposes the candidate and the loop tries the next
                    // number.
                    if (antwort == null || antwort.IndexOf("READY", StringComparison.Ordinal) < 0)
                    {
                        Schliessen();
                        continue;
                    }
                    Sky.Log.Schreiben("Mit Discord verbunden (discord-ipc-" + i + ").");
                    return;
                }
                catch
                {
                    // The candidate may or may not have been stored in pipe yet, so it is disposed
                    // directly and pipe reset to null in both cases.
                    try { kandidat.Dispose(); } catch { }
                    pipe = null;
                }
            }
        }

        /// <summary>type 0 = spielt, 3 = hört zu (so zeigt es Discord bei Spotify).</summary>
        public bool Setzen(string details, string state, long startMs, string bildText,
                           string bild = null, string klein = null, string kleinText = null, long endeMs = 0)
        {
            if (!Verbunden) return false;

            string activity = "";
            if (details != null)
            {
                var sb = new StringBuilder(",\"activity\":{\"type\":").Append(endeMs > 0 ? 3 : 0);
                sb.Append(",\"details\":").Append(Q(details));
                if (!string.IsNullOrEmpty(state)) sb.Append(",\"state\":").Append(Q(state));
                // With endeMs the start is set 18,000,000 ms (five hours) before the end, e.g.
                // endeMs 1,000,000,000,000 gives start 999,982,000,000; startMs is then not used.
                if (endeMs > 0)
                    sb.Append(",\"timestamps\":{\"start\":").Append(endeMs - 18000000L).Append(",\"end\":").Append(endeMs).Append('}');
                else
                    sb.Append(",\"timestamps\":{\"start\":").Append(startMs).Append('}');
                // Without bild the large image falls back to Claude.LogoUrl.
                sb.Append(",\"assets\":{\"large_image\":").Append(Q(bild ?? Claude.LogoUrl)).Append(",\"large_text\":").Append(Q(bildText));
                if (klein != null)
                    sb.Append(",\"small_image\":").Append(Q(klein)).Append(",\"small_text\":").Append(Q(kleinText ?? "Claude"));
                sb.Append('}');
                sb.Append('}');
                activity = sb.ToString();
            }

            // When details is null, activity stays empty and args carries only the pid, so no
            // activity object is sent. The nonce is a fresh GUID on every call.
            string json = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Process.GetCurrentProcess().Id + activity + "},\"nonce\":" + Q(Guid.NewGuid().ToString()) + "}";
            try
            {
                Schreiben(1, json);
                string antwort = Lesen();
                if (antwort != null && antwort.IndexOf("\"evt\":\"ERROR\"", StringComparison.Ordinal) >= 0)
                {
                    Sky.Log.Schreiben("Discord meldet Fehler: " + antwort);
                    return false;
                }
                // Any reply without an ERROR event counts as success; null means the read failed
                // and Genau has already closed the pipe.
                return antwort != null;
            }
            catch (Exception ex)
            {
                Sky.Log.Schreiben("Discord-Verbindung weg: " + ex.Message);
                Schliessen();
                return false;
            }
        }

        private void Schreiben(int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Frame layout: 4-byte opcode, 4-byte body length, then the body, so a 20-byte JSON
            // body yields a 28-byte frame. BitConverter writes in the machine's byte order.
            var rahmen = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(rahmen, 0);
            BitConverter.GetBytes(body.Length).CopyTo(rahmen, 4);
            body.CopyTo(rahmen, 8);
            pipe.Write(rahmen, 0, rahmen.Length);
            pipe.Flush();
        }

        private string Lesen()
        {
            byte[] kopf = Genau(8);
            if (kopf == null) return null;
            int laenge = BitConverter.ToInt32(kopf, 4);
            // A negative length or one above 1 << 20 (1,048,576 bytes) is rejected before the body
            // buffer is allocated.
            if (laenge < 0 || laenge > 1 << 20) return null;
            byte[] body = Genau(laenge);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private byte[] Genau(int n)
        {
            var puffer = new byte[n];
            int gelesen = 0;
            while (gelesen < n)
            {
                // Read may return fewer bytes than asked, so the loop continues until exactly n
                // bytes are in; a result of 0 or less means the pipe ended.
                int r = pipe.Read(puffer, gelesen, n - gelesen);
                if (r <= 0) { Schliessen(); return null; }
                gelesen += r;
            }
            return puffer;
        }

        public void Schliessen()
        {
            try { if (pipe != null) pipe.Dispose(); } catch { }
            pipe = null;
        }

        private static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            // A null string becomes the empty JSON string "".
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
