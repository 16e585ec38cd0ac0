// Stand-in für den Download-Server des Herstellers, den der Updater fragt. Nur für Versuche und Tests
// auf diesem Rechner: lauscht auf 127.0.0.1 und rechnet alles aus den Dateien eines Release-Ordners.
//   GET  /apps/downloads/{id}/latest.json   neueste .exe im Ordner: id, version, datei, groesse, sha256
//   GET  /apps/downloads/{id}/latest.sig    Base64 der RSA-Unterschrift (SHA-256) über genau diese Bytes
//   GET  /apps/downloads/{id}/{datei}       die Datei
//   POST /apps/downloads/feedback.php       hängt den JSON-Text als Zeile an feedback.log an
// Unterschrieben wird mit privater-schluessel.xml, dem eigenen Schlüssel dieses Stand-ins; seine
// öffentliche Hälfte ist die Ressource JalraNix des Programms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    public class Server : IDisposable
    {
        const string Basis = "/apps/downloads/";
        readonly HttpListener Hoerer = new HttpListener();
        readonly string Ordner;

        public Server(int port, string ordner)
        {
            Ordner = Path.GetFullPath(ordner);
            Hoerer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Hoerer.Start();
            new Thread(Schleife) { IsBackground = true }.Start();
        }

        void Schleife()
        {
            while (Hoerer.IsListening)
            {
                HttpListenerContext k;
                try { k = Hoerer.GetContext(); }
                catch { return; }
                try { Beantworten(k); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); k.Response.StatusCode = 500; }
                try { k.Response.Close(); } catch { }
            }
        }

        void Beantworten(HttpListenerContext k)
        {
            string pfad = k.Request.Url.AbsolutePath;
            byte[] antwort = null;
            if (pfad.StartsWith(Basis, StringComparison.Ordinal))
            {
                string[] teile = pfad.Substring(Basis.Length).Split('/');
                if (k.Request.HttpMethod == "POST" && teile.Length == 1 && teile[0] == "feedback.php")
                {
                    string text;
                    using (var r = new StreamReader(k.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                    File.AppendAllText(Path.Combine(Ordner, "feedback.log"), text.Replace("\r", "").Replace("\n", " ") + "\n");
                    antwort = new byte[0];
                }
                else if (k.Request.HttpMethod == "GET" && teile.Length == 2 && teile[0].Length > 0)
                    antwort = Datei(teile[0], teile[1]);
            }
            Console.WriteLine(k.Request.HttpMethod + " " + pfad + " -> " + (antwort == null ? 404 : 200));
            if (antwort == null) { k.Response.StatusCode = 404; return; }
            k.Response.ContentLength64 = antwort.Length;
            k.Response.OutputStream.Write(antwort, 0, antwort.Length);
        }

        byte[] Datei(string id, string name)
        {
            if (name == "latest.json") return Neueste(id);
            if (name == "latest.sig")
            {
                byte[] info = Neueste(id);
                return info == null ? null : Unterschreiben(info);
            }
            string datei = Path.Combine(Ordner, name);
            return name.IndexOfAny(new[] { '\\', '/' }) < 0 && File.Exists(datei) ? File.ReadAllBytes(datei) : null;
        }

        /// <summary>Base64 der Unterschrift über genau diese Bytes, mit dem Schlüssel dieses Stand-ins.</summary>
        public static byte[] Unterschreiben(byte[] info)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "privater-schluessel.xml")));
                return Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(info, CryptoConfig.MapNameToOID("SHA256"))));
            }
        }

        /// <summary>latest.json für die zuletzt geschriebene .exe im Ordner, null ohne eine.</summary>
        byte[] Neueste(string id)
        {
            FileInfo exe = new DirectoryInfo(Ordner).GetFiles("*.exe").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (exe == null) return null;
            string sha;
            using (var h = SHA256.Create())
            using (var s = exe.OpenRead())
                sha = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            var info = new Dictionary<string, object>
            {
                { "id", id },
                { "version", FileVersionInfo.GetVersionInfo(exe.FullName).ProductVersion },
                { "datei", exe.Name },
                { "groesse", exe.Length },
                { "sha256", sha }
            };
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(info));
        }

        public void Dispose() { Hoerer.Close(); }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Aufruf: mono UpdateServer.exe PORT RELEASE-ORDNER");
                return 2;
            }
            using (new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Update-Server: http://127.0.0.1:" + args[0] + Basis + " aus " + Path.GetFullPath(args[1]));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
