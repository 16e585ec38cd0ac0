/*
 * Runs the tray icon and its context menu as an ApplicationContext. The constructor builds a dark
 * menu with a name and version heading and one item per entry; a null action inserts a separator,
 * and the first action becomes bold and serves as the double-click action. Each time the menu
 * opens, the lines from Infos are reinserted below the heading. A two-second timer refreshes the
 * tooltip from Zustand. Actions run through Sicher, which logs exceptions, and Schliessen moves
 * itself onto the hidden Bote control's thread before disposing the icon and ending the loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Sky
{
    // Symbol im Systemtray mit Rechtsklick-Menü. Als ApplicationContext im
    // Message-Loop, damit das Tray-Programm sicher im UI-Thread läuft.
    public class Tray : ApplicationContext
    {
        // Unsichtbares Steuerelement auf dem UI-Thread, um Aufrufe dorthin zurückzuholen
        private readonly Control Bote = new Control();
        /// <summary>
        /// Supplies name, version and accent color for the heading, tooltip and renderer.
        /// </summary>
        private readonly AppInfo A;
        private readonly NotifyIcon Symbol;
        /// <summary>
        /// Called every two seconds for the tooltip's second line; when it is null, aktiv is shown.
        /// </summary>
        private readonly Func<string> Zustand;
        private readonly Timer Takt;
        /// <summary>
        /// Items inserted by the last InfosZeigen call, removed again on the next opening.
        /// </summary>
        private readonly List<ToolStripItem> InfoTeile = new List<ToolStripItem>();

        // Dynamische Infozeilen über den Menüposten – werden beim Öffnen frisch geholt.
        public Func<List<string>> Infos;

        /// <summary>
        /// eintraege pairs each label with an action in menu order; a null action becomes a
        /// separator.
        /// </summary>
        public Tray(AppInfo a, Func<string> zustand, List<KeyValuePair<string, Action>> eintraege)
        {
            A = a;
            Zustand = zustand;
            // Fenster-Handle erzeugen, bevor es den Thread wechseln kann
            Bote.CreateControl();

            ContextMenuStrip menue = new ContextMenuStrip();
            // a.Akzent must be a color string that ColorTranslator.FromHtml accepts, such as
            // #RRGGBB.
            menue.Renderer = new DunklerRenderer(a.Akzent);
            menue.ShowImageMargin = false;
            menue.Font = new Font("Segoe UI", 9.5f);

            // Produktname + Version als Überschrift oben im Menü
            menue.Items.Add(new ToolStripLabel(a.Name + "  " + a.Version)
            {
                ForeColor = Color.FromArgb(139, 151, 143),
                Padding = new Padding(2, 4, 2, 4)
            });
            // The heading label and this separator take indexes 0 and 1, and InfosZeigen relies on
            // that when it inserts at index 2.
            menue.Items.Add(new ToolStripSeparator());

            // erster Eintrag ist die Standardaktion (Doppelklick aufs Symbol und fett)
            bool erster = true;
            Action standard = null;
            foreach (KeyValuePair<string, Action> e in eintraege)
            {
                if (e.Value == null)
                {
                    menue.Items.Add(new ToolStripSeparator());
                    continue;
                }
                // Copied into a local so each click handler captures its own action.
                Action aktion = e.Value;
                ToolStripMenuItem posten = new ToolStripMenuItem(e.Key);
                posten.ForeColor = Color.FromArgb(230, 239, 233);
                posten.Padding = new Padding(0, 3, 0, 3);
                posten.Click += delegate { Sicher(aktion); };
                if (erster)
                {
                    posten.Font = new Font(menue.Font, FontStyle.Bold);
                    standard = aktion;
                    erster = false;
                }
                menue.Items.Add(posten);
            }

            // Infozeilen werden bei jedem Öffnen des Menüs frisch eingesetzt.
            menue.Opening += delegate { InfosZeigen(menue); };

            Symbol = new NotifyIcon();
            Symbol.Icon = LadeSymbol();
            Symbol.ContextMenuStrip = menue;
            Symbol.Visible = true;
            // Without any non-separator entry there is no default, and double-click does nothing.
            if (standard != null)
            {
                Symbol.MouseDoubleClick += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left) Sicher(standard);
                };
            }

            // The WinForms timer runs Tick on the UI thread every 2000 ms; the direct Hinweis call
            // sets the tooltip before the first tick.
            Takt = new Timer();
            Takt.Interval = 2000;
            Takt.Tick += delegate { Hinweis(); };
            Takt.Start();
            Hinweis();
        }

        // Die Infozeilen bauen das Menü für diesen Öffnungsvorgang um.
        private void InfosZeigen(ContextMenuStrip menue)
        {
            // Old info items are removed first, so repeated openings do not stack them.
            foreach (ToolStripItem alt in InfoTeile)
            {
                menue.Items.Remove(alt);
            }
            InfoTeile.Clear();

            List<string> zeilen = null;
            // Exceptions from Infos are swallowed, and the menu then opens without info lines.
            try { if (Infos != null) zeilen = Infos(); }
            catch { }
            if (zeilen == null || zeilen.Count == 0) return;

            // hinter der Namenszeile, vor dem Trennstrich
            int pos = 2;
            foreach (string z in zeilen)
            {
                ToolStripLabel zeile = new ToolStripLabel(z);
                zeile.ForeColor = Color.FromArgb(230, 239, 233);
                zeile.Padding = new Padding(2, 2, 2, 2);
                menue.Items.Insert(pos++, zeile);
                InfoTeile.Add(zeile);
            }
            // The closing separator divides the lines from the entries; with two lines the menu
            // reads heading, separator, line, line, separator, entries.
            ToolStripSeparator strich = new ToolStripSeparator();
            menue.Items.Insert(pos, strich);
            InfoTeile.Add(strich);
        }

        // Hinweis am Symbol. NotifyIcon.Text lehnt mehr als 63 Zeichen ab, daher wird
        // längerer Text (bis 127 Zeichen) per Reflection gesetzt.
        private void Hinweis()
        {
            // Name on the first line and state on the second; anything past 127 characters is cut.
            string anzeigen = A.Name + "\n" + (Zustand != null ? Zustand() : "aktiv");
            if (anzeigen.Length > 127) anzeigen = anzeigen.Substring(0, 127);
            try
            {
                // Up to 63 characters go through the public Text property.
                if (anzeigen.Length <= 63)
                {
                    Symbol.Text = anzeigen;
                    return;
                }
                // Longer text is written into NotifyIcon's private text field. If its private
                // added flag is set, the private UpdateIcon(true) is invoked so the shown tooltip
                // changes.
                Type art = typeof(NotifyIcon);
                art.GetField("text", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(Symbol, anzeigen);
                bool liegt = (bool)art.GetField("added", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(Symbol);
                if (liegt) art.GetMethod("UpdateIcon", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Symbol, new object[] { true });
            }
            catch
            {
                // If any reflection step fails, the first 63 characters are set through Text
                // instead.
                Symbol.Text = anzeigen.Substring(0, Math.Min(63, anzeigen.Length));
            }
        }

        /// <summary>
        /// Runs a menu or double-click action; exceptions are logged with a Tray prefix instead of
        /// reaching the message loop.
        /// </summary>
        private static void Sicher(Action a)
        {
            try { a(); }
            catch (Exception e) { Log.Schreiben("Tray: " + e.Message); }
        }

        // Schließt Symbol und Message-Loop, sicher auf dem UI-Thread
        public void Schliessen()
        {
            // Called from another thread, it posts itself to Bote's thread and returns at once; a
            // failing BeginInvoke is ignored.
            if (Bote.InvokeRequired)
            {
                try { Bote.BeginInvoke(new Action(Schliessen)); }
                catch { }
                return;
            }
            // The timer stops and the icon is hidden before disposal; ExitThread then ends this
            // context's message loop.
            Takt.Stop();
            Symbol.Visible = false;
            Symbol.Dispose();
            ExitThread();
        }

        private static Icon LadeSymbol()
        {
            try
            {
                // Loads the embedded resource named SkyIcon at the small system icon size; a
                // missing resource or a load error falls back to the generic application icon.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SkyIcon"))
                {
                    if (s != null) return new Icon(s, SystemInformation.SmallIconSize);
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        // Dunkles Menü; der gewählte Eintrag wird in der Akzentfarbe hinterlegt und umrandet.
        private class DunklerRenderer : ToolStripProfessionalRenderer
        {
            private readonly Color Akzent;

            /// <summary>
            /// Colors come from DunkleFarben, and turning RoundedEdges off gives square menu
            /// corners.
            /// </summary>
            public DunklerRenderer(string akzent) : base(new DunkleFarben())
            {
                Akzent = ColorTranslator.FromHtml(akzent);
                RoundedEdges = false;
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                // The background is inset two pixels on each side; selected enabled items get the
                // accent at alpha 40 with a border at alpha 110, and others get the plain
                // background.
                Rectangle r = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
                using (SolidBrush p = new SolidBrush(e.Item.Selected && e.Item.Enabled
                    ? Color.FromArgb(40, Akzent) : Color.FromArgb(22, 25, 27)))
                    e.Graphics.FillRectangle(p, r);
                if (e.Item.Selected && e.Item.Enabled)
                {
                    using (Pen rand = new Pen(Color.FromArgb(110, Akzent)))
                        e.Graphics.DrawRectangle(rand, r.X, r.Y, r.Width - 1, r.Height - 1);
                }
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Only selected, enabled menu items switch to white text; labels keep their own
                // color.
                if (e.Item.Selected && e.Item.Enabled && e.Item is ToolStripMenuItem)
                {
                    e.TextColor = Color.White;
                }
                base.OnRenderItemText(e);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                // Draws one vertically centered line with 6-pixel side margins instead of the base
                // separator.
                int y = e.Item.Height / 2;
                using (Pen p = new Pen(Color.FromArgb(42, 46, 49)))
                    e.Graphics.DrawLine(p, 6, y, e.Item.Width - 6, y);
            }
        }

        /// <summary>
        /// Color table for the parts the renderer does not draw itself; background, image margin,
        /// borders and separators share two colors.
        /// </summary>
        private class DunkleFarben : ProfessionalColorTable
        {
            private static readonly Color Grund = Color.FromArgb(22, 25, 27);
            private static readonly Color Rand = Color.FromArgb(46, 51, 54);

            public override Color ToolStripDropDownBackground { get { return Grund; } }
            public override Color ImageMarginGradientBegin { get { return Grund; } }
            public override Color ImageMarginGradientMiddle { get { return Grund; } }
            public override Color ImageMarginGradientEnd { get { return Grund; } }
            public override Color MenuBorder { get { return Rand; } }
            public override Color MenuItemBorder { get { return Rand; } }
            public override Color SeparatorDark { get { return Rand; } }
            public override Color SeparatorLight { get { return Grund; } }
        }
    }
}
