/*
 * Describes one installable app and derives from its fields every install path, shortcut path,
 * registry key and kernel-object name the installer and updater use. The caller fills the public
 * fields, including optional install hooks; the properties then compute values on each access. The
 * install folder is chosen in this order: InstallOrdnerTest if set, then a user-chosen folder read
 * once from the registry (only when OrtWaehlbar), otherwise the standard folder under local app
 * data. The mutex and stop-event names let a foreground process find and stop the background
 * instance of the same app.
 */
using System;
using System.Collections.Generic;

using Microsoft.Win32;

namespace Sky
{
    /// <summary>
    /// Beschreibt eine App und leitet daraus Pfade, Namen und Registry-Schluessel ab.
    /// </summary>
    public class AppInfo
    {
        public string Id;
        public string Name;
        public string Ordner;
        public string Exe;
        public string Version;
        public string Kurz;
        /// <summary>
        /// Optional hooks run by Installation around install and uninstall; an exception in them is
        /// logged and does not stop the process.
        /// </summary>
        public Action VorInstallieren;
        public Action NachInstallieren;
        public Action BeimDeinstallieren;
        public string SymbolXaml;
        public string[][] Merkmale;
        public string FertigText;
        public Func<Dictionary<string, object>, List<string[]>> StatusZeilen;
        public object StatusTeil;
        public double StatusBreite;
        public double StatusHoehe;
        public Dictionary<string, object> BeispielStatus;
        public Action<object, string> ExtraBild;
        public bool OrtWaehlbar;
        /// <summary>
        /// Cache for the chosen folder; ortGelesen records that the registry was already consulted,
        /// so later reads never touch the registry again.
        /// </summary>
        private string gewaehlterOrdner;
        private bool ortGelesen;
        public string InstallOrdnerTest;

        /// <summary>
        /// For example %LOCALAPPDATA%\fentaLix\ClaudeDiscordStatus with the values from AppDaten.
        /// </summary>
        public string StandardOrdner
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fentaLix", Ordner);
            }
        }

        /// <summary>
        /// The user-chosen folder is kept under this subkey of HKEY_CURRENT_USER, in the value
        /// "Ordner"; Installieren writes it and Deinstallieren removes it.
        /// </summary>
        public string OrtKey
        {
            get { return @"Software\fentaLix\" + Id; }
        }

        public string GewaehlterOrdner
        {
            get
            {
                // Reads at most once; a missing key, missing value or registry error leaves null,
                // and because the flag is already set, no retry follows.
                if (!ortGelesen)
                {
                    ortGelesen = true;
                    try
                    {
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(OrtKey))
                        {
                            if (k != null) gewaehlterOrdner = k.GetValue("Ordner") as string;
                        }
                    }
                    catch { }
                }
                return gewaehlterOrdner;
            }
            set
            {
                // Setting also marks the value as read, so a folder picked in the UI is not
                // overwritten by the stored one.
                gewaehlterOrdner = value;
                ortGelesen = true;
            }
        }

        public bool EigenerOrt
        {
            get
            {
                // Both paths are made absolute and lose trailing backslashes before a
                // case-insensitive compare, so a folder that names the standard folder with
                // different case or a trailing slash still counts as the standard folder.
                if (!string.IsNullOrEmpty(GewaehlterOrdner))
                {
                    string gewaehlt = System.IO.Path.GetFullPath(GewaehlterOrdner).TrimEnd('\\');
                    return !string.Equals(gewaehlt, System.IO.Path.GetFullPath(StandardOrdner).TrimEnd('\\'),
                                          StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        public string InstallOrdner
        {
            get
            {
                // A non-null test override wins even when OrtWaehlbar is false; an empty chosen
                // folder falls back to the standard folder.
                string ordner = InstallOrdnerTest;
                if (ordner == null)
                {
                    if (!OrtWaehlbar || string.IsNullOrEmpty(GewaehlterOrdner)) return StandardOrdner;
                    ordner = GewaehlterOrdner;
                }
                return ordner;
            }
        }

        public string InstallExe
        {
            get { return System.IO.Path.Combine(InstallOrdner, Exe); }
        }

        public string EigeneExe
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        public bool LaeuftInstalliert
        {
            get
            {
                // True when this process was started from the installed exe, compared as absolute
                // paths and ignoring case.
                return string.Equals(System.IO.Path.GetFullPath(EigeneExe), System.IO.Path.GetFullPath(InstallExe),
                                     StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IstInstalliert
        {
            get { return System.IO.File.Exists(InstallExe); }
        }

        public string MutexName
        {
            // The background process holds a mutex with this name; Status.HintergrundLaeuft treats
            // its existence as proof that the process is running. The Local prefix limits it to
            // the current session.
            get { return @"Local\fentaLix-" + Id + "-hintergrund"; }
        }

        public string StopName
        {
            // Named event that Installation.HintergrundBeenden sets to ask the background process
            // to exit on its own.
            get { return @"Local\fentaLix-" + Id + "-stop"; }
        }

        public string RunName
        {
            // Value name in the per-user Run key; Autostart and AutostartSetzen use it to find the
            // entry.
            get { return "fentaLix " + Name; }
        }

        public string UninstallKey
        {
            get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\fentaLix." + Id; }
        }

        public string StartmenueLnk
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), "fentaLix", Name + ".lnk");
            }
        }

        public string DeinstallLnk
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), "fentaLix", Name + " deinstallieren.lnk");
            }
        }

        public string DeinstallExe
        {
            // Temporary copy of the program used for uninstalling, so that the program folder no
            // longer contains a running exe.
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fentaLix-" + Ordner + "-Deinstallation.exe"); }
        }

        /// <summary>
        /// An environment variable can replace the update server base; it must end with a slash,
        /// because file names are appended directly.
        /// </summary>
        public string UpdateBasis = Environment.GetEnvironmentVariable("FENTALIX_UPDATE_BASIS") ?? "https://fentalix.example/apps/downloads/";
        public string Herausgeber = "fentaLix";
        public string Akzent = "#00FF88";
    }
}
