/*
 * Builds the rows of the mod list: one fixed row for the ZENDETIA parts and one row per own mod,
 * all on the same five-column grid, plus the context menus, switches and text helpers those rows
 * use. Row content comes from Meta, which reads each mod file once and keeps the result until the
 * file changes; WarmOwnMods fills that cache before drawing. FindClashes runs Clashes on a worker
 * thread and keeps its last answer in clashes and unread, tied to the list by clashesFor, then
 * redraws the mods page when the answer arrives. Names, DisplayName, PartTitle and KindTitle turn
 * file names into readable titles for that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxdeTor
{
    public partial class ZendetiaWindow
    {
        // Column maths: icon 26 + 14 gap. Everything below shares these columns, so the list reads straight down.
        private static System.Windows.Controls.Grid LineGrid()
        {
            // Five columns: place number (34), icon (40), name taking the rest, then notes and
            // actions sized to their content; every row built here places its children by these
            // column indexes.
            return new System.Windows.Controls.Grid { ColumnDefinitions =
            {
                new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(34) },   // place
                new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(40) },   // icon
                new System.Windows.Controls.ColumnDefinition(),
                new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto },
                new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto }
            } };
        }

        /// <summary>
        /// Wraps a row grid with the shared padding and a 40 minimum height; opacity dims a row as
        /// a whole, as the ZENDETIA line is dimmed when nothing is installed.
        /// </summary>
        private static System.Windows.Controls.Border CompactRow(System.Windows.Controls.Grid g, double opacity = 1)
        {
            return new System.Windows.Controls.Border { Child = g, BorderBrush = Line,
                Padding = new System.Windows.Thickness(14, 4, 12, 4), MinHeight = 40, Opacity = opacity };
        }

        /// <summary>
        /// files holds the installed ZENDETIA part files; their count drives the label and the
        /// dimming, and each file becomes one line of the hover list.
        /// </summary>
        private System.Windows.UIElement ZendetiaLine(System.Collections.Generic.List<string> files)
        {
            var g = LineGrid();

            // The load order is fixed: ZENDETIA always runs last. So the line is not draggable and
            // carries no buttons — only the crest (with a pin) and the state are shown.
            var pin = Glyphs("\uE72E", 13, Muted);            // Pin
            // No column is set, so the pin sits in column 0, the place column, where own lines
            // show their number.
            pin.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            pin.ToolTip = T.S("ZENDETIA staat altijd bovenaan", "ZENDETIA is always on top");
            g.Children.Add(pin);

            var crest = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Zendetia/zendetia_crest.png")),
                Width = 26, Height = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(crest, System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Controls.Grid.SetColumn(crest, 1);
            g.Children.Add(crest);

            var label = new System.Windows.Controls.TextBlock
            {
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            label.Inlines.Add(new System.Windows.Documents.Run("ZalleTia"));
            // Example: one file gives "1 part" and three give "3 parts"; an empty list shows the
            // not-installed text instead of a count.
            label.Inlines.Add(new System.Windows.Documents.Run("   " + (files.Count == 0
                ? T.S("nog niet geïnstalleerd", "not installed yet")
                : T.S(files.Count + " onderde" + (files.Count == 1 ? "el" : "len"), files.Count + " part" + (files.Count == 1 ? "" : "s"))))
            { Foreground = Muted, FontWeight = System.Windows.FontWeights.Normal, FontSize = 12.5 });
            // Each file is shown by its title from PartTitle, one per line; with no files there is
            // nothing to list, so there is no tooltip.
            if (files.Count > 0) label.ToolTip = string.Join("\n", System.Linq.Enumerable.Select(files, PartTitle));
            System.Windows.Controls.Grid.SetColumn(label, 2);
            g.Children.Add(label);

            var lastNote = Pill(null, T.S("WINT ALTIJD", "ALWAYS WINS"), OrangeText, false, 6, 153);
            lastNote.Margin = new System.Windows.Thickness(12, 0, 0, 0);
            System.Windows.Controls.Grid.SetColumn(lastNote, 3);
            // Spans both the notes and the actions columns, since this line has no buttons.
            System.Windows.Controls.Grid.SetColumnSpan(lastNote, 2);
            g.Children.Add(lastNote);

            // With no parts installed the whole line is drawn at Pace opacity, the same dimming
            // own lines get when switched off.
            return CompactRow(g, files.Count == 0 ? Pace : 1);
        }

        // One line of your own part of the load order. It can be lifted or lowered; when several rows
        // go the same direction they move together, so a block stays in order. The switch only stops
        // it without removing it from the launcher.
        private System.Windows.UIElement ModLine((string name, string path, bool enabled, bool exists) m, int place,
                                                 bool canUp, bool canDown, uint gameCl, bool brinemexOn, string grouping = null)
        {
            // Meta returns null for a missing or unreadable file, so every use below goes through
            // ?.; league is null for names LeagueMods does not recognise.
            var meta = Meta(m.path);
            var name = m.name;
            var league = LeagueMods.Of(name);

            var g = LineGrid();

            var num = new System.Windows.Controls.TextBlock
            {
                Text = place.ToString(),
                Style = (System.Windows.Style)FindResource("D"),
                FontSize = 19,
                Foreground = m.enabled ? Soft : Muted,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            g.Children.Add(num);

            var icon = ModIcon(meta?.Icon, 26);
            icon.Opacity = m.enabled ? 1 : Pace;
            System.Windows.Controls.Grid.SetColumn(icon, 1);
            g.Children.Add(icon);

            var label = new System.Windows.Controls.TextBlock
            {
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Opacity = m.enabled ? 1 : Pace
            };
            // The title falls back from the league title to the file's own title to the file name
            // without extension; for example, a file "abc.pak" with neither shows "abc".
            label.Inlines.Add(new System.Windows.Documents.Run(league?.Title ?? meta?.Title ?? System.IO.Path.GetFileNameWithoutExtension(name)));
            // League entries never show a version; other mods show one only when it is not blank.
            if (league == null && !string.IsNullOrWhiteSpace(meta?.Version))
                label.Inlines.Add(new System.Windows.Documents.Run("  " + VersionLabel(meta.Version))
                    { Foreground = Muted, FontWeight = System.Windows.FontWeights.Normal, FontSize = 12.5 });
            // A switched-off line keeps its title but gets a bold OFF tag after it.
            if (!m.enabled)
                label.Inlines.Add(new System.Windows.Documents.Run("   " + T.S("UIT", "OFF"))
                    { Foreground = Muted, FontWeight = System.Windows.FontWeights.Bold, FontSize = 11 });
            // Who made it and the description show when hovering over the line, not on it.
            var by = new[] { string.IsNullOrWhiteSpace(meta?.Author) ? null : ((T.S("door ", "by ")) + meta.Author.Trim()),
                             (meta != null && meta.Size > 0) ? Size(meta.Size) : null, name };
            // Null parts drop out before joining, so a mod with no author and no size shows only
            // its file name; the description is cut to 400 characters by ShortText.
            label.ToolTip = new System.Windows.Controls.TextBlock
            {
                Text = string.Join("  ·  ", System.Linq.Enumerable.Where(by, x => x != null))
                       + (string.IsNullOrWhiteSpace(meta?.Description) ? "" : "\n\n" + ShortText(meta.Description, 400)),
                TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 520
            };
            System.Windows.Controls.Grid.SetColumn(label, 2);
            g.Children.Add(label);

            // Hints and warnings, to the right of the name.
            var notes = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                                                 VerticalAlignment = System.Windows.VerticalAlignment.Center, Opacity = m.enabled ? 1 : Pace };
            // Each note carries a glyph, a brush, a tooltip text and a size; the size is shown as
            // a number only when it is above zero.
            foreach (var note in Notes(m, meta, gameCl, brinemexOn))
            {
                // A StackPanel is not clickable on its own, so hovering fell through to the row
                // underneath and showed the right-click menu instead of the explanation.
                var cell = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                                                    Margin = new System.Windows.Thickness(12, 0, 0, 0),
                                                                    Background = System.Windows.Media.Brushes.Transparent,
                                                                    ToolTip = note.text };
                cell.Children.Add(Glyphs(note.glyph, 12, note.brush));
                if (note.size > 0) cell.Children.Add(new System.Windows.Controls.TextBlock
                    { Text = note.size.ToString(), Foreground = note.brush, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
                      Margin = new System.Windows.Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                notes.Children.Add(cell);
            }
            System.Windows.Controls.Grid.SetColumn(notes, 3);
            g.Children.Add(notes);

            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                                                   VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                                                   Margin = new System.Windows.Thickness(14, 0, 0, 0) };
            // GroupButton can return null, in which case the actions start with the up button.
            var group = GroupButton(name, grouping, 28);
            if (group != null) actions.Children.Add(group);
            // canUp and canDown come from the caller and disable the buttons at the ends; a move
            // of -1 or +1 goes through MoveCustomModGrouped with the current GroupKey, so grouped
            // rows travel together, and Render redraws the list afterwards.
            actions.Children.Add(RowButton("\uE70E", T.S("Hoger in de lijst", "Up in the list"), canUp, () => { Setup.MoveCustomModGrouped(env, name, -1, GroupKey, false); Render(); }, 28));   // ChevronUp
            actions.Children.Add(RowButton("\uE70D", T.S("Lager in de lijst: telt zwaarder", "Down in the list: counts more"), canDown, () => { Setup.MoveCustomModGrouped(env, name, +1, GroupKey, false); Render(); }, 28));   // ChevronDown
            actions.Children.Add(RowButton("\uE74D", T.S("Weghalen", "Remove"), true, () => RemoveOwnMod(name), 28));   // Delete
            var sw = OwnSwitch(name, m.enabled, brinemexOn);
            sw.Margin = new System.Windows.Thickness(12, 0, 0, 0);
            // Only an active switch gets the on/off tooltip; a disabled one keeps the waiting
            // message that OwnSwitch gave it.
            if (sw.IsEnabled) sw.ToolTip = m.enabled ? T.S("Uitzetten", "Switch off") : T.S("Aanzetten", "Switch on");
            actions.Children.Add(sw);
            System.Windows.Controls.Grid.SetColumn(actions, 4);
            g.Children.Add(actions);

            // Same height as a ZENDETIA part, and the whole line opens a menu too. The background is
            // transparent so the whole row takes the mouse.
            var row = CompactRow(g);
            row.Background = System.Windows.Media.Brushes.Transparent;
            row.ContextMenu = LineMenu(m.path, name);
            var groupItem = GroupMenuItem(name, grouping);
            // When there is a group item, it goes first in the menu, above Show in folder and
            // Remove.
            if (groupItem != null) row.ContextMenu.Items.Insert(0, groupItem);
            return row;
        }

        // What one of your own lines knows about the file behind it.
        private System.Windows.Controls.ContextMenu LineMenu(string path, string name)
        {
            // Show in folder is offered only while the file exists; Remove is always there, since
            // removal goes by name and not by path.
            var menu = new System.Windows.Controls.ContextMenu();
            if (System.IO.File.Exists(path))
            {
                var show = new System.Windows.Controls.MenuItem { Header = T.S("Toon in de map", "Show in its folder") };
                show.Click += (s, e) => ShowInFolder(path);
                menu.Items.Add(show);
            }
            var remove = new System.Windows.Controls.MenuItem { Header = T.S("Weghalen", "Remove") };
            remove.Click += (s, e) => RemoveOwnMod(name);
            menu.Items.Add(remove);
            return menu;
        }

        // The first sentences of a mod's description, with a note that there is more to read.
        private static string ShortText(string text, int max)
        {
            // Runs of whitespace, line breaks included, become one space before the length is
            // measured; a null text becomes empty.
            var t = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s+", " ").Trim();
            if (t.Length <= max) return t;
            // Searches backward from index max for a space. Example with max 10: "alpha beta
            // gamma" has a space at 10, which is past half of max, so the cut gives "alpha beta"
            // plus the ellipsis; with the last space at 5 or lower, or none, the text is cut hard
            // at 10, mid-word.
            var cut = t.LastIndexOf(' ', max);
            // Trailing commas, full stops, semicolons, colons and spaces are dropped so the
            // ellipsis never follows punctuation.
            return t.Substring(0, cut > max / 2 ? cut : max).TrimEnd(',', '.', ';', ':', ' ') + "…";
        }

        // Only bare versions, starting with a digit, get the v.
        private static string VersionLabel(string v)
        {
            v = v.Trim();
            // Example: "1.2" becomes "v1.2", while "beta 3" stays as it is.
            return v.Length > 0 && char.IsDigit(v[0]) ? "v" + v : v;
        }

        // A switch for one of your own lines. A collection that asks for something else (or for a
        // second collection of its kind) cannot be switched on until that is set right, so it says
        // what it is waiting for instead of switching on and ending up failing.
        private System.Windows.Controls.CheckBox OwnSwitch(string name, bool enabled, bool brinemexOn)
        {
            var sw = new System.Windows.Controls.CheckBox
            {
                Style = (System.Windows.Style)FindResource("Switch"),
                IsChecked = enabled, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var league = LeagueMods.Of(name);
            // Only league entries can have requirements; for every other file missing is empty and
            // the switch is never locked.
            var missing = league == null ? new string[0] : MissingFor(league);
            // Only a switch that is off gets locked; one that is already on stays usable so it can
            // still be switched off.
            if (missing.Length > 0 && !enabled)
            {
                sw.IsEnabled = false;
                sw.ToolTip = LeagueMods.NeedsMessage(league, missing);
                // WPF shows no tooltip on a disabled control by default, so without this the
                // reason would stay hidden.
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(sw, true);
            }
            sw.Click += async (s, e) =>
            {
                // When Click fires, IsChecked already holds the new state, so it is passed as the
                // wanted state.
                var r = Setup.SetModEnabled(env, name, sw.IsChecked == true);
                if (!r.ok) sw.IsChecked = sw.IsChecked != true;   // put the switch back; it did not take
                if (r.msg != null) Report(r.ok ? Level.Ok : Level.Warn, r.msg, true);
                await AfterSwitch(sw);
            };
            return sw;
        }

        // What is not switched on right now, among the collections an entry asks for. The set is
        // read once and refreshed in the background, so switching sixty on never waits in turn
        // for sixty reads of the same list.
        private string[] MissingFor(LeagueMods.Info league)
        {
            // Returns the same empty array when nothing is required, without reading the set.
            if (league.Requires.Length == 0) return league.Requires;
            // The set is read once and then cleared by a Background-priority dispatcher call,
            // which runs only after the current UI work is done; all calls in one pass share one
            // read, and the next pass reads afresh.
            if (kindsOnNow == null) { kindsOnNow = Setup.KindsOn(env); Dispatcher.BeginInvoke(new System.Action(() => kindsOnNow = null), System.Windows.Threading.DispatcherPriority.Background); }
            var on = kindsOnNow;
            // Example: Requires {a, b} with only a switched on yields {b}.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(league.Requires, k => !on.Contains(k)));
        }

        // What ZENDETIA adds to a competition. The competition's own wording and its limits stay on the
        // game master collection's switch; this is the part ZENDETIA contributes.
        private (string text, System.Windows.Media.Brush brush) LeagueNote(LeagueMods.Info league, bool brinemexOn)
        {
            // Unmet requirements take priority and show in orange; otherwise the text says where
            // the entry falls in the load order, depending on whether it is an ZENDETIA part.
            var missing = MissingFor(league);
            if (missing.Length > 0) return (LeagueMods.NeedsMessage(league, missing), OrangeText);
            if (!league.Zendetia) return (T.S("Competitie bij de BRINEMEX: komt direct na de BRINEMEX-mods", "League on the BRINEMEX: comes straight after the BRINEMEX mods"), Muted);
            return (T.S("ZENDETIA-onderdeel: komt na de BRINEMEX-mods en de competities", "ZENDETIA part: comes after the BRINEMEX mods and the leagues"), Muted);
        }

        /// <summary>
        /// Example: 1 gives "1 file"; 0 and 2 both take the plural.
        /// </summary>
        private static string Files(int n) { return n == 1 ? T.S(n + " bestand", n + " file") : T.S(n + " bestanden", n + " files"); }

        /// <summary>
        /// Names are taken by count, largest first, so the files with the most overlap are named
        /// first; two files with the same display name are named once.
        /// </summary>
        private string Names(List<(string file, int count, bool otherWins)> list)
        {
            var seen = new System.Collections.Generic.HashSet<string>();
            var names = new List<string>();
            foreach (var c in list.OrderByDescending(c => c.count))
            {
                var n = DisplayName(c.file);
                if (seen.Add(n)) names.Add(n);
            }
            // One name stands alone; two or three are joined as "A and B" or "A, B and C".
            if (names.Count <= 3) return names.Count == 1 ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + T.S(" en ", " and ") + names.Last();
            // Beyond three, only the first two are named: five names give "A, B and 3 others".
            return string.Join(", ", names.Take(2)) + (T.S(" en " + (names.Count - 2) + " andere", " and " + (names.Count - 2) + " others"));
        }
        // Your own mods go by their own title; everything else is named as a ZENDETIA part.
        private string DisplayName(string file)
        {
            // ownMods holds tuples, so a miss returns the default tuple, whose name is null; that
            // is what the next line tests. File names match without regard to case.
            var own = System.Linq.Enumerable.FirstOrDefault(ownMods, m => string.Equals(m.name, file, StringComparison.OrdinalIgnoreCase));
            if (own.name != null) return Meta(own.path)?.Title ?? System.IO.Path.GetFileNameWithoutExtension(file);
            return "ZENDETIA " + PartTitle(file);
        }
        private string PartTitle(string file)
        {
            // A file belongs to a catalog part when any of that part's versions has that file
            // name; when catalog is null the title falls through to the kind.
            var part = catalog?.Parts.FirstOrDefault(x => x.Versions.Any(v => string.Equals(v.File?.Name, file, StringComparison.OrdinalIgnoreCase)));
            if (part != null) return part.Title;
            // Falls back to the kind prefix of the file name, or to the name without extension
            // when it has no prefix.
            return KindTitle(Setup.KindPrefixOf(file) ?? Path.GetFileNameWithoutExtension(file));
        }
        private string KindTitle(string kind)
        {
            var part = catalog?.Parts.FirstOrDefault(x => x.Versions.Any(v => string.Equals(v.File?.Kind, kind, StringComparison.OrdinalIgnoreCase)));
            // Without a catalog match the kind is shown with its first letter in upper case, so
            // "kits" gives "Kits"; an empty kind gives "?".
            return part?.Title ?? (string.IsNullOrEmpty(kind) ? "?" : char.ToUpperInvariant(kind[0]) + kind.Substring(1));
        }

        // A mod's icon if it has one, a mod's glyph if it doesn't.
        private static System.Windows.FrameworkElement ModIcon(System.Windows.Media.ImageSource icon, double size = 36)
        {
            // The corner radius is 6 below size 36 and 10 from 36 up, the same for the image and
            // the glyph.
            if (icon != null)
            {
                var b = new System.Windows.Controls.Border { Width = size, Height = size };
                b.CornerRadius = new System.Windows.CornerRadius(size < 36 ? 6 : 10);
                b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; b.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                // UniformToFill fills the square and crops the longer side, so an icon that is not
                // square keeps its proportions.
                b.Background = new System.Windows.Media.ImageBrush(icon) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(b, System.Windows.Media.BitmapScalingMode.HighQuality);
                return b;
            }
            // The glyph is 0.4 of the box; for example, a 26 box gets a glyph of 10.4.
            var g = Glyphs("\uEA86", size * 0.4, Muted);   // PuzzlePiece
            g.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            return new System.Windows.Controls.Border { Width = size, Height = size, CornerRadius = new System.Windows.CornerRadius(size < 36 ? 6 : 10),
                Background = Raised, Child = g, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        }

        private void ShowInFolder(string path)
        {
            // explorer.exe with /select opens the folder with the file highlighted; the path is
            // quoted so spaces survive. A failure is reported as a warning and not thrown.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (Exception e) { Report(Level.Warn, T.S("De map openen lukte niet: ", "Opening the folder failed: ") + e.Message, false); }
        }

        private void RemoveOwnMod(string name)
        {
            // Any answer but Yes, including closing the box, cancels the removal.
            if (System.Windows.MessageBox.Show(this, T.S(name + " weghalen uit je eigen mods?\n\nHet bestand gaat uit de Mods-map van de launcher; het origineel op je pc blijft staan.", "Remove " + name + " from your own mods?\n\nThe file leaves the launcher's Mods folder; the original on your PC stays."), Title,
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            Setup.RemoveSingleMod(env, name);
            // env is fetched again after the removal so the Render that follows works from the new
            // list.
            env = launcher.Env();
            Render();
        }

        // Title and icon are read from the files, which means opening every one of them; this
        // reads them ahead so the cache is warm before the list is drawn.
        private static void WarmOwnMods(Env env)
        {
            // There is nothing to read without an env or an FmmDir.
            if (env == null || env.FmmDir == null) return;
            // Any failure is logged and ends the warming; drawing still works, and Meta then reads
            // the files itself.
            try
            {
                foreach (var t in Setup.GetConfiguredMods(env))
                {
                    if (!File.Exists(t.path)) continue;
                    // The result is thrown away; the call is made only for the cache it fills.
                    Meta(t.path);
                    IsStadiumMod(t.path);   // decides the note on the line that comes back later
                }
            }
            catch (Exception ex) { LogFile.Write(ex); }
        }

        // Title, version, author, icon, description and which exe version a file was built against,
        // kept until the file's write time or length changes.
        private static ModMeta Meta(string path)
        {
            // Returns null for a missing file and for any failure; a null result is not cached, so
            // the next call tries again.
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                // The lock covers only the dictionary, and the file is read outside it, so two
                // callers that miss at the same time may both read the file, and the later store
                // replaces the earlier one.
                lock (metas)
                {
                    (System.DateTime write, long length, ModMeta meta) hit;
                    // A hit needs both the UTC write time and the length to match; a change in
                    // either forces a fresh read.
                    if (metas.TryGetValue(path, out hit) && hit.write == info.LastWriteTimeUtc && hit.length == info.Length) return hit.meta;
                }
                var file = ModFile.Read(path);
                System.Windows.Media.ImageSource icon = null;
                if (file.IconBytes != null && file.IconBytes.Length != 0)
                {
                    try
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, so the memory stream is
                        // not needed afterwards.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.DecodePixelWidth = 160;                 // a mod's icon is never drawn bigger than this
                        img.StreamSource = new MemoryStream(file.IconBytes);
                        img.EndInit();
                        // A frozen bitmap can be used from threads other than the one that made
                        // it, which matters because every caller shares the cached entries.
                        img.Freeze();
                        icon = img;
                    }
                    catch (Exception) { }                           // a broken icon loses its icon, not its mod
                }
                var meta = new ModMeta
                {
                    Title = string.IsNullOrWhiteSpace(file.Title) ? null : file.Title.Trim(),
                    Version = file.Version, Author = file.Author, Description = file.Description,
                    ExeChangelist = file.ExeChangelist, Size = info.Length, Icon = icon
                };
                lock (metas) metas[path] = (info.LastWriteTimeUtc, info.Length, meta);
                return meta;
            }
            catch (Exception) { return null; }
        }

        // Looks for clashes in the background, and only when the list or one of its files changed.
        private void FindClashes(System.Collections.Generic.List<string> active, System.Collections.Generic.HashSet<string> own)
        {
            // The key joins each path with its UTC write time in ticks, so a reorder, a removal or
            // a rewritten file each give a new key; a path whose time cannot be read stands alone
            // in the key.
            var key = string.Join("|", System.Linq.Enumerable.Select(active, p => { try { return p + "@" + File.GetLastWriteTimeUtc(p).Ticks; } catch (Exception) { return p; } }));
            if (key == clashesFor) return;               // only when the list changed; this runs on every redraw
            clashesFor = key;
            clashes = null;                              // "Bezig…" until the results come back
            // Captured on the calling thread so the continuation runs back on the UI thread, where
            // the fields and the page are updated.
            var ui = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
            // The worker fills this with the names of the files it could not read; it is handed
            // over only after a completed run.
            var notRead = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            clashTask = System.Threading.Tasks.Task.Run(() => Clashes(active, own, notRead))
                .ContinueWith(t =>
                {
                    if (clashesFor != key) return;       // the order changed or a mod was removed in the meantime
                    // A failed run leaves an empty clash map and marks every own file as unread,
                    // so the page shows the list as incomplete and not as free of clashes.
                    clashes = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(string, int, bool)>>(StringComparer.OrdinalIgnoreCase);
                    // Files whose contents could not be read have no contribution: they make the
                    // list incomplete, and that is shown rather than silently treated as no clash.
                    unread = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? notRead : new System.Collections.Generic.HashSet<string>(own, StringComparer.OrdinalIgnoreCase);
                    if (t.Exception != null) LogFile.Write("⚠ " + T.S("Botsingen zoeken lukte niet: ", "Looking for clashes failed: ") + t.Exception.GetBaseException().Message);
                    // The page is redrawn only while it is shown; otherwise the result waits in
                    // the fields for the next redraw.
                    if (modsShown) RenderModsPage();
                }, ui);
        }


        // Which of your own parts overwrite the same thing in a map as another one in line,
        // and who wins. Pure: reads files, changes no state, shows nothing.
        internal static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(string other, int count, bool otherWins)>> Clashes(
            System.Collections.Generic.List<string> active, System.Collections.Generic.HashSet<string> own, System.Collections.Generic.HashSet<string> notRead)
        {
            // Touches gives each file a map from key to value; a file that cannot be read gets an
            // empty map, so it clashes with nothing, and its name goes into notRead.
            var touches = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(active, p =>
            {
                try { return Touches(p); }
                catch (Exception ex) { notRead.Add(Path.GetFileName(p)); LogFile.Write("⚠ " + Path.GetFileName(p) + T.S(": inhoud niet gelezen voor de botsingen: ", ": contents not read for the clashes: ") + ex.Message); return new System.Collections.Generic.Dictionary<string, string>(); }
            }));
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(string, int, bool)>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < active.Count; i++)
            {
                var ownName = Path.GetFileName(active[i]);
                // Only own files get an entry, but each one is compared with every other active
                // file, own or not.
                if (!own.Contains(ownName)) continue;
                var list = new System.Collections.Generic.List<(string, int, bool)>();
                for (int j = 0; j < active.Count; j++)
                {
                    if (j == i) continue;
                    // Only the smaller side is walked against the other's map.
                    var small = touches[i].Count <= touches[j].Count ? touches[i] : touches[j];
                    var large = ReferenceEquals(small, touches[i]) ? touches[j] : touches[i];
                    // A clash is a key that both maps hold with different values; equal values
                    // don't count. Example: {x:1, y:2} against {x:1, y:3, z:4} walks the two-entry
                    // map and finds only y, so n is 1.
                    var n = System.Linq.Enumerable.Count(small, kv => { string b; return large.TryGetValue(kv.Key, out b) && b != kv.Value; });
                    // The flag is true when the other file stands earlier in active than this one;
                    // it is stored by file name together with the overlap count.
                    if (n > 0) list.Add((Path.GetFileName(active[j]), n, j < i));
                }
                // An own file with no clashes still gets an entry, with an empty list.
                result[ownName] = list;
            }
            return result;
        }
    }
}
