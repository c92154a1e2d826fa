/*
 * Builds the WPF visuals for the list of ZENDETIA parts and the user's own mods, in two layouts:
 * large cards (ZendetiaBlock, ModRow) and compact rows (ZendetiaLine, ModLine, built on LineGrid
 * and CompactRow). Both mod layouts read the mod's ModMeta through Meta and take their status
 * lines from Notes. Notes combines league state, a ZENDETIA part being stood in for, a build
 * mismatch, and the clash data held in the shared clashes and unread fields. The move buttons call
 * Setup.MoveCustomMod with env and then Render, which rebuilds the list; the switch calls
 * Setup.SetModEnabled and then AfterSwitch. Small static helpers shorten and format text:
 * ShortText, VersionLabel, Files and LeagueNote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        // Het ZENDETIA-blok als kaart: staat altijd als eerste en dimt zolang er nog niets is geïnstalleerd.
        private UIElement ZendetiaBlock( List<string> files )
        {
            // Same column widths as ModRow, so the ZENDETIA card lines up with the mod cards
            // beneath it.
            Grid g = new Grid();
            // Column 0 holds the leading glyph, column 1 the 50-pixel crest, column 2 the
            // star-sized text that takes all remaining width, and column 3 the badge, sized to its
            // content.
            g.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(36) });
            g.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(66) });
            g.ColumnDefinitions.Add( new ColumnDefinition() );
            g.ColumnDefinitions.Add( new ColumnDefinition() { Width = GridLength.Auto } );

            // Where ModRow shows a place number, this card shows a fixed glyph instead. No column
            // is set on it, so the Grid puts it in column 0 by default.
            TextBlock num = Glyphs ( "\uE72E", 15, Muted);
            num.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            g.Children.Add(num);

            // The crest comes from a pack URI, so the image must be built into the application as
            // a resource.
            Image img = new Image
            {
                Source              = new BitmapImage(new Uri("pack://application:,,,/Assets/Zendetia/zendetia_crest.png")),
                Width               = 50,
                Height              = 50,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center
            };
            // HighQuality scaling smooths the crest when the bitmap is resized to fit the 50 by 50
            // box.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            Grid.SetColumn(img, 1);
            g.Children.Add(img);

            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(
                new TextBlock { 
                    Text = "ZalleTia",
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold
                }
            );
            // Zero files gives the not-installed text; otherwise the count gets a singular or
            // plural ending. For example, 1 gives "1 part" and 3 gives "3 parts", or "1 onderdeel"
            // and "3 onderdelen".
            string status = files.Count == 0
                ? T.S("Nog niet geïnstalleerd", "Not installed yet")
                : T.S($"{files.Count} onderde{(files.Count == 1 ? "el" : "len")}", $"{files.Count} part{(files.Count == 1 ? "" : "s")}");
            text.Children.Add(
                new TextBlock { 
                    Text = status, 
                    Foreground = Muted,
                    FontSize = 12.5, 
                    Margin = new Thickness(0, 2, 0, 0)
                }
            );
            // The pill panel is only added when there are parts, so an empty list leaves no empty
            // panel and no extra top margin. Pills follow the order of the files list, each
            // labelled by PartTitle.
            if ( files.Count > 0 )
            {
                WrapPanel bigPanel = new WrapPanel
                {
                    Margin = new Thickness(0, 8, 0, 0)
                };
                foreach (string zendetiaFileName in  files ) {
                    Border tilePill = Pill(null, PartTitle(zendetiaFileName), Soft, false, 6, 64);
                    // Each pill has a right and a bottom margin, so pills stay spaced both side by
                    // side and when the WrapPanel breaks onto a new line.
                    tilePill.Margin = new Thickness(0, 0, 6, 6);
                    bigPanel.Children.Add(tilePill);
                }
                text.Children.Add(bigPanel);
            }

            Grid.SetColumn(text, 2);
            g.Children.Add(text);
            // The badge is aligned to the top, so it stays level with the title when the pill
            // panel makes the text column taller.
            Border badge = Pill(null, T.S("ALTIJD ALS EERSTE", "ALWAYS FIRST"), OrangeText, false, 6, 153);
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(12, 2, 0, 0);
            Grid.SetColumn(badge, 3);
            g.Children.Add(badge);

            // Opacity is set on the whole card, so crest, text and badge dim together when nothing
            // is installed. The same files.Count drives the status text, the pills and this
            // dimming.
            Border card = new Border
            {
                Child                = g,
                Background           = Panel,
                BorderBrush          = Line ,
                BorderThickness      = new Thickness(1),
                CornerRadius         = new CornerRadius(14),
                Padding              = new Thickness(16, 14, 16, 14),
                Margin               = new Thickness(0, 0, 0, 8),
                Opacity              = files.Count == 0 ? Pace : 1
            };
            return card;
        }

        // Een eigen mod als kaart: nummer, icoon, naam, kenmerken, regels eronder en de knoppen rechts.
        private UIElement ModRow(( string name, string path, bool enabled, bool league ) m, int place, bool canUp, bool canDown, uint gameCl, bool brinemexOn) {
           // Every later use of mod goes through ?. or a null check, so a null result from Meta
           // still yields a card, titled by the file name.
           ModMeta mod = Meta(m.path);
           string name = m.name;
           // A non-null league takes over the title and suppresses the version pill, both here and
           // in ModLine.
           LeagueMods.Info league = LeagueMods.Of(name);

            Grid row = new Grid();
            row.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(36) });
            row.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength(66) });
            row.ColumnDefinitions.Add( new ColumnDefinition() );
            row.ColumnDefinitions.Add( new ColumnDefinition() { Width = GridLength.Auto } );

            // The place number is the one the caller passes in; a disabled mod shows it in Muted
            // instead of Soft.
            TextBlock num = new TextBlock
            {
                Text                 = place.ToString(),
                Style                = (Style)FindResource("D"),
                FontSize             = 26,
                Foreground           = m.enabled ? Soft : Muted,
                VerticalAlignment    = VerticalAlignment.Center
            };
            row.Children.Add(num);

            FrameworkElement icon = ModIcon(mod?.Icon, 50);
            Grid.SetColumn(icon, 1);
            row.Children.Add(icon);

            StackPanel text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            WrapPanel titleRow = new WrapPanel();
            // The title falls back in order: league title, then metadata title, then the file name
            // without extension. For example, a mod named "Kits.pak" with neither title shows
            // "Kits".
            TextBlock title = new TextBlock {
                Text = league?.Title ?? mod?.Title ?? System.IO.Path.GetFileNameWithoutExtension(name),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,8,0)
            };
            titleRow.Children.Add(title);
            // The version pill is shown only for non-league mods with a non-blank version.
            // VersionLabel turns "1.2" into "v1.2".
            if ( league == null && !String.IsNullOrWhiteSpace(mod?.Version) )
            {
                titleRow.Children.Add( Pill (null, VersionLabel( mod.Version), Soft, false, 6, 64) );
            }
            // The OFF tag goes after the title and any version pill, with a left margin to
            // separate it from them.
            if ( !m.enabled )
            {
                Border offTag = Pill(null, T.S("UIT", "OFF"), Muted, false, 6, 96);
                offTag.Margin = new Thickness(6, 0, 0, 0);
                titleRow.Children.Add(offTag);
            }
            text.Children.Add(titleRow);
            // Author, size and file name are joined with a middle-dot separator, and null entries
            // are dropped. With no author and size 0, only the file name remains. The author is
            // trimmed before "by " or "door " is put in front.
            string meta = String.Join("  ·  ",
                new string[] {
                    String.IsNullOrWhiteSpace(mod?.Author) ? null : T.S("door ", "by ") + mod.Author.Trim(),
                    mod != null && mod.Size > 0 ? Size(mod.Size) : null,
                    name
                }.Where(x => x != null));

            text.Children.Add(
                new TextBlock {
                        Text = meta,
                        Foreground = Muted,
                        FontSize = 12.5,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 3, 0, 0),
                        ToolTip = m.path
                }
            );
            // Inline, the description is cut to 190 characters by ShortText. The tooltip holds the
            // full trimmed text, wrapped at 520 pixels.
            if ( !String.IsNullOrWhiteSpace(mod?.Description)) {
                text.Children.Add( 
                    new TextBlock { 
                        Text = ShortText(mod.Description, 190),
                        Foreground = Soft,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 6, 0, 0),
                        ToolTip = new TextBlock {
                            Text = mod.Description.Trim(), 
                            TextWrapping = TextWrapping.Wrap, 
                            MaxWidth = 520
                        }
                    }
                );
            }

            // Elke regel van Notes als eigen regeltje met icoon onder de tekst.
            foreach ((string glyph, string line, Brush brush, int n) in Notes(m, mod, gameCl, brinemexOn)) {
                // The count n from Notes is not shown in the card layout; only ModLine displays it
                // next to the glyph.
                StackPanel note = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                // The glyph is aligned to the top, so it stays beside the first line when a long
                // note wraps.
                TextBlock icoontje = Glyphs(glyph, 11, brush);
                     icoontje.Margin = new Thickness(0, 1, 7, 0);
                     icoontje.VerticalAlignment = VerticalAlignment.Top;

                     note.Children.Add(icoontje);
                note.Children.Add(new TextBlock
                {
                    Text                 = line,
                    Foreground           = brush,
                    FontSize             = 12.5,
                    FontWeight           = FontWeights.SemiBold,
                    TextWrapping         = TextWrapping.Wrap
                });
                text.Children.Add(note);
            }
            // Each child of the text column is dimmed separately, rather than the whole card, so
            // the buttons and switch keep full opacity. This runs after the notes are added, so
            // they are dimmed too.
            if (!m.enabled) {
                foreach (UIElement child in text.Children) {
                    child.Opacity = Pace;
                }
            }

            StackPanel arrows = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The up button moves by -1 and the down button by +1. Each then calls Render, which
            // rebuilds the list, so this card is replaced rather than updated. canUp and canDown
            // come from the caller.
            arrows.Children.Add(
                RowButton("\uE70E", T.S("Hoger in de lijst", "Up in the list"), canUp, () => { Setup.MoveCustomMod(env, name, -1); Render(); }, 34)
            );
            arrows.Children.Add(
                RowButton("\uE70D", T.S("Lager in de lijst: telt zwaarder", "Down in the list: counts more"), canDown, () => { Setup.MoveCustomMod(env, name, 1); Render(); }, 34)
            );
            // The folder button is enabled only when a file exists at m.path at the moment the
            // card is built; the remove button is always enabled.
            arrows.Children.Add(
                RowButton("\uED25", T.S("Toon in de map", "Show in its folder"), File.Exists(m.path), () => ShowInFolder(m.path), 34)
            );
            arrows.Children.Add(
                RowButton("\uE74D", T.S("Weghalen", "Remove"), true, () => RemoveOwnMod(name), 34)
            );
            
            // Een schakelaar die niet om kan, krijgt geen aan/uit-tooltip.
            CheckBox sw = OwnSwitch(name, m.enabled, brinemexOn);
            // The switch gets a left margin so it sits apart from the row buttons.
            sw.Margin = new Thickness(16, 0, 0, 0);
            // Only a switch that can be used gets the on/off text, so the BRINEMEX reason set in
            // OwnSwitch is not overwritten.
            if (sw.IsEnabled)
            {
                sw.ToolTip = T.S( m.enabled ? "Uitzetten" : "Aanzetten",m.enabled ? "Switch off" : "Switch on");
            }
            arrows.Children.Add( sw );

            Grid.SetColumn(text, 2);
            row.Children.Add(text);

            Grid.SetColumn(arrows, 3);
            row.Children.Add(arrows);

            // Unlike ZendetiaBlock, this card has no Opacity of its own; a disabled mod is dimmed
            // through the text column's children above.
            Border card = new Border
            {
                Child                = row,
                Background           = Panel,
                BorderBrush          = Line,
                BorderThickness      = new Thickness(1),
                CornerRadius         = new CornerRadius(14),
                Padding              = new Thickness(16, 14, 16, 14),
                Margin               = new Thickness(0, 0, 0, 8)
            };
            return card;
        }

        // De regels bij een mod, op volgorde: de competitie-regel, een vervangen ZENDETIA-onderdeel,
        // een afwijkende game-build en, als de mod aan staat, de botsingen met andere mods.
        List<(string icon, string text, Brush brush, int n)> Notes(( string name, string path, bool enabled, bool league ) m,
                                                                    ModMeta meta, uint gameCl, bool brinemexOn)
        {
            List<(string, string, Brush, int)> list = new List<(string, string, Brush, int)>();
            string name = m.name;

            LeagueMods.Info league = LeagueMods.Of(name);
            // LeagueNote chooses both the text and the brush from brinemexOn.
            if ( league != null ){
                (string brinemexMsg, Brush toggleTextBrush) = LeagueNote(league, brinemexOn);
                list.Add(("\uE8AB", brinemexMsg, toggleTextBrush, 0));
            }

            // A non-null result from StandsInFor is passed to KindTitle to name the ZENDETIA part
            // in the orange note.
            string place = StandsInFor( name );
            if (place != null) {
                list.Add(("\uE8AB", 
                    T.S($"Vervangt het ZENDETIA-onderdeel {KindTitle(place)}: dat wordt niet geïnstalleerd zolang dit bestand aan staat",
                        $"Stands in for the ZENDETIA part {KindTitle(place)}: it is not installed as long as this file is on"),
                        OrangeText, 0)
                );
            }

            // A changelist of 0 on either side skips the build comparison, and equal builds add
            // nothing. For example, mod build 100 with game build 120 gives the older-version
            // note; mod build 130 gives the newer-version note. Both use Amber.
            if ( meta != null && meta.ExeChangelist != 0 && gameCl != 0) {
            if (meta.ExeChangelist != gameCl) {
                   list.Add(("\uE823",  
                    meta.ExeChangelist < gameCl ?
                        T.S($"Gemaakt voor een oudere versie van FC 27 (build {meta.ExeChangelist}, jij hebt {gameCl}): na een titelupdate werkt hij soms niet goed",
                            $"Made for an older version of FC 27 (build {meta.ExeChangelist}, you have {gameCl}): after a title update it may not work well"):
                        T.S($"Gemaakt voor een nieuwere versie van FC 27 (build {meta.ExeChangelist}, jij hebt {gameCl})",
                            $"Made for a newer version of FC 27 (build {meta.ExeChangelist}, you have {gameCl})" ), 
                            Amber,  0));
            }
            }

            // Een mod die uit staat, botst met niets.
            if ( !m.enabled ) {
                return list; 
            }

            // While the shared clashes field is null, only the checking text appears. The unread
            // and clashes lookups are reached only after clashes is set.
            if (clashes == null) {
                list.Add(("\uE721", T.S("Kijken of hij botst met andere mods…","Checking whether it clashes with other mods…"), Muted, 0));
            } else if ( unread.Contains (name)) {
            list.Add(("\uE721", 
                T.S("Kon niet nagaan waarmee hij botst: de launcher kan zijn inhoud niet lezen", 
                    "Could not check what it clashes with: the launcher can't read its contents"), Muted, 0));
            } else  if (!clashes.TryGetValue(name, out var hits) || hits.Count == 0) {
                list.Add(("\uE73E", 
                    T.S("Botst met geen andere mod","Clashes with no other mod"), Green, 0));
            } else {
                // Hits are split by their winner flag: winners are mods this one overwrites, the
                // rest overwrite it. For example, winners A with 3 files and B with 2 give
                // "Overwrites 5 files", with n = 5. A non-winner C with 4 files gives "4 files
                // overwritten by", with n = 4.
                var topName      =  hits.Where(c => c.winner).ToList();
                var lowerName    =  hits.Where(c => !c.winner).ToList();
                if (topName.Any())
                {
                    // The summed file count becomes the note's n, which ModLine shows beside the
                    // glyph.
                    int overwrite = topName.Sum(c => c.files);
                    list.Add( ("\uE8AB", 
                        T.S($"Overschrijft {Files(overwrite)} van {Names(topName)}",  
                        $"Overwrites {Files(overwrite)} of {Names(topName)}"), OrangeText, overwrite));
                }
                if (lowerName.Any())
                {
                    int files = lowerName.Sum(c => c.files);
                    list.Add( ("\uE7BA", 
                        T.S($"{Files(files)} overschreven door {Names(lowerName) } (staat lager)",  
                        $"{Files(files)} overwritten by {Names(lowerName)} (lower in the list)"), Amber, files ));
                }
            }
            return list;
        }

        // Het raster van een compact rijtje: nummer, icoon, naam, regels, knoppen.
        static Grid LineGrid()
        {
            // Five columns: place, icon, name, notes, buttons. ZendetiaLine and ModLine both fill
            // this layout.
            Grid g = new Grid();
            // Only the name column is star-sized, so it absorbs width changes, and the name's
            // CharacterEllipsis trimming shortens it first on a narrow row.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            return g;
        }

        /// <summary>
        /// Both compact rows go through this wrapper. Opacity defaults to 1; ZendetiaLine passes
        /// Pace to dim the row when nothing is installed.
        /// </summary>
        static Border CompactRow(Grid g, double opacity = 1)
        {
            return new Border
            {
                Child                = g,
                BorderBrush          = Line,
                Padding              = new Thickness(14, 4, 12, 4),
                MinHeight            = 40,
                Opacity              = opacity
            };
        }

        // Het ZENDETIA-blok als compact rijtje.
        private UIElement ZendetiaLine( List<string> files )
        {
            Grid g = LineGrid();

            // A fixed glyph stands where mod rows show a place number; its tooltip explains the
            // fixed top position.
            TextBlock icoontje = Glyphs("\uE72E", 13, Muted);
            icoontje.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            icoontje.ToolTip = T.S("ZENDETIA staat altijd bovenaan", "ZENDETIA is always on top");
            g.Children.Add(icoontje);

            Image img = new Image
            {
                Source              = new BitmapImage(new Uri("pack://application:,,,/Assets/Zendetia/zendetia_crest.png")),
                Width               = 26,
                Height              = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            Grid.SetColumn(img, 1);
            g.Children.Add(img);

            TextBlock text = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The name and status share one TextBlock as two Runs, so the trimming ellipsis covers
            // both. The status Run is muted and normal weight, with the same count text as
            // ZendetiaBlock.
            text.Inlines.Add(new Run("ZalleTia"));
            text.Inlines.Add(new Run("   " + (files.Count == 0 ? T.S("nog niet geïnstalleerd", "not installed yet") : T.S($"{files.Count} onderde{(files.Count == 1 ? "el" : "len")}", $"{files.Count} part{(files.Count == 1 ? "" : "s")}")))
            {
                Foreground = Muted,
                FontWeight = FontWeights.Normal,
                FontSize = 12.5
            });
            // The tooltip lists one PartTitle per line and is only set when there are parts.
            if ( files.Count > 0 ) text.ToolTip = string.Join("\n", files.Select(PartTitle));
            Grid.SetColumn(text, 2);
            g.Children.Add(text);

            Border badge = Pill(null, T.S("ALTIJD ALS EERSTE", "ALWAYS FIRST"), OrangeText, false, 6, 153);
            badge.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(badge, 3);
            // The ZENDETIA row has no notes or buttons, so the badge spans both last columns of
            // LineGrid to stay right-aligned like the mod rows.
            Grid.SetColumnSpan(badge, 2);
            g.Children.Add(badge);

            // Pace dims the whole compact row when no part is installed; otherwise full opacity.
            return CompactRow(g, files.Count == 0 ? Pace : 1);
        }

        // Een eigen mod als compact rijtje, zie ZendetiaLine. Tonen in de map en weghalen zitten in het contextmenu.
        UIElement ModLine(( string name, string path, bool enabled, bool league ) m, int place, bool canUp, bool canDown, uint gameCl, bool brinemexOn)
        {
            ModMeta meta = Meta(m.path);
            string name = m.name;
            LeagueMods.Info league = LeagueMods.Of(name);
            // shared is the opacity for the icon, title and notes of a disabled mod. The place
            // number is muted by colour instead, and the buttons and switch stay undimmed.
            double shared = m.enabled ? 1 : Pace;

            Grid g  = LineGrid();
            g.Children.Add(
                new TextBlock { Text = place.ToString(),
                Style = (Style)FindResource("D"), FontSize = 19,
                Foreground = m.enabled ? Soft : Muted,VerticalAlignment = VerticalAlignment.Center }
            );
            FrameworkElement icon = ModIcon(meta?.Icon, 26);
            icon.Opacity = shared;
            Grid.SetColumn(icon, 1);
            g.Children.Add(icon);

            TextBlock text = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = shared
            };
            // Same title fallback as ModRow: league title, metadata title, then the file name
            // without extension.
            text.Inlines.Add(new Run(league?.Title ?? meta?.Title ?? System.IO.Path.GetFileNameWithoutExtension(name)));
            if ( league == null && !String.IsNullOrWhiteSpace(meta?.Version) )
            {
                // The version and OFF marks are Runs after the title, so they are trimmed along
                // with it when the row is narrow.
                text.Inlines.Add(new Run("  " + VersionLabel(meta.Version))
                {
                    Foreground = Muted, FontWeight = FontWeights.Normal, FontSize = 12.5
                });
            }
            if (!m.enabled)
            {
                text.Inlines.Add(new Run("   " + T.S("UIT", "OFF"))
                {
                    Foreground = Muted, FontWeight = FontWeights.Bold, FontSize = 11
                });
            }
            // The author, size and name line from ModRow moves into the tooltip here. It is
            // followed, after a blank line, by the description cut to 400 characters.
            string details = String.Join("  ·  ",
                    new string[] {
                        String.IsNullOrWhiteSpace(meta?.Author) ? null : T.S("door ", "by ") + meta.Author.Trim(),
                        meta != null && meta.Size > 0 ? Size(meta.Size) : null, name
                    }.Where(x => x != null));
                text.ToolTip = new TextBlock { 
                    Text = details + (String.IsNullOrWhiteSpace(meta?.Description)? "" : "\n\n" + ShortText(meta.Description, 400)),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 520
                };
            Grid.SetColumn(text, 2);
            g.Children.Add(text);

            StackPanel compatibility = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = shared
            };
            // Each note shows as its glyph, with the note text as tooltip. Only clash notes carry
            // an n above 0, so only they show a count beside the glyph.
            foreach ((string glyph, string tip, Brush brush, int n) in Notes(m, meta, gameCl, brinemexOn)) {
                // The transparent background makes the whole note panel hit-testable, so the
                // tooltip appears over gaps and not just over the glyph.
                StackPanel note = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(12, 0, 0, 0),
                    Background = Brushes.Transparent,
                    ToolTip = tip
                };
                note.Children.Add(Glyphs(glyph, 12, brush));
                if (n > 0) {
                    note.Children.Add(new TextBlock
                    {
                        Text                 = n.ToString(),
                        Foreground           = brush,
                        FontSize             = 12.5,
                        FontWeight           = FontWeights.SemiBold,
                        Margin               = new Thickness(5, 0, 0, 0),
                        VerticalAlignment    = VerticalAlignment.Center
                    });
                }
                compatibility.Children.Add(note);
            }
            Grid.SetColumn(compatibility, 3);
            g.Children.Add(compatibility);

            StackPanel arrows = new StackPanel
            {
                Orientation          = Orientation.Horizontal,
                VerticalAlignment    = VerticalAlignment.Center,
                Margin               = new Thickness(14, 0, 0, 0)
            };
            // These are the same move actions as in ModRow, at button size 28, and again each one
            // rebuilds the list through Render.
            arrows.Children.Add(
                RowButton("\uE70E", T.S("Hoger in de lijst", "Up in the list"), canUp,
                    () => { Setup.MoveCustomMod(env, name, -1); Render(); }, 28));
            arrows.Children.Add(
                RowButton("\uE70D", T.S("Lager in de lijst: telt zwaarder", "Down in the list: counts more"), canDown,
                    () => { Setup.MoveCustomMod(env, name, 1); Render(); }, 28));

            CheckBox sw = OwnSwitch(name,m.enabled, brinemexOn);
            sw.Margin = new Thickness(12, 0, 0, 0);
            if (sw.IsEnabled)
            {
                sw.ToolTip = T.S( m.enabled ? "Uitzetten" : "Aanzetten", m.enabled ? "Switch off" : "Switch on");
            }
            arrows.Children.Add(sw);
            Grid.SetColumn(arrows, 4);
            g.Children.Add(arrows);

            // A transparent background makes the whole row hit-testable, so a right-click anywhere
            // on it opens the context menu.
            Border line = (Border) CompactRow(g, 1);
            line.Background = Brushes.Transparent;
            line.ContextMenu = LineMenu(m.path, name);
            return line;
        }

        /// <summary>
        /// The show item is added only if a file exists at path when the menu is built; the remove
        /// item is always present.
        /// </summary>
        ContextMenu LineMenu(string path, string name) {
            ContextMenu m = new ContextMenu();
            if (File.Exists(path)) {
                MenuItem show = new MenuItem{
                    Header =  T.S("Toon in de map", "Show in its folder")
                };
                show.Click += (s,e) => ShowInFolder(path);
                m.Items.Add(show);
            }
            MenuItem remove = new MenuItem {
                Header = T.S("Weghalen", "Remove")
            };
            remove.Click += (s,e) => RemoveOwnMod(name);
            m.Items.Add(remove);
            return m;
        }

        // Korte tekst voor een lijst: witruimte samengevoegd, zo mogelijk afgekapt op een woordgrens, met "…" erachter.
        static string ShortText(string text, int max)
        {
            // Null becomes an empty string, and each run of whitespace becomes one space before
            // the length check.
            string plain = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            if (plain.Length <= max) return plain;
            // The search looks backward from index max for the last space. For example, "alpha
            // beta gamma" with max 10 finds the space at 10, and 10 > 5, so the result is "alpha
            // beta…". A space at or below max/2, or none (cut -1), gives a hard cut at max.
            int cut = plain.LastIndexOf(' ', max);
            // Trailing commas, periods, semicolons, colons and spaces are removed before the
            // ellipsis, so a cut never ends in ",…".
            return plain.Substring(0, cut > max / 2 ? cut : max).TrimEnd(',', '.', ';', ':', ' ') + "…";
        }

        // Een versienummer dat met een cijfer begint, krijgt een "v" ervoor.
        static string VersionLabel(string v) {
            // v must not be null; both callers first check that the version is not blank. "1.2"
            // becomes "v1.2", while "beta" stays as it is.
            v = v.Trim();
            return v.Length > 0 && char.IsDigit(v[0]) ? "v" + v : v;
        }

        // De aan/uit-schakelaar van een eigen mod.
        CheckBox OwnSwitch(string name, bool enabled, bool brinemexOn)
        {
            CheckBox sw = new CheckBox
            {
                Style                = (Style)FindResource("Switch"),
                IsChecked            = enabled,
                VerticalAlignment    = VerticalAlignment.Center
            };

            // Een competitie-mod gaat zonder BRINEMEX niet aan: de schakelaar blijft dan uit en zegt waarom.
            var league = LeagueMods.Of(name);
            // The switch is only locked while the league mod is off. An enabled league mod stays
            // switchable, so it can still be turned off after BRINEMEX goes off.
            if (league != null &&  !brinemexOn && !enabled) {
                // A disabled control shows no tooltip unless ShowOnDisabled is set, so this keeps
                // the BRINEMEX reason visible.
                sw.IsEnabled = false;
                sw.ToolTip = LeagueMods.NeedsBrinemex(league);
                ToolTipService.SetShowOnDisabled(sw, true);
            }

            // When the handler runs, the click has already toggled IsChecked, so the new state is
            // sent to Setup.SetModEnabled.
            sw.Click += async(s, e) => {
                (bool ok, string msg) = Setup.SetModEnabled(env, name, sw.IsChecked.GetValueOrDefault());
                if (!ok) {
                    // On failure the switch is flipped back, so it matches the unchanged setting.
                    sw.IsChecked = !sw.IsChecked.GetValueOrDefault();
                }
                // A message is reported as Good on success and Warn on failure. AfterSwitch is
                // awaited in both cases.
                if (msg != null) Report(ok ? Level.Good : Level.Warn, msg, true);
                await AfterSwitch(sw);
            };
            return sw;
        }

        /// <summary>
        /// Returns the league note's text and brush for Notes, which uses them for the league line.
        /// </summary>
        static (string text, Brush brush) LeagueNote(LeagueMods.Info league, bool brinemexOn)
        {
            // Without BRINEMEX the note is the requirement itself, in orange. With BRINEMEX it is
            // only informational, in muted colour.
            if (!brinemexOn)
                return (LeagueMods.NeedsBrinemex(league), OrangeText);

            return (T.S("Competitie bij de BRINEMEX: komt direct na de BRINEMEX-mods", "League on the BRINEMEX: comes straight after the BRINEMEX mods"), Muted);
        }

        /// <summary>
        /// Builds a file count with a singular or plural ending, for example "1 file" and "0
        /// files", or "1 bestand" and "3 bestanden".
        /// </summary>
        static string Files(int n) { 
            return T.S($"{n} bestand{(n == 1 ? "" : "en")}", $"{n} file{(n == 1 ? "" : "s")}"); 
        }
    }
}
