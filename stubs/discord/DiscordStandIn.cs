// Schlichter Stand-in für den IPC-Endpunkt der Discord-App (die App selbst gibt es hier nicht). Er lauscht
// wie Discord auf der Pipe discord-ipc-0 (unter Mono das Socket $TMPDIR/CoreFxPipe_discord-ipc-0), nimmt
// einen Client nach dem anderen an und spricht deren Rahmen: 4 Byte Opcode, 4 Byte Länge, dann so viele
// Bytes UTF-8-JSON, Zahlen little-endian. Opcode 0 (Handshake) beantwortet er mit READY, Opcode 1
// (SET_ACTIVITY) mit der übernommenen Aktivität oder, wie Discord, mit ERROR, wenn details oder state
// kürzer als 2 oder länger als 128 Zeichen ist. Jede übernommene Aktivität schreibt er als eine Zeile.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DiscordStandIn
{
    public class Discord : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly TextWriter Ausgabe;
        NamedPipeServerStream Pipe;
        volatile bool Ende;

        /// <summary>Die Aktivität, die das Profil gerade zeigt; null, wenn keine.</summary>
        public volatile Dictionary<string, object> Aktivitaet;

        public Discord(TextWriter ausgabe)
        {
            Ausgabe = ausgabe;
            new Thread(Schleife) { IsBackground = true }.Start();
        }

        void Schleife()
        {
            while (!Ende)
            {
                try
                {
                    using (Pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
                    {
                        Pipe.WaitForConnection();
                        Sitzung();
                    }
                }
                catch (Exception e) { if (!Ende) Ausgabe.WriteLine("Pipe: " + e.Message); }
            }
        }

        void Sitzung()
        {
            for (;;)
            {
                byte[] kopf = Lesen(8);
                if (kopf == null) return;
                byte[] text = Lesen(BitConverter.ToInt32(kopf, 4));
                if (text == null) return;
                var anfrage = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text));
                int op = BitConverter.ToInt32(kopf, 0);
                // Only opcodes 0 and 1 get an answer here. Any other opcode ends the session
                // without a reply, including a ping (opcode 3), which Discord answers with a pong
                // (opcode 4).
                if (op == 0)
                {
                    Ausgabe.WriteLine("Handshake von " + anfrage["client_id"]);
                    Schreiben(new Dictionary<string, object>
                    {
                        { "cmd", "DISPATCH" }, { "evt", "READY" }, { "nonce", null },
                        { "data", new Dictionary<string, object> { { "v", 1 }, { "user", new Dictionary<string, object> { { "id", "1" }, { "username", "stand-in" } } } } }
                    });
                }
                else if (op == 1) Schreiben(Setzen(anfrage));
                else return;
            }
        }

        Dictionary<string, object> Setzen(Dictionary<string, object> anfrage)
        {
            var antwort = new Dictionary<string, object> { { "cmd", anfrage["cmd"] }, { "nonce", anfrage["nonce"] } };
            object a;
            var args = (Dictionary<string, object>)anfrage["args"];
            var aktivitaet = args.TryGetValue("activity", out a) ? a as Dictionary<string, object> : null;
            string fehler = aktivitaet == null ? null : Laenge(aktivitaet, "details") ?? Laenge(aktivitaet, "state");
            if (fehler != null)
            {
                Ausgabe.WriteLine("ERROR: " + fehler);
                antwort["evt"] = "ERROR";
                antwort["data"] = new Dictionary<string, object> { { "code", 4000 }, { "message", fehler } };
                return antwort;
            }
            Aktivitaet = aktivitaet;
            Ausgabe.WriteLine(aktivitaet == null ? "leer" : Zeile(aktivitaet));
            antwort["evt"] = null;
            antwort["data"] = aktivitaet;
            return antwort;
        }

        static string Laenge(Dictionary<string, object> aktivitaet, string feld)
        {
            object w;
            if (!aktivitaet.TryGetValue(feld, out w)) return null;
            int n = (w as string ?? "").Length;
            return n < 2 || n > 128 ? "activity." + feld + " length must be between 2 and 128" : null;
        }

        static string Zeile(Dictionary<string, object> a)
        {
            var bilder = a.ContainsKey("assets") ? (Dictionary<string, object>)a["assets"] : new Dictionary<string, object>();
            var zeiten = a.ContainsKey("timestamps") ? (Dictionary<string, object>)a["timestamps"] : new Dictionary<string, object>();
            return "Typ " + a["type"] + (Convert.ToInt32(a["type"]) == 3 ? " (schaut zu)" : " (spielt)")
                + " | " + a["details"] + " | " + (a.ContainsKey("state") ? a["state"] : "")
                + " | groß: " + (bilder.ContainsKey("large_text") ? bilder["large_text"] : "")
                + " | klein: " + (bilder.ContainsKey("small_text") ? bilder["small_text"] : "")
                + " | von " + Zeit(zeiten, "start") + " bis " + Zeit(zeiten, "end");
        }

        static string Zeit(Dictionary<string, object> zeiten, string feld)
        {
            return zeiten.ContainsKey(feld)
                ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(zeiten[feld])).ToLocalTime().ToString("HH:mm:ss") : "–";
        }

        byte[] Lesen(int n)
        {
            var puffer = new byte[n];
            for (int gelesen = 0; gelesen < n; )
            {
                int r = Pipe.Read(puffer, gelesen, n - gelesen);
                if (r <= 0) return null;
                gelesen += r;
            }
            return puffer;
        }

        void Schreiben(Dictionary<string, object> nachricht)
        {
            byte[] text = Encoding.UTF8.GetBytes(Json.Serialize(nachricht));
            var rahmen = new byte[8 + text.Length];
            BitConverter.GetBytes(1).CopyTo(rahmen, 0);
            BitConverter.GetBytes(text.Length).CopyTo(rahmen, 4);
            text.CopyTo(rahmen, 8);
            Pipe.Write(rahmen, 0, rahmen.Length);
            Pipe.Flush();
        }

        public void Dispose()
        {
            Ende = true;
            try { if (Pipe != null) Pipe.Dispose(); } catch { }
        }

        static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            using (new Discord(Console.Out))
            {
                Console.WriteLine("Discord-Stand-in lauscht auf discord-ipc-0. Ende mit Strg+C.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
