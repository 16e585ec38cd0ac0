/*
 * Drives the installer window: one WPF window is parsed from an embedded XAML resource, with the
 * app's accent colour, symbol and texts spliced in, and its pages (start, progress, finished,
 * status, remove) are switched so only one shows at a time. Starten holds a named mutex so only
 * one window per app is open, then picks the first page from the mode once the window has loaded.
 * Install, removal, update and start/stop run on background threads and post their results back
 * through the window's dispatcher. In status mode a one-second timer re-reads the state and
 * redraws only what changed. Bilder and IconSchreiben reuse the same window offscreen to write
 * page screenshots and the app icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using IOPath = System.IO.Path;
using Path = System.Windows.Shapes.Path;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace Sky
{
    // Der Installer-Fensterempfang (Start, Fortschritt, Fertig, Status).
    public class Oberflaeche
    {
        /// <summary>
        /// Every method reads the app data in A, and W must exist before E or B is called, so Bauen
        /// always runs first. Modus is compared with "entfernen", "status" and "bild"; any other
        /// value leads to the start page.
        /// </summary>
        readonly AppInfo A;
        Window W;
        string Modus;

        /// <summary>
        /// Gefunden and UpdateZustand form the update row's state: "" → "pruefe" → "aktuell" or
        /// "gefunden" → "lade", with "fehler" plus UpdateMeldung set from Hintergrund; they are
        /// written only inside dispatcher callbacks or UI handlers.
        /// </summary>
        UpdateInfo Gefunden;
        string UpdateZustand = "";
        string UpdateMeldung;

        /// <summary>
        /// Key of the status rows drawn last; StatusAnzeigen compares against it to skip rebuilding
        /// unchanged rows.
        /// </summary>
        string LetzteZeilen;

        // Die Schritte der Installation.
        static readonly string[] SchrittNamen = { "Vorbereiten", "Kopieren", "Einrichten", "Starten" };

        /// <summary>
        /// Private, so instances come only from Starten, Bilder and IconSchreiben.
        /// </summary>
        Oberflaeche(AppInfo a) { A = a; }

        /// <summary>
        /// Win32 calls Starten uses to bring an already open window of the same app to the front.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        // --- Einstieg ---------------------------------------------------------

        public static int Starten(AppInfo a, string modus)
        {
            // The mutex name contains the app Id, so each app gets its own single-window lock; the
            // Local prefix limits it to the current session.
            using (var mutex = new Mutex(false, "Local\\fentaLix-" + a.Id + "-fenster"))
            {
                bool bekommen;
                // Remove mode waits up to 6 seconds for another window to let go, all other modes
                // give up at once; an abandoned mutex still passes ownership to this thread, so it
                // counts as obtained.
                try { bekommen = mutex.WaitOne(modus == "entfernen" ? 6000 : 0); }
                catch (AbandonedMutexException) { bekommen = true; }
                // Second instance: it looks the window up by title, so this only finds it when the
                // window's title equals a.Name, then exits with 0.
                if (!bekommen)
                {
                    IntPtr fenster = FindWindow(null, a.Name);
                    if (fenster != IntPtr.Zero) { ShowWindow(fenster, 9); SetForegroundWindow(fenster); } // SW_RESTORE
                    return 0;
                }
                try
                {
                    // With OnMainWindowClose, app.Run returns as soon as W is closed.
                    var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    var o = new Oberflaeche(a);
                    // Bauen only wires handlers, so setting Modus afterwards is enough; Anfang
                    // reads it on Loaded.
                    o.Bauen();
                    o.Modus = modus;
                    o.W.Loaded += (s, e) => o.Anfang();
                    // Blocks until the window closes; the finally then releases the mutex on the
                    // same thread that acquired it.
                    app.Run(o.W);
                }
                finally { mutex.ReleaseMutex(); }
            }
            // Der Deinstaller startet erst jetzt, nachdem der Mutex frei ist.
            if (DeinstallerDanach) Installation.DeinstallerStarten(a);
            // Every path, including the second-instance case, reports 0.
            return 0;
        }
        /// <summary>
        /// Set by the remove button when the app is running installed; read only after the window
        /// has closed and the mutex is released.
        /// </summary>
        static bool DeinstallerDanach;

        // Rendert alle Seiten der App als Bilder in einen Ordner.
        public static int Bilder(AppInfo a, string ordner)
        {
            // The folder is created if missing; existing PNGs with the same page names are
            // overwritten.
            Directory.CreateDirectory(ordner);
            // Die Bilder zeigen den Fensterinhalt, in 1,5-facher Auflösung gerendert.
            string[] seiten = { "start", "start-installiert", "laeuft", "fertig", "status", "entfernen", "fehler" };
            // A fresh instance per page keeps state such as Fehler's red colours from leaking into
            // the next picture.
            foreach (string seite in seiten)
            {
                var o = new Oberflaeche(a);
                o.Bauen();
                // "bild" turns off the animations in Seite, Schritt and Fertig, so the rendered
                // frame shows the end state instead of opacity 0.
                o.Modus = "bild";
                o.Beispiel(seite);
                // The content is detached from the never-shown window so it can be measured,
                // arranged and rendered on its own at the window's width and height.
                FrameworkElement inhalt = (FrameworkElement)o.W.Content;
                o.W.Content = null;
                inhalt.Measure(new Size(o.W.Width, o.W.Height));
                inhalt.Arrange(new Rect(0, 0, o.W.Width, o.W.Height));
                inhalt.UpdateLayout();
                // 144 DPI is 1.5 × 96, so the logical size stays the same while pixels grow: a 400
                // × 300 window gives a 600 × 450 PNG.
                var px = new RenderTargetBitmap((int)(o.W.Width * 1.5), (int)(o.W.Height * 1.5),
                    144, 144, PixelFormats.Pbgra32);
                px.Render(inhalt);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(px));
                using (var f = File.Create(IOPath.Combine(ordner, seite + ".png"))) enc.Save(f);
            }
            // Optional hook that gets the window's resources to write further pictures into the
            // same folder.
            if (a.ExtraBild != null)
            {
                var o = new Oberflaeche(a);
                o.Bauen();
                a.ExtraBild(o.W.Resources, ordner);
            }
            return 0;
        }

        // Schreibt das Symbol als .ico in mehreren Größen und die größte zusätzlich als .png.
        public static int IconSchreiben(AppInfo a, string pfad)
        {
            var o = new Oberflaeche(a);
            o.Bauen();
            var bilder = new List<byte[]>();
            // Ascending order matters: the last entry, 256, is also written as the separate PNG.
            int[] groessen = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };
            foreach (int g in groessen)
            {
                // The Symbol template is laid out at 112 × 112 and the Viewbox scales it to g
                // pixels.
                var symbol = new ContentControl { Template = (ControlTemplate)o.W.Resources["Symbol"], Width = 112, Height = 112 };
                var box = new Viewbox { Child = symbol, Width = g, Height = g };
                box.Measure(new Size(g, g));
                box.Arrange(new Rect(0, 0, g, g));
                box.UpdateLayout();
                // At 96 DPI one logical unit is one pixel, so each bitmap is exactly g × g.
                var px = new RenderTargetBitmap(g, g, 96, 96, PixelFormats.Pbgra32);
                px.Render(box);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(px));
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    bilder.Add(ms.ToArray());
                }
            }
            // ICO layout: a 6-byte header, one 16-byte directory entry per image, then the PNG
            // data of all images in the same order.
            using (var w = new BinaryWriter(File.Create(pfad)))
            {
                // Kopf: reserviert, Typ Icon, Anzahl der Bilder.
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)bilder.Count);
                // Data starts right after header and directory: with nine sizes, 6 + 16 × 9 = 150.
                int versatz = 6 + 16 * bilder.Count;
                for (int n = 0; n < bilder.Count; n++)
                {
                    int seite = groessen[n];
                    // Width and height are single bytes, so 256 is stored as 0.
                    w.Write((byte)(seite >= 256 ? 0 : seite));
                    w.Write((byte)(seite >= 256 ? 0 : seite));
                    // Colour count and reserved byte, both 0.
                    w.Write((byte)0);
                    w.Write((byte)0);
                    // One colour plane, 32 bits per pixel.
                    w.Write((short)1);
                    w.Write((short)32);
                    // Each entry ends with the image's byte length and its absolute offset.
                    w.Write(bilder[n].Length);
                    w.Write(versatz);
                    // Example: first image at 150 with 800 bytes, so the second starts at 950.
                    versatz += bilder[n].Length;
                }
                foreach (byte[] b in bilder) w.Write(b);
            }
            // The last list entry is the 256-pixel image.
            File.WriteAllBytes(IOPath.ChangeExtension(pfad, ".png"), bilder[bilder.Count - 1]);
            return 0;
        }

        /// <summary>
        /// Reads a whole embedded text resource; the name has to exist, as the stream goes straight
        /// into the reader.
        /// </summary>
        static string Ressource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>
        /// XML-escapes values before they are spliced into XAML text; null becomes an empty string.
        /// </summary>
        static string Esc(string s) { return SecurityElement.Escape(s ?? ""); }

        /// <summary>
        /// Looks up an x:Name in the window; a missing name or wrong type gives null, and the
        /// callers' next member access then throws.
        /// </summary>
        T E<T>(string name) where T : class { return W.FindName(name) as T; }
        /// <summary>
        /// Resource lookup in the window, cast to Brush.
        /// </summary>
        Brush B(string key) { return (Brush)W.Resources[key]; }

        // --- Fenster aufbauen -------------------------------------------------

        void Bauen()
        {
            // Expects a hex colour such as "#3fa9f5"; it becomes "3FA9F5", and the placeholders
            // get alpha prefixes 80, 1A, 10 and 00, e.g. "#803FA9F5".
            string akz = A.Akzent.TrimStart('#').ToUpperInvariant();
            // SymbolXaml is inserted unescaped as raw XAML, while name, version and short text are
            // escaped.
            string xaml = Ressource("SkyFenster")
                .Replace("%SYMBOL%", A.SymbolXaml ?? "")
                .Replace("%ACC50%", "#80" + akz).Replace("%ACC10%", "#1A" + akz)
                .Replace("%ACC06%", "#10" + akz).Replace("%ACC00%", "#00" + akz)
                .Replace("%ACC%", "#" + akz)
                .Replace("%NAME%", Esc(A.Name)).Replace("%VERSION%", Esc(A.Version)).Replace("%KURZ%", Esc(A.Kurz));
            // The resource's root element must be a Window or the cast throws.
            W = (Window)XamlReader.Parse(xaml);
            // The icon is optional; any failure leaves the window without one.
            try
            {
                using (Stream m = Assembly.GetExecutingAssembly().GetManifestResourceStream("SkyIcon"))
                    if (m != null) W.Icon = BitmapFrame.Create(m, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }

            // Clips the root to a rounded rectangle with radius 11, rebuilt on every size change.
            var wurzel = E<Grid>("Wurzel");
            wurzel.SizeChanged += (s, e) => wurzel.Clip = new RectangleGeometry(
                new Rect(0, 0, wurzel.ActualWidth, wurzel.ActualHeight), 11, 11);

            // The header drags the window; the pressed check matters because DragMove throws when
            // the left button is not down.
            E<Grid>("Kopf").MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) W.DragMove();
            };
            E<Button>("BtnMin").Click += (s, e) => W.WindowState = WindowState.Minimized;
            E<Button>("BtnZu").Click += (s, e) => W.Close();

            // Merkmale im Startfenster
            var merkmale = E<StackPanel>("Merkmale");
            // Each feature entry holds path geometry data at index 0 and its label at index 1;
            // invalid geometry makes Geometry.Parse throw.
            if (A.Merkmale != null)
                foreach (string[] m in A.Merkmale)
                {
                    var zeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                    var kreis = new Border
                    {
                        Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
                        Background = B("Acc10"), BorderBrush = B("Acc25"), BorderThickness = new Thickness(1)
                    };
                    kreis.Child = new Path { Data = Geometry.Parse(m[0]), Width = 13, Height = 13, Style = (Style)W.Resources["Ico"] };
                    zeile.Children.Add(kreis);
                    zeile.Children.Add(new TextBlock { Text = m[1], FontSize = 13, Foreground = B("Tx"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
                    merkmale.Children.Add(zeile);
                }

            // Schritttafel aufbauen (wird beim Installieren eingefärbt)
            var schritte = E<UniformGrid>("Schritte");
            // One panel per step, always an Ellipse followed by a TextBlock; Schritt casts exactly
            // these children.
            foreach (string name in SchrittNamen)
            {
                var z = new StackPanel { Orientation = Orientation.Horizontal };
                z.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = B("Faint"), VerticalAlignment = VerticalAlignment.Center });
                z.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = B("Faint"), Margin = new Thickness(6, 0, 0, 0) });
                schritte.Children.Add(z);
            }

            // --- Ereignisse -------------------------------------------------

            E<Button>("BtnInstallieren").Click += (s, e) => Installieren();
            E<Button>("BtnOrt").Click += (s, e) => OrtWaehlen();
            E<Button>("BtnFertig").Click += (s, e) => W.Close();
            // If the app is running installed, the window only closes and Starten launches the
            // uninstaller after the mutex is free; otherwise the remove page opens here.
            E<Button>("BtnEntfernen").Click += (s, e) =>
            {
                if (A.LaeuftInstalliert) { DeinstallerDanach = true; W.Close(); }
                else Seite("SeiteEntfernen");
            };
            E<Button>("BtnStartEntfernen").Click += (s, e) => Seite("SeiteEntfernen");
            // "No" in remove mode ends the window; otherwise it returns to the page the user came
            // from.
            E<Button>("BtnEntfernenNein").Click += (s, e) =>
            {
                if (Modus == "entfernen") W.Close();
                else Seite(Modus == "status" ? "SeiteStatus" : "SeiteStart");
            };
            // Every reason change and keystroke re-checks quietly, so the button's look and
            // placeholder follow the input.
            foreach (RadioButton r in E<UniformGrid>("Gruende").Children.OfType<RadioButton>())
                r.Checked += (s, e) => GrundPruefen(false);
            E<TextBox>("TxtGrund").TextChanged += (s, e) => GrundPruefen(false);
            // The click checks loudly; only a valid reason starts Entfernen.
            E<Button>("BtnEntfernenJa").Click += (s, e) => { if (GrundPruefen(true)) Entfernen(); };
            // Opens the log file in the install folder with Notepad, only if it exists.
            E<Button>("BtnProtokoll").Click += (s, e) =>
            {
                string p = IOPath.Combine(A.InstallOrdner, "protokoll.log");
                if (File.Exists(p)) Process.Start("notepad.exe", "\"" + p + "\"");
            };
            E<Button>("BtnStartStop").Click += (s, e) => StartStop();
        }

        /// <summary>
        /// Runs once on Loaded and chooses the first page from Modus.
        /// </summary>
        void Anfang()
        {
            if (Modus == "entfernen")
            {
                // Remove mode: installed apps go to the remove page, otherwise the finished page
                // says there is nothing to remove.
                if (A.IstInstalliert) { Seite("SeiteEntfernen"); return; }
                Fertig("Nicht installiert.", A.Name + " ist auf diesem PC nicht vorhanden.", null);
                E<Button>("BtnFertig").Content = "Schließen";
                return;
            }
            if (Modus == "status") { StatusStarten(); return; }

            // Shows the location row first; for an existing installation it is hidden again
            // because the update keeps its folder.
            OrtAnzeigen();
            if (A.IstInstalliert)
            {
                E<Border>("OrtZeile").Visibility = Visibility.Collapsed; // fester Ort beim Aktualisieren
                string v = "";
                // The version comes from the installed exe; on any error it stays empty and the
                // hint reads "Installiert ist v.".
                try { v = FileVersionInfo.GetVersionInfo(A.InstallExe).ProductVersion; } catch { }
                E<TextBlock>("TxtInstallieren").Text = "Aktualisieren";
                var hinweis = E<TextBlock>("StartHinweis");
                hinweis.Text = "Installiert ist v" + v + ". Einstellungen bleiben.";
                hinweis.Visibility = Visibility.Visible;
                // The checkbox starts from the current autostart setting.
                E<CheckBox>("ChkAutostart").IsChecked = Installation.Autostart(A);
                E<Button>("BtnStartEntfernen").Visibility = Visibility.Visible;
            }
            Seite("SeiteStart");
        }

        // Nur eine Seite sichtbar.
        void Seite(string name)
        {
            // Every call collapses all five pages except the named one; each name has to exist in
            // the XAML.
            foreach (string n in new[] { "SeiteStart", "SeiteLaeuft", "SeiteFertig", "SeiteStatus", "SeiteEntfernen" })
            {
                var g = E<Grid>(n);
                if (n == name)
                {
                    g.Visibility = Visibility.Visible;
                    // The visible page fades in over 220 ms; skipped in picture mode so the
                    // capture isn't at opacity 0.
                    if (Modus != "bild")
                        g.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new SineEase() });
                }
                else g.Visibility = Visibility.Collapsed;
            }
        }

        // --- Pfadanzeige & Ordnerwahl -----------------------------------------

        void OrtAnzeigen()
        {
            // Only shown when the app allows choosing a location.
            if (!A.OrtWaehlbar) return; // fester Ort: die Zeile bleibt unsichtbar
            E<Border>("OrtZeile").Visibility = Visibility.Visible;
            var txt = E<TextBlock>("TxtOrt");
            string vollst = A.InstallOrdner;
            string anzeige = vollst;
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // LocalApplicationData is tested first, so a path under it shows as "AppData…" even
            // when it also lies under the profile; other profile paths start with "~".
            if (vollst.StartsWith(lad, StringComparison.OrdinalIgnoreCase))
                anzeige = "AppData" + vollst.Substring(lad.Length);
            else if (vollst.StartsWith(profil, StringComparison.OrdinalIgnoreCase))
                anzeige = "~" + vollst.Substring(profil.Length);
            // Paths with more than three parts keep the first and last two: "AppData\Programs\X\Y"
            // becomes "AppData\…\X\Y".
            var teile = anzeige.Split('\\');
            if (teile.Length > 3) anzeige = teile[0] + "\\…\\" + teile[teile.Length - 2] + "\\" + teile[teile.Length - 1];
            txt.Text = anzeige;
            // The tooltip always holds the full path.
            txt.ToolTip = vollst;
        }

        void OrtWaehlen()
        {
            // Vorhandene Installation? Dann dort anfangen. Sonst: der Ordner darüber.
            string start = Directory.Exists(A.InstallOrdner) ? A.InstallOrdner : IOPath.GetDirectoryName(A.InstallOrdner);
            // The dialog gets the window handle as owner; null is treated as cancel and changes
            // nothing.
            string ordner = OrdnerDialog.Zeigen(new System.Windows.Interop.WindowInteropHelper(W).Handle, "Ablageort für " + A.Name, start);
            if (ordner == null) return;
            // Wurde der Name des Programmordners mitgetippt? Dann ihn nicht doppeln.
            string name = A.Name;
            // Avoids a doubled folder: "D:\Tools" becomes "D:\Tools\<Name>", while
            // "D:\Tools\<Name>\" is used with its trailing backslash removed.
            string ziel = string.Equals(IOPath.GetFileName(ordner.TrimEnd('\\')), name, StringComparison.OrdinalIgnoreCase)
                ? ordner.TrimEnd('\\') : IOPath.Combine(ordner, name);
            var hint = E<TextBlock>("StartHinweis");
            // An unwritable target shows a hint and keeps the previous choice.
            if (!Beschreibbar(ziel))
            {
                hint.Text = "Dort darf ohne Admin nichts gespeichert werden – bitte einen anderen Ort wählen.";
                hint.Visibility = Visibility.Visible;
                return;
            }
            hint.Visibility = Visibility.Collapsed;
            // The new folder is stored, then the row is redrawn.
            A.GewaehlterOrdner = ziel;
            OrtAnzeigen();
        }

        // Kann dort geschrieben werden? — Ordner anlegen, Probedatei, wieder löschen.
        static bool Beschreibbar(string ordner)
        {
            // Remembered so the cleanup only removes a folder this probe created.
            bool neu = !Directory.Exists(ordner);
            try
            {
                Directory.CreateDirectory(ordner);
                // An empty probe file is written and deleted; any exception on the way means not
                // writable.
                string probe = IOPath.Combine(ordner, ".fentalix-probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                // The finally block runs after both returns; cleanup errors are ignored, and a
                // folder that still holds entries is kept.
                return true;
            }
            catch { return false; }
            finally
            {
                // War der Ordner neu und ist leer: den Versuch wegräumen.
                try { if (neu && Directory.Exists(ordner) && Directory.GetFileSystemEntries(ordner).Length == 0) Directory.Delete(ordner); } catch { }
            }
        }

        // --- Installieren -----------------------------------------------------

        void Installieren()
        {
            // Read on the UI thread before the worker starts, because the worker must not touch
            // controls.
            bool auto = E<CheckBox>("ChkAutostart").IsChecked == true;
            Seite("SeiteLaeuft");
            // The install runs on a worker thread; its callback posts each step index to Schritt
            // and then sleeps 380 ms so every step stays visible.
            var t = new Thread(delegate()
            {
                try
                {
                    Installation.Installieren(A, auto, delegate(int i, string text)
                    {
                        W.Dispatcher.BeginInvoke(new Action(delegate() { Schritt(i); }));
                        Thread.Sleep(380);
                    });
                    // Short pause before the finished page.
                    Thread.Sleep(250);
                    W.Dispatcher.BeginInvoke(new Action(delegate() { Fertig("Läuft.", A.FertigText, "Startmenü  >  4-Sky  >  " + A.Name); }));
                }
                catch (Exception ex)
                {
                    // Any exception shows the error page with its message.
                    W.Dispatcher.BeginInvoke(new Action(delegate() { Fehler(ex.Message); }));
                }
            });
            // A background thread does not keep the process alive after the window closes.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Colours the step board and moves the progress bar for step index i.
        /// </summary>
        void Schritt(int i)
        {
            string[] texte = { "vorbereiten", "dateien kopieren", "windows einrichten", "starten", "fertig" };
            // Indexes above 4 are clamped, so 4 and higher show "fertig".
            E<TextBlock>("TxtSchritt").Text = texte[Math.Min(i, 4)];

            // The bar stands halfway into the current step: i = 0 gives 0.125, i = 2 gives 0.625,
            // i = 4 gives 1.0; it never drops below 0.02 or goes above 1.
            double ziel = Math.Max(0.02, Math.Min(1.0, (i + (i < 4 ? 0.5 : 0.0)) / 4.0));
            var ani = new DoubleAnimation(ziel, TimeSpan.FromMilliseconds(350))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Picture mode sets the end value directly instead of animating.
            if (Modus == "bild") E<ScaleTransform>("BalkenSkala").ScaleX = ziel;
            else E<ScaleTransform>("BalkenSkala").BeginAnimation(ScaleTransform.ScaleXProperty, ani);

            var grid = E<UniformGrid>("Schritte");
            // Steps before i count as done, step i is active with an accent glow, later ones stay
            // faint; at i = 4 all four are done and none is active.
            for (int n = 0; n < grid.Children.Count; n++)
            {
                var z = (StackPanel)grid.Children[n];
                var kreis = (Ellipse)z.Children[0];
                var name = (TextBlock)z.Children[1];
                bool erledigt = n < i, aktiv = n == i;
                kreis.Fill = (erledigt || aktiv) ? B("Acc") : B("Faint");
                kreis.Effect = aktiv ? new DropShadowEffect
                {
                    Color = ((SolidColorBrush)B("Acc")).Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9
                } : null;
                name.Foreground = aktiv ? B("Tx") : (erledigt ? B("Dim") : B("Faint"));
            }
        }

        /// <summary>
        /// Shows the success state: the error X is hidden and the checkmark shown, with empty
        /// strings for null texts.
        /// </summary>
        void Fertig(string titel, string text, string klein)
        {
            E<TextBlock>("FertigTitel").Text = titel;
            E<TextBlock>("FertigText").Text = text ?? "";
            E<TextBlock>("FertigKlein").Text = klein ?? "";
            E<Path>("FehlerX").Visibility = Visibility.Collapsed;
            var haken = E<Path>("FertigHaken");
            haken.Visibility = Visibility.Visible;
            Seite("SeiteFertig");
            // Picture mode sets the finished stroke at once.
            if (Modus == "bild") { haken.StrokeDashOffset = 0; return; }

            // Der Haken zeichnet sich.
            haken.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // The checkmark's stroke runs from dash offset 20 to 0 after 180 ms, and the glow
            // fades in to 0.45 over 600 ms.
            E<DropShadowEffect>("FertigSchein").BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0, 0.45, TimeSpan.FromMilliseconds(600)));
        }

        /// <summary>
        /// Reuses the finished page for failures: red colours, the X instead of the checkmark and
        /// the exception text in the small line.
        /// </summary>
        void Fehler(string meldung)
        {
            E<TextBlock>("FertigTitel").Text = "Hat nicht geklappt";
            E<TextBlock>("FertigText").Text = "Bitte noch einmal versuchen. Hilft das nicht, Jona Bescheid geben.";
            E<TextBlock>("FertigKlein").Text = meldung;
            E<TextBlock>("FertigKlein").Foreground = B("Red");
            E<Path>("FertigHaken").Visibility = Visibility.Collapsed;
            E<Path>("FehlerX").Visibility = Visibility.Visible;
            var kreis = E<Ellipse>("FertigKreis");
            kreis.Stroke = B("Red");
            kreis.Fill = new SolidColorBrush(Color.FromArgb(20, 255, 90, 90));
            E<DropShadowEffect>("FertigSchein").Color = Color.FromRgb(255, 90, 90);
            E<Button>("BtnFertig").Content = "Schließen";
            Seite("SeiteFertig");
        }

        // --- Entfernen --------------------------------------------------------

        string Grund()
        {
            // Returns the Tag of the first checked reason as a string, or null when none is
            // checked.
            RadioButton gewaehlt = E<UniformGrid>("Gruende").Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
            return gewaehlt != null ? (string)gewaehlt.Tag : null;
        }

        // Kann "Entfernen" gedrückt werden? — Bei "etwas anderes" ist ein Grundtext Pflicht.
        bool GrundPruefen(bool laut)
        {
            // Valid when a reason is chosen and, for "andere", the trimmed text has at least 3
            // characters: "  ok " trims to "ok", length 2, so it is not valid.
            string a = Grund();
            string r = E<TextBox>("TxtGrund").Text.Trim();
            bool ok = a != null && (a != "andere" || r.Length >= 3);
            // The placeholder checks the untrimmed text, so a lone space already hides it.
            E<TextBlock>("TxtGrundLeer").Visibility = E<TextBox>("TxtGrund").Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            E<TextBlock>("TxtGrundLeer").Text = a == "andere" ? "Was ist los? (Pflicht bei „Etwas anderes“)" : "Was hätte besser sein können? (freiwillig)";
            // The button is only dimmed, not disabled, so a click still arrives and can show the
            // loud message.
            E<Button>("BtnEntfernenJa").Opacity = ok ? 1 : 0.45;
            var hint = E<TextBlock>("TxtGrundHinweis");
            // Loud mode shows a red hint and, for "andere", focuses the text box; a loud, valid
            // check leaves the hint as it is.
            if (laut && !ok)
            {
                hint.Text = a == null ? "Bitte zuerst einen Grund wählen." : "Bitte kurz schreiben, was los ist.";
                hint.Foreground = B("Red");
                if (a == "andere") E<TextBox>("TxtGrund").Focus();
            }
            else if (!laut) { hint.Text = "Schließen = behalten"; hint.Foreground = B("Dim"); }
            return ok;
        }

        void Entfernen()
        {
            // Both buttons stay disabled from here on; on failure Fehler switches to another page.
            E<Button>("BtnEntfernenJa").IsEnabled = false;
            E<Button>("BtnEntfernenNein").IsEnabled = false;
            // Reason and text are read on the UI thread before the worker starts.
            string grund = Grund();
            string text = E<TextBox>("TxtGrund").Text;
            E<TextBlock>("TxtGrundHinweis").Text = "Danke! Wird entfernt …";
            E<TextBlock>("TxtGrundHinweis").Foreground = B("Dim");
            var t = new Thread(delegate()
            {
                try
                {
                    // Feedback is sent before uninstalling; if it throws, the uninstall doesn't
                    // run and the error page shows.
                    if (grund != null) Updater.Rueckmeldung(A, grund, text); // Rückmeldung, falls ein Grund gewählt ist
                    Installation.Deinstallieren(A);
                    W.Dispatcher.BeginInvoke(new Action(delegate() { Fertig("Entfernt.", A.Name + " ist nicht mehr auf diesem PC.", null); E<Button>("BtnFertig").Content = "Schließen"; }));
                }
                catch (Exception ex)
                {
                    W.Dispatcher.BeginInvoke(new Action(delegate() { Fehler(ex.Message); }));
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // --- Status-Fenster ---------------------------------------------------

        void StatusGroesse()
        {
            // Zero or negative sizes keep the size from the XAML.
            if (A.StatusBreite > 0) W.Width = A.StatusBreite;
            if (A.StatusHoehe > 0) W.Height = A.StatusHoehe;
        }

        /// <summary>
        /// Shows the status page, fills it at once, then refreshes once a second; the
        /// DispatcherTimer ticks on the UI thread.
        /// </summary>
        void StatusStarten()
        {
            StatusGroesse();
            Seite("SeiteStatus");
            StatusAktualisieren();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => StatusAktualisieren();
            timer.Start();
        }

        void StatusAktualisieren()
        {
            // All three reads run synchronously on the UI thread on each tick.
            StatusAnzeigen(Status.HintergrundLaeuft(A), Status.Lesen(A), Installation.Autostart(A));
        }

        /// <summary>
        /// Built once by the first StatusAnzeigen and reused afterwards; they are null before that.
        /// </summary>
        bool StatusAufgebaut;
        TextBlock TxtUpdate;
        Button BtnUpdate;
        CheckBox ChkAuto;

        void StatusAnzeigen(bool laeuft, Dictionary<string, object> st, bool autostart)
        {
            var txt = E<TextBlock>("StatusText");
            var dot = E<Ellipse>("StatusPunkt");
            var chip = E<Border>("StatusChip");
            // The chip shows running in accent colours and stopped in red.
            if (laeuft)
            {
                txt.Text = "Aktiv"; txt.Foreground = B("Acc");
                dot.Fill = B("Acc");
                chip.BorderBrush = B("Acc50"); chip.Background = B("Acc10");
            }
            else
            {
                txt.Text = "Gestoppt"; txt.Foreground = B("Red");
                dot.Fill = B("Red");
                // Red at alpha 102 (about 40 %) for the border and 20 for the fill.
                chip.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 90, 90));
                chip.Background = new SolidColorBrush(Color.FromArgb(20, 255, 90, 90));
            }
            E<Button>("BtnStartStop").Content = laeuft ? "Stoppen" : "Starten";

            // App rows come from the app's callback only while running with a status dictionary;
            // otherwise a fresh list is used, which gets the amber "läuft nicht" row when stopped.
            var zeilen = (A.StatusZeilen != null && laeuft && st != null) ? A.StatusZeilen(st) : new List<string[]>();
            if (!laeuft) zeilen.Add(new[] { "Hintergrund", "läuft nicht", "amb" });

            // Fields are joined with "~" and rows with "|": rows ["A","1"] and ["B","2","acc"]
            // give "A~1|B~2~acc".
            string schluessel = string.Join("|", zeilen.ConvertAll(z => string.Join("~", z)).ToArray());
            var stack = E<StackPanel>("StatusZeilen");

            // The optional extension part, ignored unless it implements IStatusTeil.
            var teil = A.StatusTeil as IStatusTeil;
            if (!StatusAufgebaut)
            {
                // Der erste Durchlauf baut die unveränderlichen Teile einmal auf.
                StatusAufgebaut = true;
                if (teil != null)
                {
                    // With an extension the extra column takes a 1.2 star width and the right
                    // column gets a left margin.
                    E<ColumnDefinition>("ExtraSpalte").Width = new GridLength(1.2, GridUnitType.Star);
                    E<ContentControl>("StatusExtra").Content = teil.Bauen(W.Resources);
                    var rechts = teil.BauenRechts(W.Resources);
                    if (rechts != null)
                    {
                        rechts.Margin = new Thickness(0, 0, 0, 10);
                        E<ContentControl>("StatusExtraRechts").Content = rechts;
                    }
                    E<StackPanel>("RechteSpalte").Margin = new Thickness(10, 0, 0, 0);
                }

                // Child 0 holds the changing rows; the update row and autostart row follow as
                // children 1 and 2.
                stack.Children.Add(new StackPanel());               // 0 Zeilen
                TxtUpdate = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = B("Tx") };
                BtnUpdate = new Button
                {
                    Style = (Style)W.Resources["Btn"], Content = "Prüfen",
                    Padding = new Thickness(10, 3, 10, 3), FontSize = 12,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                // One button for checking and installing; UpdateKnopf decides by state.
                BtnUpdate.Click += (s, e) => UpdateKnopf();
                var upRechts = new StackPanel { Orientation = Orientation.Horizontal };
                upRechts.Children.Add(TxtUpdate);
                upRechts.Children.Add(BtnUpdate);
                stack.Children.Add(Zeile("Updates", upRechts, true));

                // The switch starts from the current autostart value.
                ChkAuto = new CheckBox { Style = (Style)W.Resources["Schalter"], IsChecked = autostart };
                // Errors are ignored; the next tick resets the switch to the real setting.
                ChkAuto.Click += (s, e) =>
                {
                    try { Installation.AutostartSetzen(A, ChkAuto.IsChecked == true); }
                    catch { }
                };
                stack.Children.Add(Zeile("Mit Windows starten", ChkAuto, false));
            }

            // Die beobachteten Zeilen: nur bei Änderung neu zeichnen.
            if (schluessel != LetzteZeilen)
            {
                // Rows are rebuilt inside child 0 only; each needs a label and a value, and an
                // optional third field "acc" or "amb" picks the colour.
                LetzteZeilen = schluessel;
                var wert = (StackPanel)stack.Children[0];
                wert.Children.Clear();
                foreach (string[] z in zeilen)
                {
                    var t = new TextBlock
                    {
                        Text = z[1], FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = (z.Length > 2 && z[2] == "acc") ? B("Acc")
                                   : (z.Length > 2 && z[2] == "amb") ? B("Amb") : B("Tx")
                    };
                    wert.Children.Add(Zeile(z[0], t, true));
                }
            }

            // Der Update-Zeile ihren Zustand zeigen.
            if (UpdateZustand == "")
            {
                // Idle state shows the status dictionary's "update" string; a missing or
                // non-string value shows "automatisch".
                string u = st != null && st.ContainsKey("update") ? st["update"] as string : null;
                TxtUpdate.Text = string.IsNullOrEmpty(u) ? "automatisch" : u;
                TxtUpdate.Foreground = B("Tx");
                BtnUpdate.Content = "Prüfen"; BtnUpdate.IsEnabled = true;
            }
            else if (UpdateZustand == "pruefe") { TxtUpdate.Text = "prüfe …"; BtnUpdate.IsEnabled = false; }
            else if (UpdateZustand == "gefunden") { TxtUpdate.Text = "v" + Gefunden.Version + " verfügbar"; TxtUpdate.Foreground = B("Acc"); BtnUpdate.Content = "Installieren"; BtnUpdate.IsEnabled = true; }
            else if (UpdateZustand == "aktuell") { TxtUpdate.Text = "aktuell"; TxtUpdate.Foreground = B("Acc"); BtnUpdate.Content = "Prüfen"; BtnUpdate.IsEnabled = true; }
            else if (UpdateZustand == "lade") { TxtUpdate.Text = "lade …"; BtnUpdate.IsEnabled = false; }
            else if (UpdateZustand == "fehler") { TxtUpdate.Text = UpdateMeldung; TxtUpdate.Foreground = B("Red"); BtnUpdate.Content = "Nochmal"; BtnUpdate.IsEnabled = true; }

            // Follows the real autostart setting, except while the mouse is over the switch, so a
            // click in progress isn't overwritten.
            if (ChkAuto.IsChecked != autostart && !ChkAuto.IsMouseOver) ChkAuto.IsChecked = autostart;
            // The extension updates every tick; its exceptions are only logged.
            if (teil != null) try { teil.Aktualisieren(laeuft, st); } catch (Exception e) { Log.Schreiben("Statusteil: " + e.Message); }
        }

        /// <summary>
        /// Builds a 34-pixel row: dim title on the left, the given element in an auto-width right
        /// column, and optionally a faint 1-pixel line across both columns at the bottom.
        /// </summary>
        Grid Zeile(string titel, UIElement rechts, bool linie)
        {
            var raster = new Grid { Height = 34 };
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            raster.Children.Add(new TextBlock { Text = titel, FontSize = 12.5, Foreground = B("Dim"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(rechts, 1);
            if (rechts is FrameworkElement rf) rf.VerticalAlignment = VerticalAlignment.Center;
            raster.Children.Add(rechts);
            if (linie)
            {
                var l = new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Bottom };
                Grid.SetColumnSpan(l, 2);
                raster.Children.Add(l);
            }
            return raster;
        }

        // --- Updates ----------------------------------------------------------

        void UpdateKnopf()
        {
            // In "gefunden" state the button installs; otherwise it starts a check.
            if (UpdateZustand == "gefunden") { UpdateInstallieren(); return; }
            // Refreshes at once so "prüfe …" shows before the worker runs.
            UpdateZustand = "pruefe"; StatusAktualisieren();
            Hintergrund(delegate()
            {
                // Runs on the worker; null means up to date, and the result is applied on the UI
                // thread.
                UpdateInfo u = Updater.Pruefen(A);
                W.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    Gefunden = u;
                    UpdateZustand = u == null ? "aktuell" : "gefunden";
                    StatusAktualisieren();
                }));
            });
        }

        /// <summary>
        /// Downloads, swaps the files and restarts the installed program.
        /// </summary>
        void UpdateInstallieren()
        {
            UpdateZustand = "lade"; StatusAktualisieren();
            // Captured before the worker starts.
            UpdateInfo u = Gefunden;
            Hintergrund(delegate()
            {
                // The download comes before stopping the background part, so a failed download
                // leaves it running and shows in the update row.
                string neu = Updater.Laden(A, u);
                // The background part is stopped before Austauschen and started again after it,
                // also when the swap fails.
                Installation.HintergrundBeenden(A);
                // If the swap throws, the finally restarts the background part and the exception
                // reaches Hintergrund, so the window stays open in "fehler".
                try
                {
                    Updater.Austauschen(A, neu);
                    Log.Schreiben("Update auf " + u.Version + " (von Hand).");
                }
                finally { Installation.HintergrundStarten(A); }
                // After a successful swap the window closes, and the installed exe starts from the
                // Closed handler; start errors are ignored.
                W.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    W.Closed += (s, e) =>
                    {
                        try { Process.Start(A.InstallExe); } catch { }
                    };
                    W.Close();
                }));
            });
        }

        /// <summary>
        /// Runs an update action on a background thread; any exception is shown in the update row,
        /// WebException as "keine Verbindung", others shortened to 34 characters.
        /// </summary>
        void Hintergrund(Action a)
        {
            var t = new Thread(delegate()
            {
                try { a(); }
                catch (Exception e)
                {
                    W.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        UpdateMeldung = e is WebException ? "keine Verbindung" : Kuerzen(e.Message, 34);
                        UpdateZustand = "fehler"; StatusAktualisieren();
                    }));
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Keeps n − 1 characters plus an ellipsis, so the result has n characters: a 40-character
        /// text becomes 33 characters and "…".
        /// </summary>
        static string Kuerzen(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        void StartStop()
        {
            // The button is disabled during the toggle, and the direction is decided from the
            // state read here on the UI thread.
            var btn = E<Button>("BtnStartStop");
            btn.IsEnabled = false;
            bool laeuft = Status.HintergrundLaeuft(A);
            var t = new Thread(delegate()
            {
                try
                {
                    if (laeuft) Installation.HintergrundBeenden(A);
                    else Installation.HintergrundStarten(A);
                    // Waits 700 ms before the refresh; errors are ignored, and the button is
                    // re-enabled and the status redrawn in every case.
                    Thread.Sleep(700);
                }
                catch { }
                W.Dispatcher.BeginInvoke(new Action(delegate() { btn.IsEnabled = true; StatusAktualisieren(); }));
            });
            t.IsBackground = true;
            t.Start();
        }

        // --- Vorschau ---------------------------------------------------------

        void Beispiel(string seite)
        {
            // Fills each page with sample content for Bilder.
            switch (seite)
            {
                case "start": Seite("SeiteStart"); OrtAnzeigen(); break;
                case "start-installiert":
                    Seite("SeiteStart");
                    E<TextBlock>("TxtInstallieren").Text = "Aktualisieren";
                    E<TextBlock>("StartHinweis").Text = "Installiert ist v1.0.0. Einstellungen bleiben.";
                    E<TextBlock>("StartHinweis").Visibility = Visibility.Visible;
                    E<Button>("BtnStartEntfernen").Visibility = Visibility.Visible;
                    break;
                // Step 2 gives a bar at 0.625 with two steps done and the third active.
                case "laeuft": Seite("SeiteLaeuft"); Schritt(2); break;
                case "fertig": Fertig("Läuft.", A.FertigText, "Startmenü  >  4-Sky  >  " + A.Name); break;
                case "fehler": Fehler("Zugriff verweigert: " + A.Exe); break;
                case "entfernen":
                    Seite("SeiteEntfernen");
                    // Preselects the "kaputt" reason; First throws if no radio button has that
                    // Tag.
                    E<UniformGrid>("Gruende").Children.OfType<RadioButton>().First(r => (string)r.Tag == "kaputt").IsChecked = true;
                    break;
                case "status":
                    StatusGroesse();
                    Seite("SeiteStatus");
                    // Uses the app's sample status, or the built-in values below.
                    var st = A.BeispielStatus;
                    if (st == null)
                    {
                        // Beispielwerte, wenn die App keine mitbringt.
                        st = new Dictionary<string, object>();
                        st["sonar"] = true;
                        st["stumm"] = 3;
                        st["letzte"] = "26.11. 18:44";
                        st["update"] = "aktuell · geprüft 18:40";
                    }
                    // The sample is always drawn as running with autostart on.
                    StatusAnzeigen(true, st, true);
                    break;
            }
        }
    }
}
