/*
 * Builds a borderless dialog for editing the two lines of Discord text, with chips that insert
 * placeholders and markup at the cursor, and a preview that fills both lines with sample values.
 * Aufbauen creates the whole layout and keeps the two text boxes and the two preview blocks in
 * fields. Every text change calls Vorschau, which runs the lines through Claude.Werte and
 * Claude.Gestalten. Zeigen places the layout in a modal window, and Bild renders it without a
 * window into a PNG file. On saving, a line equal to its default is written as null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace ClaudeDiscord
{
    public class TextEditor
    {
        /// <summary>
        /// Brushes, styles and the Mono font are all looked up in this dictionary by key.
        /// </summary>
        private readonly ResourceDictionary R;
        /// <summary>
        /// Stays null when the layout is built through Bild, which is why each handler checks it
        /// before dragging or closing.
        /// </summary>
        private Window W;
        /// <summary>
        /// Letzte is the text box that last had focus; inserted text goes there.
        /// </summary>
        private TextBox Z1, Z2, Letzte; private TextBlock V1, V2;
        public TextEditor(ResourceDictionary r) { R = r; }
        private Brush B(string k) { return (Brush)R[k]; }
        private FontFamily Mono { get { return (FontFamily)R["Mono"]; } }

        private TextBlock Klein(string t) { return new TextBlock { Text = t, FontFamily = Mono, FontSize = 10.5, Foreground = B("Faint"), Margin = new Thickness(0,10,0,4) }; }
        private TextBox Feld(string text)
        {
            TextBox t = new TextBox {
                Text = text, FontFamily = Mono, FontSize = 12.5, Foreground = B("Tx"), CaretBrush = B("Acc"), SelectionBrush = B("Acc50"),
                Background = new SolidColorBrush(Color.FromArgb(0x4D,0,0,0)), BorderBrush = B("Bd"), BorderThickness = new Thickness(1),
                Padding = new Thickness(7,5,7,5), TextWrapping = TextWrapping.Wrap
            };
            // Tracking focus here lets chip clicks, which never take focus, know which line to
            // edit.
            t.GotFocus += delegate { Letzte = t; t.BorderBrush = B("Acc50"); };
            t.LostFocus += delegate { t.BorderBrush = B("Bd"); };
            // Every keystroke refreshes the preview.
            t.TextChanged += delegate { Vorschau(); };
            return t;
        }
        private Button Chip(string text, string tip, Action klick)
        {
            // Focusable is false so that clicking a chip leaves keyboard focus in the text box
            // being edited.
            Button b = new Button { Style = (Style)R["BtnLeise"], Content = text, FontFamily = Mono, FontSize = 11, Padding = new Thickness(7,2,7,2), Margin = new Thickness(0,0,5,5), ToolTip = tip, Focusable = false };
            b.Click += delegate { klick(); };
            return b;
        }

        // fügt am Cursor ein, umschließt eine Markierung
        private void Einfuegen(string vor, string nach)
        {
            TextBox z = Letzte ?? Z1;
            int a = z.SelectionStart, n = z.SelectionLength;
            string mitte = z.Text.Substring(a, n);
            // With "abc", "b" selected (a=1, n=1), and "**" on both sides, the text becomes
            // "a**b**c".
            z.Text = z.Text.Substring(0, a) + vor + mitte + nach + z.Text.Substring(a + n);
            z.Focus();
            // After wrapping a selection, or after a placeholder with an empty nach, the caret
            // goes behind the inserted text (6 in the example above). An empty "**" pair leaves it
            // between the markers; "ab" with a=1 becomes "a****b" with the caret at 3.
            if (n > 0 || nach == "") z.SelectionStart = a + vor.Length + mitte.Length + nach.Length;
            else z.SelectionStart = a + vor.Length;
            z.SelectionLength = 0;
        }

        private void Vorschau()
        {
            // Does nothing until Aufbauen has created the preview blocks.
            if (V1 == null) return;
            Einstellungen s = Programm.EinstellungenLesen();
            DateTime heute = DateTime.Today;
            // Fixed sample values, used only for the preview.
            Anzeige a = new Anzeige { Plan = "Claude Max", Taetigkeit = "schreibt Code", FuenfProzent = 13, WocheProzent = 2,
                Token = new VerbrauchStand { FuenfToken = 1600000, WocheToken = 15000000, ProMinute = 12000, ProStunde = 320000 },
                FuenfResetZeit = DateTime.Now.AddMinutes(33),
                WocheResetZeit = heute.AddDays((6 - (int)heute.DayOfWeek + 7) % 7).AddHours(2) };
            Dictionary<string, string> werte = Claude.Werte(a, s);
            string z1 = Claude.Gestalten(Z1.Text, werte);
            string z2 = Claude.Gestalten(Z2.Text, werte);
            // A result shorter than two characters is shown as "Claude".
            V1.Text = z1.Length < 2 ? "Claude" : z1;
            V2.Text = s.Verbrauch ? z2 : "(Verbrauch ist ausgeschaltet)";
        }

        public void Zeigen(Window besitzer)
        {
            // Width 620 is the same width Bild lays out at; the height follows the content.
            W = new Window {
                Owner = besitzer, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height, Width = 620,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Title = "Discord-Text"
            };
            // Merging R lets the styles and brushes referenced by key resolve inside this window.
            W.Resources.MergedDictionaries.Add(R);
            W.Content = Aufbauen();
            // Escape closes the dialog without saving.
            W.KeyDown += delegate(object s, KeyEventArgs k) { if (k.Key == Key.Escape) W.Close(); };
            W.ShowDialog();
        }

        /// <summary>
        /// Renders the dialog layout without a window to textfenster.png in ordner; r has to be a
        /// ResourceDictionary.
        /// </summary>
        public static void Bild(object r, string ordner)
        {
            TextEditor e = new TextEditor((ResourceDictionary)r);
            FrameworkElement root = e.Aufbauen();
            root.Resources.MergedDictionaries.Add(e.R);
            // Without a window, nothing lays the tree out, so Measure and Arrange have to run
            // before Render, or the element would have no size.
            root.Measure(new Size(620, double.PositiveInfinity));
            root.Arrange(new Rect(0, 0, 620, root.DesiredSize.Height));
            root.UpdateLayout();
            // 144 dpi is 1.5 times 96, so the 620-unit width becomes 930 pixels, and the height is
            // scaled the same way.
            RenderTargetBitmap bmp = new RenderTargetBitmap(930, (int)(root.DesiredSize.Height * 1.5), 144, 144, PixelFormats.Pbgra32);
            bmp.Render(root);
            PngBitmapEncoder enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream f = File.Create(Path.Combine(ordner, "textfenster.png"))) enc.Save(f);
        }

        private FrameworkElement Aufbauen()
        {
            // A line stored as null falls back to its default text.
            Einstellungen s = Programm.EinstellungenLesen();
            Border dach = new Border { CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromRgb(0x16, 0x18, 0x1A)), BorderBrush = B("Bd"), BorderThickness = new Thickness(1), Padding = new Thickness(16,12,16,14), Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.55 } };
            StackPanel stapel = new StackPanel();

            DockPanel k = new DockPanel { Background = Brushes.Transparent };
            // DragMove throws unless the left button is pressed; such exceptions are ignored.
            k.MouseLeftButtonDown += delegate { try { if (W != null) W.DragMove(); } catch { } };
            Button x = new Button { Style = (Style)R["BtnFenster"], Content = "✕", ToolTip = "Schließen" };
            x.Click += delegate { if (W != null) W.Close(); };
            // The close button is docked right before the title is added, so the title takes the
            // remaining space.
            DockPanel.SetDock(x, Dock.Right);
            k.Children.Add(x);
            k.Children.Add(new TextBlock { Text = "Discord-Text anpassen", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = B("Tx"), VerticalAlignment = VerticalAlignment.Center });
            stapel.Children.Add(k);

            stapel.Children.Add(Klein("ZEILE 1"));
            Z1 = Feld(s.Zeile1 ?? Claude.StandardZeile1);
            stapel.Children.Add(Z1);
            stapel.Children.Add(Klein("ZEILE 2"));
            Z2 = Feld(s.Zeile2 ?? Claude.StandardZeile2);
            stapel.Children.Add(Z2);

            stapel.Children.Add(Klein("EINFÜGEN"));
            WrapPanel li = new WrapPanel();
            string[,] schalter = { { "plan", "Abo, z. B. Claude Max" }, { "act", "Was Claude gerade macht" }, { "5h%", "5-Stunden-Verbrauch in Prozent" },
                { "w%", "Wochen-Verbrauch in Prozent" }, { "5h-time", "Reset 5h: Restzeit (4H 25M) oder Uhrzeit (Do. 00:00), je nach Schalter Uhrzeit" },
                { "w-time", "Reset Woche: Restzeit (6D 06H) oder Tag und Uhrzeit (Mi. 02:00), je nach Schalter Uhrzeit" },
                { "5h-left", "Restzeit bis zum 5h-Reset: 4H 25M" }, { "5h-at", "Uhrzeit des 5h-Resets: 19:00 oder Do. 00:00" },
                { "w-left", "Restzeit bis zum Wochen-Reset: 6D 06H" }, { "w-at", "Wochen-Reset: Mi. 02:00" },
                { "5h-tok", "Token im laufenden 5h-Block" }, { "w-tok", "Token der letzten 7 Tage" },
                { "tpm", "Tempo jetzt: Token pro Minute (Schnitt der letzten 15 Minuten)" }, { "tph", "Schnitt im laufenden 5h-Block: Token pro Stunde" } };
            // n is declared inside the loop, so each delegate captures its own name, such as
            // "plan", and inserts "{plan}".
            for (int i = 0; i < schalter.GetLength(0); i++) { string n = schalter[i, 0];
                li.Children.Add(Chip("{" + n + "}", schalter[i, 1], delegate { Einfuegen("{" + n + "}", ""); })); }
            stapel.Children.Add(li);
            WrapPanel ma = new WrapPanel();
            string[,] formen = { { "**", "fett", "Fett" }, { "*", "kursiv", "Kursiv (Zahlen gibt es nicht kursiv)" }, { "***", "fett kursiv", "Fett und kursiv" },
                { "__", "unterstrichen", "Unterstrichen" }, { "~~", "durch", "Durchgestrichen" }, { "`", "mono", "Schreibmaschine" } };
            for (int i = 0; i < formen.GetLength(0); i++) { string n = formen[i, 0];
                // The label shows the marker around a sample word, such as "**fett**"; with a
                // selection, the click wraps it.
                ma.Children.Add(Chip(n + formen[i, 1] + n, formen[i, 2] + ". Markierten Text umschließen",
                    delegate { Einfuegen(n, n); })); }
            string[,] schrift = { { "serif", "Serif fett" }, { "script", "Schreibschrift" }, { "frak", "Fraktur" }, { "dbl", "Doppelstrich" } };
            for (int i = 0; i < schrift.GetLength(0); i++) { string n = schrift[i, 0];
                // Inserts an opening and closing tag pair, such as [frak] and [/frak].
                ma.Children.Add(Chip("[" + n + "]", schrift[i, 1] + ". Markierten Text umschließen",
                    delegate { Einfuegen("[" + n + "]", "[/" + n + "]"); })); }
            stapel.Children.Add(ma);

            stapel.Children.Add(Klein("VORSCHAU"));
            Border vorschau = new Border { CornerRadius = new CornerRadius(8), Background = B("Card"), BorderBrush = B("Bd"), BorderThickness = new Thickness(1), Padding = new Thickness(10,7,10,8) };
            StackPanel inhalt = new StackPanel();
            inhalt.Children.Add(new TextBlock { Text = "Claude Code", FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = B("Tx") });
            V1 = new TextBlock { FontSize = 12.5, Foreground = B("Tx"), TextTrimming = TextTrimming.CharacterEllipsis };
            V2 = new TextBlock { FontSize = 12.5, Foreground = B("Dim"), TextTrimming = TextTrimming.CharacterEllipsis };
            inhalt.Children.Add(V1); inhalt.Children.Add(V2);
            vorschau.Child = inhalt;
            stapel.Children.Add(vorschau);
            stapel.Children.Add(new TextBlock { Text = "Trenner: • · |   Ein Teil dazwischen verschwindet, wenn sein Wert fehlt oder abgeschaltet ist.",
                FontSize = 11, Foreground = B("Faint"), Margin = new Thickness(2,6,0,0), TextWrapping = TextWrapping.Wrap });

            DockPanel unten = new DockPanel { Margin = new Thickness(0,12,0,0), LastChildFill = false };
            Button zu = new Button { Style = (Style)R["BtnLeise"], Content = "Standard", Padding = new Thickness(12,5,12,5) };
            // Only resets the fields; nothing is stored until Speichern is clicked.
            zu.Click += delegate { Z1.Text = Claude.StandardZeile1; Z2.Text = Claude.StandardZeile2; };
            Button ja = new Button { Style = (Style)R["BtnPri"], Content = "Speichern", Padding = new Thickness(16,5,16,5), Margin = new Thickness(8,0,0,0), IsDefault = true };
            ja.Click += delegate {
                // Settings are read again here, so every other field keeps its stored value.
                Einstellungen neu = Programm.EinstellungenLesen();
                // Text is trimmed before comparing, and a line equal to the default is stored as
                // null.
                neu.Zeile1 = Z1.Text.Trim() == Claude.StandardZeile1 ? null : Z1.Text.Trim();
                neu.Zeile2 = Z2.Text.Trim() == Claude.StandardZeile2 ? null : Z2.Text.Trim();
                Programm.EinstellungenSchreiben(neu);
                if (W != null) W.Close();
            };
            Button nein = new Button { Style = (Style)R["Btn"], Content = "Abbrechen", Padding = new Thickness(12,5,12,5), IsCancel = true };
            nein.Click += delegate { if (W != null) W.Close(); };
            // Both ja and nein dock right, and ja is added first, so it ends up rightmost;
            // LastChildFill is false, so nein is not stretched.
            DockPanel.SetDock(zu, Dock.Left); DockPanel.SetDock(ja, Dock.Right); DockPanel.SetDock(nein, Dock.Right);
            unten.Children.Add(zu); unten.Children.Add(ja); unten.Children.Add(nein);
            stapel.Children.Add(unten);

            dach.Child = stapel;
            // First fill of the preview, now that V1 and V2 exist.
            Vorschau();
            return dach;
        }
    }
}
