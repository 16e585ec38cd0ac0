/*
 * Builds and refreshes a two-column status view. The left card previews how the presence appears
 * in Discord, and holds six setting switches, the connection dots and a button for the text
 * editor. The right column holds a usage card with a 5-hour bar and a weekly bar, plus a token
 * card with 24 columns. Bauen must run before BauenRechts, because every helper reads the resource
 * dictionary that only Bauen stores. Aktualisieren then pushes each new state dictionary into the
 * controls both build methods created. Size changes on the left card and on the token card call
 * Angleichen, which stretches the token card until both columns have the same height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sky;

namespace ClaudeDiscord
{
    /// <summary>
    /// Keeps references to the controls created in Bauen, DiscordKarte, BauenRechts and TokenKarte,
    /// so that Aktualisieren can change them later. These fields stay null until those methods have
    /// run.
    /// </summary>
    public class Ansicht : IStatusTeil
    {
        readonly AppInfo A;
        /// <summary>
        /// Set only by Bauen. B, Mono, Karte, Ueberschrift, Schalter and PunktText all index into
        /// it, so they fail with a null reference before Bauen has run.
        /// </summary>
        ResourceDictionary R;

        // Linke Spalte: so sieht es in Discord aus
        TextBlock TxtDetails, TxtState, TxtZeit, TxtLeer, TxtLinks, TxtRechts;
        StackPanel ZeitZeile;
        Grid BalkenZeile;
        Border DcKarte;
        GifBild Gross, Klein;
        CheckBox ChkAbo, ChkTaetigkeit, ChkVerbrauch, ChkReset, ChkUhrzeit, ChkCountdown;
        Button BtnSchrift;
        /// <summary>
        /// Starts at ScaleX 0, so the preview's countdown bar is empty until Aktualisieren sets a
        /// fraction of the 5-hour block.
        /// </summary>
        ScaleTransform BalkenSkala = new ScaleTransform(0, 1);
        Balken Fuenf, Woche;
        Border QuelleTag;
        TextBlock QuelleText;
        TextBlock TxtTempo, TxtTokenUnten, TxtDcKopf;
        Grid Saeulen;
        /// <summary>
        /// Token count for each column, one slot per column. Index 23 is the rightmost column,
        /// which the token card's tooltip describes as now. TokenSetzen replaces the whole array
        /// rather than editing it.
        /// </summary>
        long[] Werte = new long[24];
        // Spaltenhoehen angleichen: die rechte richtet sich nach der linken
        Border Links, Token;
        // Verbindungspunkte Discord / Claude
        Ellipse DiscordPunkt, ClaudePunkt;
        TextBlock DiscordText, ClaudeText;

        public Ansicht(AppInfo a)
        {
            A = a;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the resource under this key is not a Brush.
        /// </summary>
        Brush B(string k)
        {
            return (Brush)R[k];
        }

        FontFamily Mono
        {
            get { return (FontFamily)R["Mono"]; }
        }

        /// <summary>
        /// Shared frame for the left card, the usage card and the token card, so all three keep the
        /// same corners, border and padding.
        /// </summary>
        Border Karte()
        {
            return new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                BorderBrush = B("Bd"), Background = B("Card"),
                Padding = new Thickness(12, 9, 12, 10)
            };
        }

        TextBlock Ueberschrift(string t)
        {
            return new TextBlock
            {
                Text = t, FontFamily = Mono, FontSize = 10.5, Foreground = B("Faint"),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // linke Spalte: so sieht das im Discord-Profil aus ---------------

        public FrameworkElement Bauen(ResourceDictionary r)
        {
            // Must be assigned before any helper call below, because all of them read R.
            R = r;
            Border karte = Karte();

            // LastChildFill is false, so no child stretches into the leftover height. Any extra
            // space stays empty between the switches and the lower divider.
            DockPanel stapel = new DockPanel { LastChildFill = false };

            TextBlock kopf = Ueberschrift("SO SIEHT ES IN DISCORD AUS");
            DockPanel.SetDock(kopf, Dock.Top);

            TxtLeer = new TextBlock
            {
                FontSize = 12.5, Foreground = B("Dim"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(TxtLeer, Dock.Top);

            DcKarte = DiscordKarte();
            DockPanel.SetDock(DcKarte, Dock.Top);

            // Schalter
            UniformGrid sch = new UniformGrid { Columns = 3 };
            DockPanel.SetDock(sch, Dock.Top);
            sch.Margin = new Thickness(0, 9, 0, 0);

            // Each switch gets a setter that changes only its own settings field. Schalter's click
            // handler then saves the whole settings object at once.
            ChkAbo = Schalter("Abo", delegate(Einstellungen e, bool an) { e.Abo = an; });
            ChkTaetigkeit = Schalter("Tätigkeit", delegate(Einstellungen e, bool an) { e.Taetigkeit = an; });
            ChkVerbrauch = Schalter("Verbrauch", delegate(Einstellungen e, bool an) { e.Verbrauch = an; });
            ChkReset = Schalter("Reset", delegate(Einstellungen e, bool an) { e.Reset = an; });
            ChkUhrzeit = Schalter("Uhrzeit", delegate(Einstellungen e, bool an) { e.Uhrzeit = an; });
            // The switch labelled "Balken" controls the Countdown setting.
            ChkCountdown = Schalter("Balken", delegate(Einstellungen e, bool an) { e.Countdown = an; });
            ChkCountdown.ToolTip = "An: Discord zeigt „Schaut Claude Code zu“ mit Balken für den 5H-Block bis zum Reset.\nDas kleine Spiele-Symbol hinter deinem Namen (z. B. im Sprachkanal) verschwindet dann.\n\nAus: „Spielt Claude Code“ mit Zeit seit dem Start, das Symbol hinter dem Namen ist da.";
            // The long tooltip stays open for 20 seconds (20000 ms) and appears after 250 ms.
            ToolTipService.SetShowDuration(ChkCountdown, 20000);
            ToolTipService.SetInitialShowDelay(ChkCountdown, 250);
            ChkUhrzeit.ToolTip = "An: Uhrzeit des Resets (Do. 00:00 / Mi. 02:00). Aus: Restzeit (4H 25M / 6D 06H)";
            ChkReset.ToolTip = "Restzeit bis zum neuen 5-Stunden-Block und Tag des Wochen-Resets dazuschreiben";
            ChkAbo.ToolTip = "Abo (z. B. Claude Max) in Discord zeigen";
            ChkTaetigkeit.ToolTip = "Was Claude gerade macht, in Discord zeigen";
            ChkVerbrauch.ToolTip = "Verbrauch (5 Stunden und Woche) in Discord zeigen";
            sch.Children.Add(ChkAbo);
            sch.Children.Add(ChkTaetigkeit);
            sch.Children.Add(ChkVerbrauch);
            sch.Children.Add(ChkReset);
            sch.Children.Add(ChkUhrzeit);
            sch.Children.Add(ChkCountdown);

            // Trennstrich und Reihe der Verbindungs-Anzeige
            Border linie = new Border
            {
                Height = 1, Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                Margin = new Thickness(0, 9, 0, 9)
            };
            DockPanel.SetDock(linie, Dock.Top);

            // Connection row: the Discord dot and text, then the Claude dot and text, with an 18
            // px gap before the Claude dot. PunktSetzen fills in colours and text on each refresh.
            StackPanel conn = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(conn, Dock.Top);
            DiscordPunkt = Punkt();
            DiscordText = PunktText();
            ClaudePunkt = Punkt();
            ClaudeText = PunktText();
            ClaudePunkt.Margin = new Thickness(18, 0, 0, 0);
            conn.Children.Add(DiscordPunkt);
            conn.Children.Add(DiscordText);
            conn.Children.Add(ClaudePunkt);
            conn.Children.Add(ClaudeText);

            // Button ganz unten links
            DockPanel boden = new DockPanel();
            DockPanel.SetDock(boden, Dock.Bottom);
            TextBlock beschriftung = new TextBlock
            {
                Text = "Discord-Text", FontSize = 12.5, Foreground = B("Dim"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0)
            };
            BtnSchrift = new Button
            {
                Style = (Style)R["Btn"], HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 3, 10, 3), FontSize = 12, Content = "Anpassen"
            };
            BtnSchrift.ToolTip = "Eigener Text mit Platzhaltern und BB-Code ([b]fett[/b], [i]kursiv[/i] ...)";
            // A new editor is created on every click and gets the shared resources plus the window
            // that contains the button.
            BtnSchrift.Click += delegate { new TextEditor(R).Zeigen(Window.GetWindow(BtnSchrift)); };
            boden.Children.Add(beschriftung);
            boden.Children.Add(BtnSchrift);
            stapel.Children.Add(boden);

            Border trenner = new Border
            {
                Height = 1, Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                Margin = new Thickness(0, 8, 0, 9)
            };
            DockPanel.SetDock(trenner, Dock.Bottom);
            stapel.Children.Add(trenner);

            // In a DockPanel the order of adding decides placement. Bottom items added first take
            // the lowest space, so boden sits at the very bottom with trenner above it. The Top
            // items then stack downward in the order added: connection row, divider, heading,
            // empty-state text, preview card, switches.
            stapel.Children.Add(conn);
            stapel.Children.Add(linie);
            stapel.Children.Add(kopf);
            stapel.Children.Add(TxtLeer);
            stapel.Children.Add(DcKarte);
            stapel.Children.Add(sch);

            karte.Child = stapel;
            Links = karte;
            // Paired with the handler on the token card in TokenKarte, so a height change in
            // either column levels them again.
            karte.SizeChanged += delegate { Angleichen(); };
            return karte;
        }

        // Spaltenhöhen ----------------------------------------------------

        void Angleichen()
        {
            // Does nothing until both Bauen and BauenRechts have run, since each sets one of these
            // two fields.
            if (Links == null || Token == null) return;

            FrameworkElement spalte = Token;
            // Walks up the logical parent and falls back to the visual parent where there is none,
            // until it reaches the element named "RechteSpalte". If no such ancestor exists, spalte
            // ends up null and nothing changes.
            while (spalte != null && spalte.Name != "RechteSpalte")
                spalte = (spalte.Parent ?? VisualTreeHelper.GetParent(spalte)) as FrameworkElement;
            // Skips the work before layout has given both columns a real height.
            if (spalte == null || spalte.ActualHeight <= 0 || Links.ActualHeight <= 0) return;

            // Token-Karte so weit strecken, dass die rechte Spalte so hoch wie die linke ist
            double diff = Links.ActualHeight - spalte.ActualHeight;
            if (Math.Abs(diff) < 0.5) return;
            Token.Height = Math.Max(64, Token.ActualHeight + diff);
        }

        /// <summary>
        /// Splits a 0xAARRGGBB value into its channels. For example, 0x14FFFFFF gives alpha 20 on
        /// white. Freezing makes the brush immutable, so the static instances below can be shared
        /// by every control.
        /// </summary>
        static SolidColorBrush Dc(uint argb)
        {
            byte a = (byte)(argb >> 24), r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
            SolidColorBrush s = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            s.Freeze();
            return s;
        }

        // wie Discord den Status anzeigt
        static readonly SolidColorBrush DcGrund = Dc(0xFF232428);
        static readonly SolidColorBrush DcRand = Dc(0x14FFFFFF);
        static readonly SolidColorBrush DcWeiss = Dc(0xFFF2F3F5);
        static readonly SolidColorBrush DcText = Dc(0xFFB5BAC1);
        static readonly SolidColorBrush DcKopf = Dc(0xFFDBDEE1);
        static readonly SolidColorBrush DcSpur = Dc(0xFF4E5058);
        static readonly SolidColorBrush DcGruen = Dc(0xFF23A55A);
        /// <summary>
        /// A WPF fallback list: the first family in the list that is installed is used.
        /// </summary>
        static readonly FontFamily DcSchrift = new FontFamily("Segoe UI Variable Text, Segoe UI");

        // So sieht der Status in Discord aus: Balken und Zeiten, nicht Token
        Border DiscordKarte()
        {
            // Uses the fixed Discord-like brushes above instead of theme resources, so the preview
            // looks the same under any theme. The caller keeps the returned card in DcKarte for
            // toggling its visibility.
            Border karte = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = DcGrund, BorderBrush = DcRand, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 12),
                Margin = new Thickness(0, 10, 0, 0)
            };
            StackPanel innen = new StackPanel();

            // "Schaut Claude Code zu" / "Spielt Claude Code" ---------------
            DockPanel kopf = new DockPanel();
            TextBlock drei = new TextBlock
            {
                Text = "•••", FontSize = 9, Foreground = DcText, VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(drei, Dock.Right);
            kopf.Children.Add(drei);
            TxtDcKopf = new TextBlock
            {
                Text = "Schaut Claude Code zu", FontFamily = DcSchrift, FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = DcKopf
            };
            kopf.Children.Add(TxtDcKopf);
            innen.Children.Add(kopf);

            Grid zeile = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // fallbild is added before grossRahmen, so it lies beneath the large image in the same
            // 72×72 cell.
            Grid bild = new Grid { Width = 72, Height = 72, VerticalAlignment = VerticalAlignment.Top };
            ContentControl fallbild = new ContentControl
            {
                Template = (ControlTemplate)R["Symbol"], Width = 72, Height = 72
            };
            Gross = new GifBild(144) { Width = 72, Height = 72 };
            Border grossRahmen = new Border
            {
                CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Child = Gross, Width = 72, Height = 72
            };
            // ClipToBounds on a Border clips only to its rectangle, so this rounded-rectangle
            // geometry is what actually rounds the image corners.
            grossRahmen.Clip = new RectangleGeometry(new Rect(0, 0, 72, 72), 8, 8);
            bild.Children.Add(fallbild);
            bild.Children.Add(grossRahmen);
            // The 22 px image is clipped to a circle of radius 11. Its 28 px frame, filled with
            // the card background, leaves a 3 px ring around it. The -6 margins push the badge
            // past the large image's bottom-right corner.
            Klein = new GifBild(48) { Width = 22, Height = 22 };
            Klein.Clip = new EllipseGeometry(new Point(11, 11), 11, 11);
            Border kleinRahmen = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = DcGrund,
                Child = Klein, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -6, -6)
            };
            bild.Children.Add(kleinRahmen);
            zeile.Children.Add(bild);

            StackPanel text = new StackPanel
            { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            TxtDetails = new TextBlock
            {
                FontFamily = DcSchrift, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = DcWeiss, TextTrimming = TextTrimming.CharacterEllipsis
            };
            TxtState = new TextBlock
            {
                FontFamily = DcSchrift, FontSize = 12.5, Foreground = DcText,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0)
            };
            text.Children.Add(TxtDetails);
            text.Children.Add(TxtState);

            // "seit …" wie Discord: Symbol plus Zeit
            ZeitZeile = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            // Draws a small screen shape (a rectangle and a stand line), scaled uniformly into
            // 12×11 px with a green stroke.
            Path uhr = new Path
            {
                Data = Geometry.Parse("M3,4 H21 V16 H3 Z M8,20 H16"),
                Stroke = DcGruen, StrokeThickness = 2.2, Stretch = Stretch.Uniform,
                Width = 12, Height = 11, VerticalAlignment = VerticalAlignment.Center,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            TxtZeit = new TextBlock
            {
                FontFamily = DcSchrift, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = DcGruen, Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ZeitZeile.Children.Add(uhr);
            ZeitZeile.Children.Add(TxtZeit);
            text.Children.Add(ZeitZeile);

            // Balken mit Zeiten links und rechts (Countdown)
            BalkenZeile = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            BalkenZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BalkenZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BalkenZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TxtLinks = new TextBlock { FontFamily = DcSchrift, FontSize = 11.5, Foreground = DcText, VerticalAlignment = VerticalAlignment.Center };
            TxtRechts = new TextBlock { FontFamily = DcSchrift, FontSize = 11.5, Foreground = DcText, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(TxtRechts, 2);
            Grid bandzeile = new Grid { Height = 4, Margin = new Thickness(8, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bandzeile, 1);
            bandzeile.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = DcSpur });
            // The white fill sits over the grey track and is scaled horizontally by BalkenSkala
            // from its left edge. With RenderTransformOrigin (0, 0.5), a ScaleX of 0.5 shows the
            // left half.
            bandzeile.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = DcWeiss, RenderTransformOrigin = new Point(0, 0.5), RenderTransform = BalkenSkala });
            BalkenZeile.Children.Add(TxtLinks);
            BalkenZeile.Children.Add(bandzeile);
            BalkenZeile.Children.Add(TxtRechts);
            text.Children.Add(BalkenZeile);

            zeile.Children.Add(text);
            innen.Children.Add(zeile);
            karte.Child = innen;
            return karte;
        }

        /// <summary>
        /// Negative spans become zero. Hours come from TotalHours, so days fold into the hour
        /// count. Examples: 4h25m10s gives "4:25:10", 7m3s gives "7:03", and 5h with stundenImmer
        /// gives "05:00:00".
        /// </summary>
        static string Uhr(TimeSpan z, bool stundenImmer)
        {
            if (z < TimeSpan.Zero) z = TimeSpan.Zero;
            int h = (int)z.TotalHours;
            if (h <= 0 && !stundenImmer) return z.ToString(@"m\:ss");
            return h.ToString(stundenImmer ? "00" : "0") + ":" + z.ToString(@"mm\:ss");
        }

        Ellipse Punkt()
        {
            return new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        }

        TextBlock PunktText()
        {
            return new TextBlock
            {
                FontSize = 12, Foreground = B("Dim"), Margin = new Thickness(7, 0, 0, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Colour choice: theme accent when connected, amber when warnung is set, grey otherwise.
        /// Only the accent and amber states get a glow. A new brush and effect are created on every
        /// call.
        /// </summary>
        void PunktSetzen(Ellipse p, TextBlock t, bool an, string text, bool warnung)
        {
            Color farbe = an ? ((SolidColorBrush)B("Acc")).Color
                : warnung ? Color.FromRgb(0xFF, 0xB0, 0x20)
                : Color.FromRgb(0x5D, 0x68, 0x62);
            p.Fill = new SolidColorBrush(farbe);
            // Schein nur beim leuchtenden Punkt
            p.Effect = (an || warnung) ? new DropShadowEffect
            { Color = farbe, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.8 } : null;
            t.Text = text;
        }

        // rechte Spalte: Verbrauch ----------------------------------------

        public FrameworkElement BauenRechts(ResourceDictionary r)
        {
            // The r parameter is used only for the "Tag" style. Karte, B and Mono still read the
            // field R, so Bauen must have run first.
            Border a = Karte();
            StackPanel rechts = new StackPanel();

            DockPanel kopf = new DockPanel { LastChildFill = false };
            kopf.Children.Add(Ueberschrift("VERBRAUCH"));
            QuelleText = new TextBlock { FontFamily = Mono, FontSize = 10.5, Foreground = B("Acc") };
            QuelleTag = new Border { Style = (Style)r["Tag"], Child = QuelleText, Padding = new Thickness(6, 0, 6, 1) };
            DockPanel.SetDock(QuelleTag, Dock.Right);
            kopf.Children.Add(QuelleTag);
            rechts.Children.Add(kopf);

            // Each Balken gets this view so it can reach B and Mono while building its controls.
            Fuenf = new Balken(this, "5 Stunden");
            Woche = new Balken(this, "Woche");
            rechts.Children.Add(Fuenf.Wurzel);
            rechts.Children.Add(Woche.Wurzel);
            a.Child = rechts;

            // So viel laeuft gerade (letzte Minuten), mit Saeulen der letzten Stunden
            StackPanel stapel = new StackPanel();
            stapel.Children.Add(a);
            stapel.Children.Add(TokenKarte());
            return stapel;
        }

        Border TokenKarte()
        {
            Border a = Karte();
            a.Margin = new Thickness(0, 10, 0, 0);
            // Stored for Angleichen. This is the only element whose height Angleichen changes.
            Token = a;
            a.SizeChanged += delegate { Angleichen(); };

            DockPanel inhalt = new DockPanel();

            DockPanel kopf = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(kopf, Dock.Top);
            kopf.Children.Add(Ueberschrift("TOKEN · 2 STD"));
            TxtTempo = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("Tx") };
            DockPanel.SetDock(TxtTempo, Dock.Right);
            kopf.Children.Add(TxtTempo);
            inhalt.Children.Add(kopf);

            Saeulen = new Grid { MinHeight = 14, Margin = new Thickness(0, 6, 0, 0) };
            // Builds 24 equal-width columns, each holding one bottom-aligned bar that starts at 2
            // px. SaeulenZeichnen later finds these bars by child index.
            for (int i = 0; i < 24; i++)
            {
                Saeulen.ColumnDefinitions.Add(new ColumnDefinition());
                Border saeule = new Border
                {
                    CornerRadius = new CornerRadius(1.5), Background = B("Acc"),
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(1, 0, 1, 0),
                    Height = 2
                };
                Grid.SetColumn(saeule, i);
                Saeulen.Children.Add(saeule);
            }

            TxtTokenUnten = new TextBlock
            {
                FontFamily = Mono, FontSize = 10.5, Foreground = B("Faint"),
                Margin = new Thickness(0, 5, 0, 0)
            };
            DockPanel.SetDock(TxtTokenUnten, Dock.Bottom);
            inhalt.Children.Add(TxtTokenUnten);
            inhalt.Children.Add(Saeulen);

            // Bar heights come from Saeulen.ActualHeight, so they must be redrawn whenever the
            // grid resizes.
            Saeulen.SizeChanged += delegate { SaeulenZeichnen(); };
            a.Child = inhalt;
            a.ToolTip = "Gezählt aus Claudes Protokoll: Säulen = Token je 5 Minuten, rechts ist jetzt";
            return a;
        }

        /// <summary>
        /// Missing keys give 0 through L. The "verlauf" values fill the array from index 0, and at
        /// most 24 are used. A shorter list leaves zeros in the rightmost columns. An entry that
        /// Convert.ToInt64 cannot convert throws.
        /// </summary>
        void TokenSetzen(Dictionary<string, object> st)
        {
            long proMin = L(st, "tpm");
            long proStunde = L(st, "tph");
            long heute = L(st, "heute");
            TxtTempo.Text = Verbrauch.Kurz(proMin) + "/min";
            TxtTokenUnten.Text = "Block " + Verbrauch.Kurz(proStunde) + "/h · heute " + Verbrauch.Kurz(heute);

            long[] daten = new long[24];
            object lauf;
            IEnumerable o = st != null && st.TryGetValue("verlauf", out lauf)
                ? lauf as IEnumerable : null;
            if (o != null)
            {
                int i = 0;
                foreach (object x in o)
                {
                    if (i >= 24) break;
                    daten[i++] = Convert.ToInt64(x);
                }
            }
            Werte = daten;
            SaeulenZeichnen();
        }

        void SaeulenZeichnen()
        {
            // Before layout, ActualHeight is 0, so 20 is used instead. The result is never below
            // 14.
            double hoehe = Math.Max(14, Saeulen.ActualHeight > 0 ? Saeulen.ActualHeight : 20);
            // Starting the maximum at 1 avoids dividing by zero when every value is 0.
            long hoechst = 1;
            foreach (long x in Werte) hoechst = Math.Max(hoechst, x);

            for (int i = 0; i < 24; i++)
            {
                Border saeule = (Border)Saeulen.Children[i];
                // Example: height 30, maximum 600. A value of 150 gives 7.5 px. A value of 10
                // would give 0.5 px and is raised to 3 px, so it stays visible. A zero value gets
                // the 2 px stub.
                saeule.Height = Werte[i] > 0 ? Math.Max(3, hoehe * Werte[i] / hoechst) : 2;
                // The newest column (index 23) is fully opaque, other filled columns are at 0.75,
                // and empty ones are at 0.15.
                saeule.Opacity = Werte[i] > 0 ? (i == 23 ? 1.0 : 0.75) : 0.15;
            }
        }

        // Schalter erzeugen -------------------------------------------------

        CheckBox Schalter(string titel, Action<Einstellungen, bool> setzen)
        {
            CheckBox c = new CheckBox
            {
                Style = (Style)R["Schalter"], Content = titel,
                Margin = new Thickness(0, 3, 14, 3), HorizontalAlignment = HorizontalAlignment.Left
            };
            // Reads the current settings on every click instead of keeping a copy, changes one
            // field and writes everything back at once.
            c.Click += delegate
            {
                Einstellungen e = Programm.EinstellungenLesen();
                setzen(e, c.IsChecked == true);
                Programm.EinstellungenSchreiben(e);
            };
            return c;
        }

        // Anzeige aktualisieren ------------------------------------------

        static string S(Dictionary<string, object> st, string k)
        {
            // S, D, L and J share one rule: a null dictionary, a missing key or a null value gives
            // null, null, 0 or false. D and L parse strings through Convert, so text that cannot
            // be read as a number throws FormatException.
            object o;
            return st != null && st.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : null;
        }

        static double? D(Dictionary<string, object> st, string k)
        {
            return st != null && st.TryGetValue(k, out object o) && o != null ? Convert.ToDouble(o) : (double?)null;
        }

        static long L(Dictionary<string, object> st, string k)
        {
            object o;
            return st != null && st.TryGetValue(k, out o) && o != null ? Convert.ToInt64(o) : 0;
        }

        static bool J(Dictionary<string, object> st, string k)
        {
            object o;
            // True only for a boxed bool true. A string "true" or a number gives false.
            return st != null && st.TryGetValue(k, out o) && o is bool && (bool)o;
        }

        public void Aktualisieren(bool laeuft, Dictionary<string, object> st)
        {
            // Called on every refresh; touches controls from both columns, so both build methods
            // must have run before it.
            Einstellungen e = Programm.EinstellungenLesen();

            // Schalter synchronisieren (nicht überschreiben, solange die Maus darauf liegt)
            if (!ChkAbo.IsMouseOver) ChkAbo.IsChecked = e.Abo;
            if (!ChkTaetigkeit.IsMouseOver) ChkTaetigkeit.IsChecked = e.Taetigkeit;
            if (!ChkVerbrauch.IsMouseOver) ChkVerbrauch.IsChecked = e.Verbrauch;
            if (!ChkReset.IsMouseOver) ChkReset.IsChecked = e.Reset;
            if (!ChkUhrzeit.IsMouseOver) ChkUhrzeit.IsChecked = e.Uhrzeit;
            if (!ChkCountdown.IsMouseOver) ChkCountdown.IsChecked = e.Countdown;
            // Uhrzeit only changes how the reset is written, so it is greyed out while Reset is
            // off.
            ChkUhrzeit.IsEnabled = e.Reset;

            // Verbindungen
            bool dc = laeuft && J(st, "discord");
            bool cl = laeuft && J(st, "claude");
            PunktSetzen(DiscordPunkt, DiscordText, dc, dc ? "Discord verbunden" : "Discord nicht gefunden", laeuft && !dc);
            PunktSetzen(ClaudePunkt, ClaudeText, cl, cl ? "Claude offen" : "Claude zu", false);

            // When not running, all four values are null or 0, so the preview card hides and no
            // timing row shows.
            string details = laeuft ? S(st, "details") : null;
            string state = laeuft ? S(st, "state") : null;
            long start = laeuft ? L(st, "start") : 0;
            long ende = laeuft ? L(st, "ende") : 0;

            // "so sieht es in Discord aus"
            bool an = details != null;
            DcKarte.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
            TxtLeer.Visibility = an ? Visibility.Collapsed : Visibility.Visible;
            TxtDetails.Text = details ?? "";
            TxtState.Text = state ?? "";
            TxtState.Visibility = !string.IsNullOrEmpty(state) ? Visibility.Visible : Visibility.Collapsed;
            // Not running gives the stopped message. Running with Claude open but no details means
            // it is waiting for Discord. Otherwise Claude is closed.
            if (!an)
                TxtLeer.Text = laeuft
                    ? (J(st, "claude") ? "Wartet auf Discord." : "Zeigt nichts, solange Claude zu ist.")
                    : "Hintergrund ist gestoppt.";
            else
            {
                // The images are only updated while the preview card is visible.
                Gross.Setzen(S(st, "gross"));
                Klein.Setzen(S(st, "klein"));
            }

            // A positive "ende" selects countdown mode: the "watching" header and the bar row.
            // Otherwise the "playing" header is shown, plus the elapsed-time row if "start" is
            // set.
            TxtDcKopf.Text = ende > 0 ? "Schaut Claude Code zu" : "Spielt Claude Code";
            BalkenZeile.Visibility = an && ende > 0 ? Visibility.Visible : Visibility.Collapsed;
            ZeitZeile.Visibility = an && ende <= 0 && start > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (ende > 0)
            {
                TimeSpan gesamt = TimeSpan.FromHours(5);
                // rest is the part of the block already used. Example: ende is 1h25m from now, so
                // rest = 5h − 1h25m = 3h35m. The left text shows "3:35:00" and the bar fills to
                // about 0.717.
                TimeSpan rest = gesamt - (DateTimeOffset.FromUnixTimeMilliseconds(ende).UtcDateTime - DateTime.UtcNow);
                if (rest < TimeSpan.Zero) rest = TimeSpan.Zero;
                if (rest > gesamt) rest = gesamt;
                TxtLinks.Text = Uhr(rest, false);
                TxtRechts.Text = Uhr(gesamt, true);
                BalkenSkala.ScaleX = rest.TotalSeconds / gesamt.TotalSeconds;
            }
            else if (start > 0)
                TxtZeit.Text = Uhr(DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(start).UtcDateTime, false);

            // Verbrauch
            double? fuenfP = D(st, "fuenfP");
            double? wocheP = D(st, "wocheP");
            long fuenfT = L(st, "fuenfT");
            long wocheT = L(st, "wocheT");
            // Either percentage being present switches the source tag to "Prozent". The bars then
            // show percentages, with token counts as small text.
            bool prozent = fuenfP != null || wocheP != null;
            QuelleText.Text = prozent ? "Prozent" : "Token";
            QuelleTag.ToolTip = prozent
                ? "Prozente von Claude (über den kleinen Mod), Token aus Claudes Protokoll"
                : "Gezählt aus Claudes Protokoll (Eingabe, Ausgabe, Cache-Schreiben). Claude-Chats im Browser zählen nicht mit.";
            string blockEnde = S(st, "blockEnde");
            // Without a dedicated 5-hour reset value, the block end is used instead.
            string fuenfReset = S(st, "fuenfReset") ?? blockEnde;
            string wocheReset = S(st, "wocheReset");
            // The bottom line reads "neu um …" when a reset time is known, "kein laufender Block"
            // when no tokens were counted, and is otherwise left null. Balken hides an empty line
            // unless there is a remaining time to show.
            Fuenf.Setzen(fuenfP, Verbrauch.Kurz(fuenfT) + " Token",
                fuenfReset != null ? "neu um " + fuenfReset : (fuenfT == 0 ? "kein laufender Block" : null),
                L(st, "fuenfEndeMs"));
            TokenSetzen(st);
            // "letzte 7 Tage" appears only in token mode. In percentage mode without a reset
            // value, the bottom line stays empty.
            Woche.Setzen(wocheP, Verbrauch.Kurz(wocheT) + " Token",
                wocheReset != null ? "neu " + wocheReset : (prozent ? null : "letzte 7 Tage"),
                L(st, "wocheEndeMs"));
        }

        // ein Verbrauchsbalken (5 Stunden / Woche) ------------------------

        class Balken
        {
            /// <summary>
            /// Wert is the main number on the right, Klein the token count beside it, Unten the
            /// reset text at the bottom left, and Rest the remaining time at the bottom right.
            /// </summary>
            readonly TextBlock Wert, Klein, Unten, Rest;
            readonly DockPanel UntenZeile;
            readonly Grid Spur;
            readonly Border Fuellung;
            /// <summary>
            /// Accent brush kept so the fill can return to it after a warning colour.
            /// </summary>
            readonly Brush Normal;
            public readonly StackPanel Wurzel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            /// <summary>
            /// Scales the fill from its left edge; it starts at 0 so the bar is empty until Setzen
            /// is called.
            /// </summary>
            readonly ScaleTransform Skala = new ScaleTransform(0, 1);

            public Balken(Ansicht a, string titel)
            {
                DockPanel kopf = new DockPanel();
                Wert = new TextBlock { FontSize = 12.5, Foreground = a.B("Tx"), FontWeight = FontWeights.SemiBold };
                Klein = new TextBlock
                {
                    FontSize = 11.5, Foreground = a.B("Dim"), Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                StackPanel rechts = new StackPanel { Orientation = Orientation.Horizontal };
                rechts.Children.Add(Klein);
                rechts.Children.Add(Wert);
                DockPanel.SetDock(rechts, Dock.Right);
                kopf.Children.Add(rechts);
                kopf.Children.Add(new TextBlock { Text = titel, FontSize = 12.5, Foreground = a.B("Dim") });
                Wurzel.Children.Add(kopf);

                Spur = new Grid { Height = 5, Margin = new Thickness(0, 5, 0, 0) };
                Spur.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(2.5),
                    Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255))
                });
                Normal = a.B("Acc");
                Fuellung = new Border
                {
                    CornerRadius = new CornerRadius(2.5), Background = Normal,
                    RenderTransformOrigin = new Point(0, 0.5), RenderTransform = Skala,
                    Effect = new DropShadowEffect
                    { Color = ((SolidColorBrush)a.B("Acc")).Color, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.6 }
                };
                Spur.Children.Add(Fuellung);
                Wurzel.Children.Add(Spur);

                UntenZeile = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                Rest = new TextBlock
                {
                    FontFamily = a.Mono, FontSize = 10.5, Foreground = a.B("Dim"),
                    ToolTip = "Restzeit bis zum Reset"
                };
                DockPanel.SetDock(Rest, Dock.Right);
                Unten = new TextBlock { FontFamily = a.Mono, FontSize = 10.5, Foreground = a.B("Faint") };
                UntenZeile.Children.Add(Rest);
                UntenZeile.Children.Add(Unten);
                Wurzel.Children.Add(UntenZeile);
            }

            /// <summary>
            /// With a percentage, the bar and token side text show. Without one, the token text
            /// replaces the number and the track hides. The fill colour is not reset in that case,
            /// but it is not visible.
            /// </summary>
            public void Setzen(double? prozent, string token, string unten, long endeMs = 0)
            {
                if (prozent.HasValue)
                {
                    // Math.Round uses banker's rounding by default, so 72.5 shows as "72 %" and
                    // 83.6 as "84 %".
                    Wert.Text = Math.Round(prozent.Value) + " %";
                    Klein.Text = token ?? "";
                    Spur.Visibility = Visibility.Visible;
                    // Values are clamped between 0.012 and 1. For example, 0.5 % still shows a
                    // thin sliver, and 130 % fills the track exactly.
                    Skala.ScaleX = Math.Max(0.012, Math.Min(1, prozent.Value / 100));
                    // ab 70 % gelb, ab 90 % rot
                    Color? farbe = prozent.Value >= 90 ? Color.FromRgb(0xFF, 0x5A, 0x5A)
                        : prozent.Value >= 70 ? Color.FromRgb(0xFF, 0xB0, 0x20)
                        : (Color?)null;
                    Fuellung.Background = farbe.HasValue ? new SolidColorBrush(farbe.Value) : Normal;
                }
                else
                {
                    Wert.Text = token ?? "–";
                    Klein.Text = "";
                    Spur.Visibility = Visibility.Collapsed;
                }

                Unten.Text = unten ?? "";
                // A zero or past end time leaves the remaining-time text empty.
                TimeSpan rest = endeMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(endeMs).UtcDateTime - DateTime.UtcNow
                    : TimeSpan.Zero;
                Rest.Text = rest > TimeSpan.Zero ? RestText(rest) : "";
                // The bottom row hides only when both the reset text and the remaining time are
                // empty.
                UntenZeile.Visibility = string.IsNullOrEmpty(unten) && Rest.Text == ""
                    ? Visibility.Collapsed : Visibility.Visible;
            }

            static string RestText(TimeSpan t)
            {
                // Uses only the hour, minute and second components, with days added as a prefix.
                // For example, 1 day 6h5m9s gives "1T 06:05:09", and 45 minutes gives "00:45:00".
                string zeit = t.Hours.ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
                if (t.Days <= 0) return zeit;
                return t.Days + "T " + zeit;
            }
        }
    }
}
