/*
 * Builds the mods page of the launcher window: a badge counting own mods that are switched on, a
 * drop target that turns into a progress display while dropped packages are imported, and the list
 * of the player's mod rows around the ZENDETIA block. RenderModsPage sorts the own mods into three
 * runs: those that load before ZENDETIA, the rest, and league mods last. It folds mods sharing a group
 * key under one header and builds each row with ModRow, whose notes come from Notes.
 * ImportReporter gives a background copy a callback that marshals progress onto the UI thread into
 * ImportShow, and ImportDone ends that mode. While the importing flag is set, DropLit and
 * RenderModsPage leave the drop label and colours alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace IxdeTor {
    public partial class ZendetiaWindow : Window {

        // ---- Mods: your own files, and how they fit with everyone else's ---

        void RenderModsTop() {
            // Item3 of each own-mod tuple is its on switch; only those count, and the badge is
            // hidden at zero instead of showing "0".
            int on = ownMods.Count(m => m.Item3);
            ModsTopCount.Visibility = on > 0 ? Visibility.Visible : Visibility.Collapsed;
            ModsTopCountText.Text = on.ToString();
            // Picks singular or plural from the count: 1 gives "1 own mod on", 3 gives "3 own mods
            // on".
            ModsTopCount.ToolTip = T.S(on + " eigen " + (on == 1 ? "mod" : "mods") + " aan", on + " own " + (on == 1 ? "mod" : "mods") + " on");
        }

        /// <summary>
        /// With lit true the edge and glyph turn orange; false restores the resting Edge and Muted
        /// brushes.
        /// </summary>
        void DropLit(bool lit) {
            if (importing) return; // the bar owns the label and the colours
            ModsDropEdge.Stroke = lit ? Orange : Edge;
            ModsDropGlyph.Foreground = lit ? OrangeText : Muted;
        }

        static string Adding { get { return T.S("Mod toevoegen…", "Adding mod…"); } }
        static string Reading { get { return T.S("Lezen…", "Reading…"); } }

        // One bar for the copy into `0m_cm_custommods`, hidden while the
        // package is only being read; the spinner runs throughout. Entering
        // the import mode hides the drop target's glyph.
        void ImportShow(string what, string name, double f, string sub) {
            // Only the first call of an import builds the spinner and bar and enters import mode;
            // later calls just update text and fill, until ImportDone clears the flag.
            if (!importing) {
                importing = true;
                importSpinner = Spinner(OrangeText, 24);
                importSpinner.HorizontalAlignment = HorizontalAlignment.Center;
                ModsDropGlyph.Visibility = Visibility.Collapsed;
                ModsDropBody.Children.Insert(0, importSpinner);
                importFill = new Border { Background = Orange, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
                importBar = new Grid { Width = ImportBarWidth, Height = 4, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
                importBar.Children.Add(new Border { Background = Edge, CornerRadius = new CornerRadius(2) });
                importBar.Children.Add(importFill);
                ModsDropBody.Children.Add(importBar);
                ModsDropEdge.Stroke = Orange;
                // Clicks and drops on the target are ignored until ImportDone turns hit testing
                // back on.
                ModsDrop.IsHitTestVisible = false;
                // Do not duplicate the row's button: the same glyph twice would
                // look broken, and this one says what the whole job is instead.
                if (!working.Exists(w => Object.ReferenceEquals(w.Button, ModsAddBtn))) Look(ModsAddBtn, what, false);
                // The bar appears where it is wanted; the list scrolls with it
                // instead of leaving the feedback off screen.
                if (modsShown) ModsDrop.BringIntoView();
            }
            // An empty name falls back to the job text, and a null sub line does the same.
            ModsDropText.Text = String.IsNullOrEmpty(name) ? what : name;
            ModsDropSub.Text = sub != null ? sub : what;
            // A negative fraction marks the reading phase; Hidden rather than Collapsed keeps the
            // bar's space, so the layout does not jump when copying starts.
            importBar.Visibility = f >= 0 ? Visibility.Visible : Visibility.Hidden;
            // Clamps the fraction to 0..1: f = 0.25 fills a quarter of ImportBarWidth, and
            // anything above 1 fills it completely.
            importFill.Width = ImportBarWidth * Math.Max(0, Math.Min(1, f));
            ShowWork(what, f, name, false);
        }

        void ImportDone() {
            if (!importing) return;
            importing = false;
            // Removes only the elements ImportShow added, then drops the references so the next
            // import builds fresh ones.
            if (importSpinner != null) ModsDropBody.Children.Remove(importSpinner);
            if (importBar != null) ModsDropBody.Children.Remove(importBar);
            importSpinner = null; importBar = null; importFill = null;
            ModsDropGlyph.Visibility = Visibility.Visible;
            ModsDrop.IsHitTestVisible = true;
            ModsDropSub.Text = T.S("of klik om ze op je pc te kiezen", "or click to pick them on your PC");
            // importing is already false here, so DropLit goes through and resets the orange
            // stroke that ImportShow set.
            DropLit(false);
        }

        // Called from the background thread doing the copy.
        Action<int, int, string, long, long> ImportReporter() {
            // The arguments are the file's position and the batch size, its name, and bytes done
            // and total; a negative done signals the package is still being read.
            return (index, count, name, done, total) => {
                // BeginInvoke queues the update on the window's dispatcher without blocking the
                // copying thread, because these elements may only be touched from the UI thread.
                Dispatcher.BeginInvoke(new Action(() => {
                    // For a batch the position is appended: index 2 of count 3 gives "name
                    // (2/3)"; a single file shows just its name.
                    string line = count > 1 ? name + "  (" + index + "/" + count + ")" : name;
                    if (done < 0) { ImportShow(Adding, line, -1, Reading); return; }
                    // A total of zero or less counts as complete; done 25 of total 100 gives 0.25
                    // and "25%", and the int cast truncates, so 0.999 shows 99%.
                    double f = total > 0 ? (double)done / total : 1;
                    ImportShow(T.S("Kopiëren…", "Copying…"), line, f,
                        T.S("Kopiëren naar de launcher… " + (int)(f * 100) + "%  ·  " + PkgSize(done) + " van " + PkgSize(total),
                            "Copying to the launcher… " + (int)(f * 100) + "%  ·  " + PkgSize(done) + " of " + PkgSize(total)));
                }));
            };
        }

        /// <summary>
        /// Rebuilds the whole list from ownMods on each call; the flags compactOrder, openGroups
        /// and modsFresh decide its shape and whether it fades in.
        /// </summary>
        void RenderModsPage() {
            ModsSecondary.Visibility = ModsSecondary.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ModsList.Children.Clear();
            bool empty = ownMods.Count == 0;
            // While importing, ImportShow owns this label, so it is not overwritten here.
            if (!importing) ModsDropText.Text = empty ? T.S("Nog geen eigen mods: sleep een .fifamod hierheen", "No own mods yet: drop a .fifamod here") : T.S("Sleep .fifamod-bestanden hierheen", "Drop .fifamod files here");
            // Without an environment or FmmDir the list stays cleared and only the drop target
            // shows.
            if (env == null || env.FmmDir == null) return;
            var paths = Setup.GetActiveModPaths(env);
            // Own file names are compared ignoring case when FindClashes sorts out the active
            // paths.
            var own = new HashSet<string>(ownMods.Select(m => m.Item1), StringComparer.OrdinalIgnoreCase);
            FindClashes(paths, own);
            // 0 stands for an unknown build, and Notes then skips the version comparison.
            var gameCl = env.GameExe != null ? Env.GameChangelist(env.GameExe) : 0u;
            bool brinemexOn = Setup.BrinemexDataOn(env);
            var zendetiaFiles = paths.Select(Path.GetFileName).Where(n => Setup.IsZendetiaMod(n)).ToList();
            var whole = new List<UIElement>();
            Func<(string, string, bool, bool), bool> withZendetia = m => Setup.LoadsWithZendetia(m.Item1, m.Item4);
            var before = ownMods.Where(m => withZendetia(m)).ToList();
            // Order: mods loading with ZENDETIA first, then the other non-league mods, then league mods
            // by OrderKey. For A (loads with ZENDETIA), B and league L1 the list reads A, ZENDETIA block, B,
            // L1.
            var shown = before.Concat(ownMods.Where(m => !withZendetia(m) && !LeagueMods.Is(m.Item1))).Concat(ownMods.Where(m => LeagueMods.Is(m.Item1)).OrderBy(m => LeagueMods.OrderKey(m.Item1))).ToList();
            // Only before-ZENDETIA mods whose fourth flag is set get arrows; their index in this list
            // decides whether up and down are allowed.
            var movable = before.Where(m => m.Item4).Select(m => m.Item1).ToList();
            // What belongs under one header. The arrows in between swap within
            // that block.
            var groupOf = shown.Select(m => GroupKey(m.Item1, m.Item2)).ToList();
            // Counts members per non-null key; a key with a single member is drawn as an ordinary
            // row.
            var groupSize = groupOf.Where(k => k != null).GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
            // Distinct UnitKey values of the movable mods; a group header finds its own arrows by
            // looking up "g:" plus its key here.
            // A row's reorder unit: its group while that group shows two rows or more, else the mod.
            string UnitKey(string name) { int i = shown.FindIndex(x => x.Item1 == name); return i < 0 || groupOf[i] == null || groupSize[groupOf[i]] < 2 ? "m:" + name : "g:" + groupOf[i]; }
            var units = movable.Select(UnitKey).Distinct().ToList();
            var done = new HashSet<string>();
            UIElement Row(int i) {
                // Places count from the first row after the before-block: with before.Count 2 the
                // rows get -1, 0, 1, 2 and so on. Up needs a movable mod that is not first, down
                // one that is not last.
                return ModRow(shown[i], i - before.Count + 1, movable.IndexOf(shown[i].Item1) > 0, movable.IndexOf(shown[i].Item1) >= 0 && movable.IndexOf(shown[i].Item1) < movable.Count - 1, gameCl, brinemexOn, groupOf[i]);
            }
            for (int i = 0; i < shown.Count; i++) {
                // The ZENDETIA block sits between the before-block and the rest, so it is added when
                // the loop first reaches an index past the before-block.
                if (i == before.Count) whole.Add(compactOrder ? ZendetiaLine(zendetiaFiles) : ZendetiaBlock(zendetiaFiles));
                var key = groupOf[i];
                if (key == null || groupSize[key] < 2) { whole.Add(Row(i)); continue; }
                // Only the first member of a group passes, so the header appears at that member's
                // position and the other members are skipped here and drawn under it.
                if (!done.Add(key)) continue;
                var rows = Enumerable.Range(0, shown.Count).Where(j => groupOf[j] == key).ToList();
                var u = units.IndexOf("g:" + key);
                whole.Add(GroupHeader(key, rows.Select(j => shown[j]).ToList(), compactOrder, u > 0, u >= 0 && u < units.Count - 1));
                // A closed group shows its header alone; an open one lists its rows indented
                // beneath.
                if (openGroups.Contains(key)) {
                    foreach (var j in rows) {
                        var row = Row(j);
                        Indent(row, compactOrder);
                        whole.Add(row);
                    }
                }
            }
            // When nothing follows the before-block, including an empty list, the loop never
            // reached that index, so the ZENDETIA block is appended here.
            if (shown.Count <= before.Count) whole.Add(compactOrder ? ZendetiaLine(zendetiaFiles) : ZendetiaBlock(zendetiaFiles));
            var list = ModsList;
            // Compact mode wraps everything in one card; the divider loop casts each element to
            // Border, so every element built above must be one.
            if (compactOrder) {
                list = new StackPanel();
                ModsList.Children.Add(new Border { Child = list, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(0, 2, 0, 2), Margin = new Thickness(0, 0, 0, 8) });
                // One card with dividers between rows, not one card per row.
                for (int j = 1; j < whole.Count; j++) ((Border)whole[j]).BorderThickness = new Thickness(0, 1, 0, 0);
            }
            for (int i = 0; i < whole.Count; i++) {
                list.Children.Add(whole[i]);
                // Each element starts its fade 0.04 later than the one before, but only on a
                // render after modsFresh has been set.
                if (modsFresh) FadeIn(whole[i], 0, 10, 0.12 + i * 0.04, 0.40);
            }
            // Later rebuilds from moves or switches appear at once, without the fade.
            modsFresh = false;
        }

        /// <summary>
        /// Uses the same four columns as ModRow, so the crest lines up with the mod icons and the
        /// pill with the row buttons; the card dims to Pace when no parts are installed.
        /// </summary>
        UIElement ZendetiaBlock(List<string> files) {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var x = Glyphs("\uE72E", 15, Muted);
            x.HorizontalAlignment = HorizontalAlignment.Left;
            g.Children.Add(x);
            var crest = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Zendetia/zendetia_crest.png")),
                Width = 50, Height = 50, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(crest, BitmapScalingMode.HighQuality);
            Grid.SetColumn(crest, 1); g.Children.Add(crest);
            var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            s.Children.Add(new TextBlock { Text = "Benelux Football Project", FontSize = 16, FontWeight = FontWeights.SemiBold });
            // 1 file gives "1 part" and 3 give "3 parts"; with none the line says ZENDETIA is not
            // installed yet.
            s.Children.Add(new TextBlock { Text = files.Count == 0 ? T.S("Nog niet geïnstalleerd", "Not installed yet") : T.S(files.Count + " onderde" + (files.Count == 1 ? "el" : "len"), files.Count + " part" + (files.Count == 1 ? "" : "s")), Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) });
            if (files.Count > 0) {
                var wp = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                // One pill per installed part file, titled through PartTitle.
                foreach (var file in files) { var c = Pill(null, PartTitle(file), Soft, false, 6, 64); c.Margin = new Thickness(0, 0, 6, 6); wp.Children.Add(c); }
                s.Children.Add(wp);
            }
            Grid.SetColumn(s, 2); g.Children.Add(s);
            var p = Pill(null, T.S("WINT ALTIJD", "ALWAYS WINS"), OrangeText, false, 6, 153);
            p.VerticalAlignment = VerticalAlignment.Top;
            p.Margin = new Thickness(12, 2, 0, 0);
            Grid.SetColumn(p, 3); g.Children.Add(p);
            return new Border { Child = g, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 8), Opacity = files.Count == 0 ? Pace : 1 };
        }

        /// <summary>
        /// m holds the file name, full path, on switch and a fourth flag; place, canUp and canDown
        /// come from RenderModsPage, and grouping decides the group button.
        /// </summary>
        UIElement ModRow(ValueTuple<string, string, bool, bool> m, int place, bool canUp, bool canDown, uint gameCl, bool brinemexOn, string grouping = null) {
            var meta = Meta(m.Item2); var name = m.Item1;
            var league = LeagueMods.Of(name);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The place number is brighter when the mod is on.
            var num = new TextBlock { Text = place.ToString(), Style = (Style)FindResource("D"), FontSize = 26, Foreground = m.Item3 ? Soft : Muted, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(num);
            var icon = ModIcon(meta != null ? meta.Icon : null);
            Grid.SetColumn(icon, 1); g.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            var head = new WrapPanel();
            // The title prefers the league title, then the package's own title, then the file name
            // without extension.
            head.Children.Add(new TextBlock { Text = (league != null ? league.Title : null) ?? (meta != null ? meta.Title : null) ?? Path.GetFileNameWithoutExtension(name), FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // League mods never show a version pill; other mods show one only when their version
            // is not blank.
            if (league == null && !string.IsNullOrWhiteSpace(meta != null ? meta.Version : null)) head.Children.Add(Pill(null, VersionLabel(meta.Version), Soft, false, 6, 64));
            if (!m.Item3) { var off = Pill(null, T.S("UIT", "OFF"), Muted, false, 6, 96); off.Margin = new Thickness(6, 0, 0, 0); head.Children.Add(off); }
            text.Children.Add(head);
            // Missing facts are dropped before joining: a mod with no author and size 0 shows only
            // its file name.
            var facts = string.Join("  ·  ", new[] {
                string.IsNullOrWhiteSpace(meta != null ? meta.Author : null) ? null : T.S("door ", "by ") + meta.Author.Trim(),
                meta != null && meta.Size > 0 ? Size(meta.Size) : null,
                name
            }.Where(x => x != null));
            // The tooltip gives the full path, since the visible line ends in the bare file name
            // and may be trimmed.
            text.Children.Add(new TextBlock { Text = facts, Foreground = Muted, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0), ToolTip = m.Item2 });
            if (!string.IsNullOrWhiteSpace(meta != null ? meta.Description : null))
                text.Children.Add(new TextBlock { Text = ShortText(meta.Description, 190), Foreground = Soft, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                    ToolTip = new TextBlock { Text = meta.Description.Trim(), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 } });
            // Each note becomes a glyph and wrapped text in the note's colour; the file count in
            // the fourth value is not used here.
            foreach (var note2 in Notes(m, meta, gameCl, brinemexOn)) {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var icon2 = Glyphs(note2.Item1, 11, note2.Item3);
                icon2.Margin = new Thickness(0, 1, 7, 0);
                icon2.VerticalAlignment = VerticalAlignment.Top;
                row.Children.Add(icon2);
                row.Children.Add(new TextBlock { Text = note2.Item2, Foreground = note2.Item3, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(row);
            }
            // A switched-off mod dims its whole text column, title, facts and notes, while its
            // buttons stay at full strength.
            if (!m.Item3) foreach (UIElement c in text.Children) c.Opacity = Pace;
            Grid.SetColumn(text, 2); g.Children.Add(text);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var group = GroupButton(name, grouping);
            if (group != null) buttons.Children.Add(group);
            // After each move Render rebuilds the page, so places and arrow states are worked out
            // again from the new order.
            buttons.Children.Add(RowButton("\uE70E", T.S("Hoger in de lijst", "Up in the list"), canUp, () => { Setup.MoveCustomModGrouped(env, name, -1, GroupKey); Render(); }));
            buttons.Children.Add(RowButton("\uE70D", T.S("Lager in de lijst: telt zwaarder", "Down in the list: counts more"), canDown, () => { Setup.MoveCustomModGrouped(env, name, 1, GroupKey); Render(); }));
            // Enabled only while the file at the full path exists.
            buttons.Children.Add(RowButton("\uED25", T.S("Toon in de map", "Show in its folder"), File.Exists(m.Item2), () => ShowInFolder(m.Item2)));
            buttons.Children.Add(RowButton("\uE74D", T.S("Weghalen", "Remove"), true, () => RemoveOwnMod(name)));
            var sw = OwnSwitch(name, m.Item3, brinemexOn); sw.Margin = new Thickness(16, 0, 0, 0);
            // Only an enabled switch gets a tooltip saying what a click would do.
            if (sw.IsEnabled) sw.ToolTip = m.Item3 ? T.S("Uitzetten", "Switch off") : T.S("Aanzetten", "Switch on");
            buttons.Children.Add(sw);
            Grid.SetColumn(buttons, 3); g.Children.Add(buttons);
            return new Border { Child = g, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 8) };
        }

        // One entry per fact worth saying: glyph, text, colour and the number
        // of files it concerns.
        List<(string glyph, string text, Brush brush, int size)> Notes(ValueTuple<string, string, bool, bool> m, ModMeta meta, uint gameCl, bool brinemexOn) {
            // Notes come in a fixed order: league status, the ZENDETIA part being stood in for, a build
            // mismatch, then one clash state. The clash notes appear only when the mod is on.
            var o = new List<ValueTuple<string, string, Brush, int>>();
            var name = m.Item1;
            var league = LeagueMods.Of(name);
            if (league != null) {
                var st = LeagueNote(league, brinemexOn);
                o.Add(new ValueTuple<string, string, Brush, int>("\uE8AB", st.Item1, st.Item2, 0));
            }
            // A non-null result names the ZENDETIA part this file takes the place of.
            var stands = StandsInFor(name);
            if (stands != null) o.Add(new ValueTuple<string, string, Brush, int>("\uE8AB",
                T.S("Vervangt het ZENDETIA-onderdeel " + KindTitle(stands) + ": dat wordt niet geïnstalleerd zolang dit bestand aan staat",
                    "Stands in for the ZENDETIA part " + KindTitle(stands) + ": it is not installed as long as this file is on"), OrangeText, 0));
            // A `.fifamod` that does not record its own build gives nothing to
            // compare, and that is the normal case, not a fault.
            if (meta != null && meta.ExeChangelist != 0 && gameCl != 0 && meta.ExeChangelist != gameCl)
                o.Add(new ValueTuple<string, string, Brush, int>("\uE823",
                    meta.ExeChangelist < gameCl
                        ? T.S("Gemaakt voor een oudere versie van FC 27 (build " + meta.ExeChangelist + ", jij hebt " + gameCl + "): na een titelupdate werkt hij soms niet goed", "Made for an older version of FC 27 (build " + meta.ExeChangelist + ", you have " + gameCl + "): after a title update it may not work well")
                        : T.S("Gemaakt voor een nieuwere versie van FC 27 (build " + meta.ExeChangelist + ", jij hebt " + gameCl + ")", "Made for a newer version of FC 27 (build " + meta.ExeChangelist + ", you have " + gameCl + ")"), Amber, 0));
            // A file that is switched off takes its clashes with it.
            if (!m.Item3) return o;
            // A null clashes map means the comparison has not produced results yet, so the row
            // says it is still checking.
            if (clashes == null) o.Add(new ValueTuple<string, string, Brush, int>("\uE721", T.S("Kijken of hij botst met andere mods…", "Checking whether it clashes with other mods…"), Muted, 0));
            else if (unread.Contains(name)) o.Add(new ValueTuple<string, string, Brush, int>("\uE721", T.S("Kon niet nagaan waarmee hij botst: de launcher kan zijn inhoud niet lezen",
                "Could not check what it clashes with: the launcher can't read its contents"), Muted, 0));
            else if (!clashes.TryGetValue(name, out var others) || others.Count == 0) o.Add(new ValueTuple<string, string, Brush, int>("\uE73E", T.S("Botst met geen andere mod", "Clashes with no other mod"), Green, 0));
            else {
                // Splits the clash partners by their third value and sums their file counts.
                // Partners A with 3 and B with 2 that it wins over, and C with 1 it loses to, give
                // "Overwrites 5 files of A, B" and "1 file overwritten by C".
                var winsOver = others.Where(c => c.Item3).ToList();
                var losesTo = others.Where(c => !c.Item3).ToList();
                if (winsOver.Count > 0) { var n = winsOver.Sum(c => c.Item2); o.Add(new ValueTuple<string, string, Brush, int>("\uE8AB", T.S("Overschrijft " + Files(n) + " van " + Names(winsOver), "Overwrites " + Files(n) + " of " + Names(winsOver)), OrangeText, n)); }
                if (losesTo.Count > 0) { var n = losesTo.Sum(c => c.Item2); o.Add(new ValueTuple<string, string, Brush, int>("\uE7BA", T.S(Files(n) + " overschreven door " + Names(losesTo) + " (staat lager)", Files(n) + " overwritten by " + Names(losesTo) + " (lower in the list)"), Amber, n)); }
            }
            return o;
        }
    }
}
