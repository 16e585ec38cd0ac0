/*
 * Exercises the update job against UpdateServer.Server on a free loopback port, which serves
 * releases from a fresh folder for each test. Each test builds the app with its update base URL
 * pointing at that server and copies the program's own assembly to the install path. Releases are
 * compiled on the fly with a given informational version, and files are compared by SHA-256. The
 * main path runs from Pruefen reading latest.json, through Laden downloading to a .neu file and
 * Austauschen swapping it in while keeping the old file as .alt, to Aufraeumen removing both
 * leftovers. Bad checksums, wrong signatures, foreign app ids and the feedback call are tested
 * too.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Sky;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Der Update-Job über den Update-Server-Stand-in auf 127.0.0.1.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, so releases made by one test are never served to
        /// another.
        /// </summary>
        readonly string Releases = Hilfe.Ordner();
        readonly UpdateServer.Server Server;
        readonly AppInfo A;

        public UpdateTests()
        {
            int port = FreierPort();
            Server = new UpdateServer.Server(port, Releases);
            A = MitBasis("http://127.0.0.1:" + port + "/apps/downloads/");
            File.Copy(typeof(ClaudeDiscord.Programm).Assembly.Location, A.InstallExe);
        }

        public void Dispose() { Server.Dispose(); }

        static int FreierPort()
        {
            // Port 0 lets the system choose an unused port, which is read and then released for
            // the server to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Die App, wie Main sie erzeugt, mit FENTALIX_UPDATE_BASIS auf basis.</summary>
        static AppInfo MitBasis(string basis)
        {
            // Set only while Hilfe.App builds the app and cleared in finally, so the variable does
            // not carry over into other tests.
            Environment.SetEnvironmentVariable("FENTALIX_UPDATE_BASIS", basis);
            try { return Hilfe.App(); }
            finally { Environment.SetEnvironmentVariable("FENTALIX_UPDATE_BASIS", null); }
        }

        /// <summary>Eine kleine Programmdatei mit dieser Produktversion, als Release im Ordner.</summary>
        static string Release(string ordner, string version)
        {
            string exe = Path.Combine(ordner, "ClaudeDiscordStatus.exe");
            var p = new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
            // The version goes into AssemblyInformationalVersion, which the release carries as its
            // product version; Main is empty because the file is never run.
            CompilerResults r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(p,
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")] class P { static void Main() { } }");
            Assert.Empty(r.Errors);
            return exe;
        }

        static string Sha(string datei)
        {
            using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(File.ReadAllBytes(datei)));
        }

        [Fact]
        public void NeueVersionWirdGefundenGeladenGeprueftUndGetauscht()
        {
            string neu = Release(Releases, "1.3.0");
            string alt = Sha(A.InstallExe);
            // Records the install as 1.2.0 in the uninstall key, so the 1.3.0 release counts as
            // newer.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(A.UninstallKey)) k.SetValue("DisplayVersion", "1.2.0");

            UpdateInfo u = Updater.Pruefen(A);
            Assert.Equal("1.3.0", u.Version);
            string datei = Updater.Laden(A, u);
            Assert.Equal(A.InstallExe + ".neu", datei);
            Updater.Austauschen(A, datei);

            Assert.Equal(Sha(neu), Sha(A.InstallExe));
            Assert.Equal(alt, Sha(A.InstallExe + ".alt"));
            Assert.False(File.Exists(datei));
            // Austauschen also writes the new version into DisplayVersion.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(A.UninstallKey)) Assert.Equal("1.3.0", k.GetValue("DisplayVersion"));

            // A leftover .neu file is planted so Aufraeumen can be seen removing it together with
            // .alt.
            File.WriteAllText(A.InstallExe + ".neu", "Rest");
            Updater.Aufraeumen(A);
            Assert.False(File.Exists(A.InstallExe + ".alt"));
            Assert.False(File.Exists(A.InstallExe + ".neu"));
            Registry.CurrentUser.DeleteSubKeyTree(A.UninstallKey);
        }

        [Fact]
        public void GleicheVersionIstKeinUpdate()
        {
            Release(Releases, "1.2.0");
            // The release carries the same version as the install, so Pruefen returns null.
            Assert.Null(Updater.Pruefen(A));
        }

        [Fact]
        public void BeschaedigteDateiWirdGeloeschtUndAbgelehnt()
        {
            string neu = Release(Releases, "1.3.0");
            UpdateInfo u = Updater.Pruefen(A);
            // Die Datei ändert sich nach latest.json: Größe und Prüfsumme passen nicht mehr.
            File.AppendAllText(neu, "x");

            Exception e = Assert.ThrowsAny<Exception>(() => Updater.Laden(A, u));
            Assert.Contains("Pruefsumme", e.Message);
            // The rejected download leaves no .neu file behind.
            Assert.False(File.Exists(A.InstallExe + ".neu"));
        }

        [Fact]
        public void FalscheUnterschriftUndFremdeAppWerdenAbgelehnt()
        {
            byte[] fremd = Encoding.UTF8.GetBytes("{\"id\":\"andere-app\",\"version\":\"9.0.0\",\"datei\":\"X.exe\",\"groesse\":1,\"sha256\":\"00\"}");
            byte[] echt = Encoding.UTF8.GetBytes("{\"id\":\"claudediscord\",\"version\":\"9.0.0\",\"datei\":\"X.exe\",\"groesse\":1,\"sha256\":\"00\"}");
            byte[] veraendert = Encoding.UTF8.GetBytes("{\"id\":\"claudediscord\",\"version\":\"9.0.1\",\"datei\":\"X.exe\",\"groesse\":1,\"sha256\":\"00\"}");

            // The first info is signed correctly but names another app id. The second carries the
            // signature of bytes that differ only in the version, so only the signature check can
            // reject it.
            Assert.Contains("anderen Programm", Abgelehnt(fremd, UpdateServer.Server.Unterschreiben(fremd)));
            Assert.Contains("Unterschrift", Abgelehnt(veraendert, UpdateServer.Server.Unterschreiben(echt)));
        }

        /// <summary>Liefert latest.json und latest.sig so, wie sie übergeben werden, und gibt Pruefens Fehler zurück.</summary>
        static string Abgelehnt(byte[] info, byte[] sig)
        {
            int port = FreierPort();
            var antworten = new Dictionary<string, byte[]>
            {
                { "/apps/downloads/claudediscord/latest.json", info }, { "/apps/downloads/claudediscord/latest.sig", sig }
            };
            using (var h = new HttpListener())
            {
                h.Prefixes.Add("http://127.0.0.1:" + port + "/");
                h.Start();
                // Answers each request from the map by path; the loop ends when GetContext throws
                // after the listener is disposed, and the empty catch absorbs that.
                new Thread(delegate()
                {
                    try
                    {
                        for (;;)
                        {
                            HttpListenerContext k = h.GetContext();
                            byte[] b = antworten[k.Request.Url.AbsolutePath];
                            k.Response.OutputStream.Write(b, 0, b.Length);
                            k.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                return Assert.ThrowsAny<Exception>(() => Updater.Pruefen(MitBasis("http://127.0.0.1:" + port + "/apps/downloads/"))).Message;
            }
        }

        [Fact]
        public void RueckmeldungErreichtDenServerOderGibtFalse()
        {
            // The text arrives trimmed, as the logged line shows, and the server appends the
            // feedback to feedback.log in the releases folder.
            Assert.True(Updater.Rueckmeldung(A, "kaputt", " zeigt nichts "));
            Assert.Contains("\"reason\":\"kaputt\",\"text\":\"zeigt nichts\"", File.ReadAllText(Path.Combine(Releases, "feedback.log")));

            // Nothing listens on a freshly picked free port, so Rueckmeldung returns false instead
            // of throwing.
            Assert.False(Updater.Rueckmeldung(MitBasis("http://127.0.0.1:" + FreierPort() + "/apps/downloads/"), "kaputt", ""));
        }
    }
}
