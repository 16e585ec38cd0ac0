/*
 * Tests Installation.Installieren and Deinstallieren against the install folder and the HKCU keys
 * for autostart (Run), the uninstall entry and OrtKey, and also tests how Log trims its file.
 * Installiert fakes an installed app: it writes four files, turns on autostart and creates the
 * uninstall key, and its BeimDeinstallieren callback sets entfernt[0]. After each uninstall,
 * RegistryLeer checks that all three registry traces are gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Sky;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>Was Installations- und Entfernen-Fenster ausführen: Installation.Installieren und Deinstallieren, und das Protokoll.</summary>
    public class EntfernenTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static AppInfo Installiert(string ordner, bool[] entfernt)
        {
            AppInfo a = Hilfe.App(ordner);
            // The flag lives in an array, so the delegate can set a value that the test reads
            // after Deinstallieren.
            a.BeimDeinstallieren = delegate { entfernt[0] = true; };
            Directory.CreateDirectory(ordner);
            foreach (string d in new[] { a.Exe, "protokoll.log", "einstellungen.json", "status.json" })
                File.WriteAllText(Path.Combine(ordner, d), "x");
            Installation.AutostartSetzen(a, true);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.UninstallKey)) k.SetValue("DisplayName", a.Name);
            return a;
        }

        static void RegistryLeer(AppInfo a)
        {
            Assert.False(Installation.Autostart(a));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(k.GetValue(a.RunName));
            Assert.Null(Registry.CurrentUser.OpenSubKey(a.UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(a.OrtKey));
        }

        [Fact]
        public void InstallierenRichtetAllesEin()
        {
            AppInfo a = Hilfe.App();
            var schritte = new List<int>();
            bool eingerichtet = false;
            a.NachInstallieren = delegate { eingerichtet = true; };

            // Am Ende startet InstallExe --hintergrund: eine Kopie des Testprogramms, die darauf gleich endet.
            Installation.Installieren(a, true, (nr, text) => schritte.Add(nr));

            // Installieren has to report steps 0 to 4 once each, in this order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, schritte);
            // The installed exe has to be a byte-for-byte copy of the running one.
            Assert.Equal(File.ReadAllBytes(a.EigeneExe), File.ReadAllBytes(a.InstallExe));
            Assert.True(Installation.Autostart(a));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(a.UninstallKey))
            {
                Assert.Equal(a.Version, k.GetValue("DisplayVersion"));
                Assert.Equal("\"" + a.InstallExe + "\" --deinstallieren", k.GetValue("UninstallString"));
            }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(a.OrtKey)) Assert.Equal(a.InstallOrdner, k.GetValue("Ordner"));
            Assert.Contains("installiert.", File.ReadAllText(Path.Combine(a.InstallOrdner, "protokoll.log")));
            Assert.True(eingerichtet);

            Installation.Deinstallieren(a);
            RegistryLeer(a);
        }

        [Fact]
        public void StandardortGehtGanz()
        {
            string firma = Path.Combine(Hilfe.Ordner(), "fentaLix");
            var entfernt = new bool[1];
            // The install folder sits one level below its own parent folder, as at the standard
            // location.
            AppInfo a = Installiert(Path.Combine(firma, "ClaudeDiscordStatus"), entfernt);
            // A file the program never wrote still goes, because the standard location is removed
            // as a whole.
            File.WriteAllText(Path.Combine(a.InstallOrdner, "eigenes.txt"), "x");
            Assert.True(Installation.Autostart(a));

            Installation.Deinstallieren(a);

            Assert.False(Directory.Exists(a.InstallOrdner));
            // Der leere Firmenordner geht mit.
            Assert.False(Directory.Exists(firma));
            Assert.True(entfernt[0]);
            RegistryLeer(a);
        }

        [Fact]
        public void EigenerOrtVerliertNurDieProgrammdateien()
        {
            string ordner = Hilfe.Ordner();
            var entfernt = new bool[1];
            AppInfo a = Installiert(ordner, entfernt);
            // Recording the folder under OrtKey marks it as a chosen location, which EigenerOrt
            // reports as true.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.OrtKey)) k.SetValue("Ordner", ordner);
            File.WriteAllText(Path.Combine(ordner, "fremd.txt"), "bleibt");
            // The .alt copy of the exe counts as a program file as well, so fremd.txt is the only
            // entry left.
            File.WriteAllText(Path.Combine(ordner, a.Exe + ".alt"), "x");
            Assert.True(a.EigenerOrt);

            Installation.Deinstallieren(a);

            Assert.Equal(new[] { "fremd.txt" }, Directory.GetFileSystemEntries(ordner).Select(Path.GetFileName));
            Assert.True(entfernt[0]);
            RegistryLeer(a);
        }

        [Fact]
        public void ProtokollBehaeltUeber100KBDieLetzten300Zeilen()
        {
            string datei = Path.Combine(Hilfe.Ordner(), "protokoll.log");
            string alt = Log.Datei;
            // Log.Datei is static, so the finally block restores it to keep other tests writing to
            // the original log.
            Log.Datei = datei;
            try
            {
                // Jede Zeile ist 256 Bytes lang (Zeit, zwei Leerzeichen, Text, Zeilenende): 400 sind genau 100 KB.
                for (int i = 1; i <= 400; i++) Log.Schreiben(("Zeile " + i).PadRight(234, '.'));
                Assert.Equal(400, File.ReadAllLines(datei).Length);

                Log.Schreiben("Zeile 401".PadRight(234, '.'));

                string[] zeilen = File.ReadAllLines(datei);
                Assert.Equal(300, zeilen.Length);
                Assert.Contains("  Zeile 102.", zeilen[0]);
                Assert.Contains("  Zeile 401.", zeilen[299]);
            }
            finally { Log.Datei = alt; }
        }
    }
}
