/*
 * Builds the stadium screen of the window. StadiumView stores the group, the enabled set and the
 * filter in fields, then builds the search bar, one filter chip per league and the auto-add
 * switch. FillStadiums reads those fields to rebuild the league sections inside stadSections, and
 * it runs again whenever the query, filter or group switch changes. Cards and the detail panel get
 * their switch, pill or download button from StadiumAction, which chooses by StadiumState.
 * Clicking a card or closing its panel changes openStadium and calls RenderGroups, and
 * FillStadiums then places the detail strip under the row that holds the open card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace IxdeTor {
public partial class ZendetiaWindow {
    // --- STADIONS ---

    FrameworkElement StadiumView(PartGroup g, HashSet<string> enabled) {
        // Clears openComp and stores the group and enabled set in fields, because FillStadiums and
        // the event handlers read them later instead of taking parameters.
        openComp = null;
        stadGroup = g;
        stadEnabled = enabled;
        // Parts without versions are dropped here and in FillStadiums alike, so the chip counts
        // match the cards that are drawn.
        var parts = g.Parts.Where(p => p.Versions.Count > 0).ToList();
        var leagues = parts.Select(p => p.League).Distinct().ToList();
        // Zit de gekozen competitie er niet meer tussen, dan terug naar 'Alle'.
        if (stadFilter != "all" && stadFilter != "pc" && !leagues.Contains(stadFilter)) stadFilter = "all";

        var root = new StackPanel();

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        bar.Children.Add(SearchBox());
        var chips = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Builds one rounded chip whose label is the text plus its count, for example "All  12",
        // and whose Tag holds the filter key; a click switches stadFilter to that key, runs the
        // transition and then re-highlights the tabs.
        void Chip(string text, int n, string key) {
            var c = new Border { Margin = new Thickness(5, 0, 10, 18), Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(999),
                Child = new TextBlock { Text = text + "  " + n, FontWeight = FontWeights.Bold, FontSize = 12, TextWrapping = TextWrapping.Wrap }, Tag = key };
            c.MouseLeftButtonUp += async (s, a) => {
                // Clicks are ignored while posing is set.
                if (posing) return;
                stadFilter = key;
                await StadiumTransition();
                HighlightTabs();
            };
            chips.Children.Add(c);
        }
        Chip(T.S("Alle", "All"), parts.Count, "all");
        // League chips appear only when there is more than one league; each label is the first
        // item from LeagueOf and its count is the number of parts in that league.
        if (leagues.Count > 1) foreach (var l in leagues) { var lv = LeagueOf(l); Chip(lv.Item1, parts.Count(p => p.League == l), l); }
        int onPc = parts.Count(p => OnPc(p, enabled));
        // The PC chip also appears when "pc" is the active filter with a count of zero, so the
        // selected filter still has a chip.
        if (onPc > 0 || stadFilter == "pc") Chip(T.S("Op je pc", "On your PC"), onPc, "pc");
        bar.Children.Add(stadTabs = chips); HighlightTabs();
        root.Children.Add(bar);

        // Standaard is dit aan. Zet je het uit, dan blijft de switch staan; nieuwe stadions moet je dan zelf zetten.
        bool auto = Catalog.Choices.AutoOn(g.Id);
        // Shows the group's current auto-add choice as a switch, read once when the view is built.
        var autoSw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = auto, VerticalAlignment = VerticalAlignment.Center };
        var autoId = g.Id;
        // autoId captures the group id for the handler; a click saves the new state through
        // SetAuto, writes back what each stadium was (so nothing switches on or off with it) and
        // then refills the sections.
        autoSw.Click += (s, a) => {
            var before = parts.ToDictionary(p => p, p => Catalog.Choices.Wanted(p));
            Catalog.Choices.SetAuto(autoId, autoSw.IsChecked.GetValueOrDefault());
            foreach (var kv in before) Catalog.Choices.SetPart(kv.Key, kv.Value);
            FillStadiums();
        };
        var end = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        end.Inlines.Add(new Run(T.S("Nieuwe stadions vanzelf meenemen", "Take new stadiums along by themselves")) { FontWeight = FontWeights.Bold });
        // The caption after the dot explains the mode that was active when the view was built.
        end.Inlines.Add(new Run(" · " + (auto
            ? T.S("elk stadion dat uitkomt gaat vanzelf aan, per stadion kun je hem uitzetten", "every stadium that comes out goes on by itself, you can switch each one off")
            : T.S("nieuwe stadions zet je zelf aan", "you switch new stadiums on yourself")))
            { Foreground = Muted });
        var dock = new DockPanel { Margin = new Thickness(2, 4, 0, 0), Children = { autoSw, end } };
        DockPanel.SetDock(autoSw, Dock.Left);
        root.Children.Add(dock);

        // stadSections must be set before FillStadiums runs, because FillStadiums returns at once
        // while it is null.
        stadSections = new StackPanel();
        FillStadiums();
        root.Children.Add(stadSections);
        return root;
    }

    Grid SearchBox() {
        // The search grid is built once and reused; it is first removed from its old Panel,
        // because a WPF element with a parent cannot be added to a second panel.
        if (searchWrap != null) { if (searchWrap.Parent is Panel op) op.Children.Remove(searchWrap); return searchWrap; }
        // The left padding of 36 leaves room for the magnifier at margin 14, and the hint's margin
        // of 39 lines its text up with typed text.
        var box = new TextBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Text,
            CaretBrush = Text, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(36, 0, 12, 0), Text = stadQuery };
        var hint = new TextBlock { Text = T.S("Zoek stadion of club", "Search stadium or club"), Foreground = Muted, FontSize = 14,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(39, 0, 0, 0) };
        var mag = Glyphs("\uE721", 14, Muted);
        mag.Margin = new Thickness(14, 0, 0, 0);
        mag.IsHitTestVisible = false;
        // Children stack in order: background, glyph, hint, then the TextBox on top; the glyph and
        // hint are not hit-testable, so clicks on them reach the box.
        searchWrap = new Grid { Width = 280, Height = 44, Margin = new Thickness(0, 0, 0, 8) };
        searchWrap.Children.Add(new Border { Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) });
        searchWrap.Children.Add(mag);
        searchWrap.Children.Add(hint);
        searchWrap.Children.Add(box);
        // Each keystroke stores the query, shows the hint only when the box is empty, closes any
        // open stadium and rebuilds the sections.
        box.TextChanged += (s, e) => {
            stadQuery = box.Text;
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            openStadium = null;
            FillStadiums();
        };
        // Sets the starting hint state from the restored query, so a kept search hides the hint at
        // once.
        hint.Visibility = stadQuery.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return searchWrap;
    }

    /// <summary>
    /// Rebuilds every league section from the stored fields: leagues keep their first-appearance
    /// order, each is filtered by chip and query, then a header and rows of three cards are added,
    /// with the detail strip under the row of the open card.
    /// </summary>
    void FillStadiums() {
        if (stadSections == null || stadGroup == null) return;
        stadSections.Children.Clear();

        var enabled = stadEnabled;
        // An empty or blank query becomes "", and Contains("") is true, so every part matches; for
        // example "  Arena " becomes "arena".
        var q = (stadQuery ?? "").Trim().ToLowerInvariant();
        var parts = stadGroup.Parts.Where(p => p.Versions.Count > 0).ToList();
        string shownStrip = null;
        foreach (var league in parts.Select(p => p.League).Distinct()) {
            // "all" and "pc" let every league through, while a league key keeps only that league.
            if (stadFilter != "all" && stadFilter != "pc" && stadFilter != league) continue;
            var withLeague = parts.Where(p => p.League == league).ToList();
            // The query is matched in lowercase against the name, the club and the league label.
            var shown = withLeague.Where(p => p.NameAndClub.Name.ToLowerInvariant().Contains(q) || p.NameAndClub.Club.ToLowerInvariant().Contains(q) || LeagueOf(p.League).label.ToLowerInvariant().Contains(q)).ToList();
            // The "pc" chip keeps only the parts on the PC.
            if (stadFilter == "pc") shown = shown.Where(p => OnPc(p, enabled)).ToList();
            if (shown.Count == 0) continue;

            var (label, logo) = LeagueOf(league);
            // The PC count and the missing list use the whole league, not only the parts that
            // match the search.
            int shownOnPc = withLeague.Count(p => OnPc(p, enabled));
            var missing = withLeague.Where(p => p.Target != null && !OnPc(p, enabled)).ToList();
            var head = new DockPanel { Margin = new Thickness(0, 26, 0, 12) };
            // The download-all button appears only with no search and outside the "pc" filter, so
            // it always covers every missing part of the league rather than a search subset.
            if (missing.Count > 0 && q.Length == 0 && stadFilter != "pc") {
                // The total is the sum of each missing part's target file size; with 3 missing the
                // label reads "Download all 3 · " followed by Size of that sum.
                long size = missing.Sum(p => p.Target.File.Size);
                // The button is disabled while busy or while anything is queued.
                var all1 = new Button {
                    Style = (Style)FindResource("Primary"), Height = 40, FontSize = 14, FontStyle = FontStyles.Normal,
                    FontWeight = FontWeights.Bold, FontFamily = FontFamily, Padding = new Thickness(16, 0, 16, 0),
                    VerticalAlignment = VerticalAlignment.Center, IsEnabled = !busy && queue.Count == 0,
                    Content = (missing.Count == 1 ? T.S("Downloaden · ", "Download · ") : T.S($"Alle {missing.Count} downloaden · ", $"Download all {missing.Count} · ")) + Size(size) };
                var these = missing;
                // Marks each part as wanted, waits TabHoldMs and redraws; it then adds to c the
                // parts now wanted (StadiumState's second value), and hands c to QueueAll.
                all1.Click += async (s, a) => {
                    var c = new List<(Part, bool)>();
                    foreach (var p in these) Catalog.Choices.SetPart(p, true);
                    await Task.Delay(TabHoldMs());
                    Render();
                    foreach (var p in these) if (StadiumState(p, enabled).Item2) Add(c, p);
                    QueueAll(c);
                };
                DockPanel.SetDock(all1, Dock.Right);
                head.Children.Add(all1);
            }
            if (logo != null) {
                // De bron-PNG's hebben wisselend witruimte eromheen. Uniform schalen laat dat zien als margin.
                // Beperken op 56 px breed houdt iedere logo op dezelfde optische maat.
                var lg = Logo(logo, 32);
                lg.MaxWidth = 56;
                lg.Margin = new Thickness(0, 0, 14, 0);
                lg.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(lg, Dock.Left);
                head.Children.Add(lg);
            }
            // The subtitle picks singular or plural and adds the PC count only when it is above
            // zero; for example 5 stadiums with 2 on the PC read "5 stadiums · 2 on your PC".
            head.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
                new TextBlock { Text = label.ToUpperInvariant(), Style = (Style)FindResource("D"), FontSize = 26 },
                new TextBlock { Text = T.S($"{withLeague.Count} {(withLeague.Count == 1 ? "stadion" : "stadions")}", $"{withLeague.Count} {(withLeague.Count == 1 ? "stadium" : "stadiums")}") + (shownOnPc > 0 ? T.S($" · {shownOnPc} op je pc", $" · {shownOnPc} on your PC") : ""), FontSize = 13,
                    FontWeight = FontWeights.SemiBold, Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) } }});
            stadSections.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 12), Margin = new Thickness(0, 0, 0, 12), Child = head });

            // The index is -1 when nothing is open or the open stadium is hidden by the search,
            // and then no strip is added.
            var openId = shown.FindIndex(p => p.Id == openStadium);
            // Cards go in rows of three, placed at grid columns 0, 2 and 4.
            for (int i = 0; i < shown.Count; i += 3) {
                var row = Columns(3);
                row.Margin = new Thickness(0, 0, 0, 12);
                for (int c = 0; c < 3 && i + c < shown.Count; c++) {
                    var card = StadiumCard(shown[i + c], enabled);
                    Grid.SetColumn(card, c * 2);
                    row.Children.Add(card);
                }
                stadSections.Children.Add(row);
                // The strip goes straight after the row holding the open card, and openId - i
                // gives its column; for example openId 4 falls in the row starting at 3, so it
                // sits at position 1.
                if (openId >= i && openId < i + 3) {
                    shownStrip = "s:" + openStadium;
                    stadSections.Children.Add(Strip(StadiumPanel(shown[openId], enabled), openId - i, 3, shownStrip));
                }
            }
        }
        // With no sections, a search names the query in the message, and otherwise a plain empty
        // message is shown.
        if (stadSections.Children.Count == 0)
            stadSections.Children.Add(new Border { Background = Panel, BorderBrush = Rim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(28), Margin = new Thickness(0, 16, 0, 0),
                Child = new TextBlock { Foreground = Soft, TextWrapping = TextWrapping.Wrap, Text = q.Length > 0 ? T.S("Geen stadion gevonden voor “" + stadQuery.Trim() + "”.", "No stadium found for “" + stadQuery.Trim() + "”.") : T.S("Hier staat nog niets.", "Nothing here yet.") } });
        // An open stadium that was not drawn is cleared, so it does not pop open when it becomes
        // visible again; the local shownStrip is then copied to the field.
        if (shownStrip == null) openStadium = null;
        this.shownStrip = shownStrip;
    }

    (bool, bool) StadiumState(Part p, HashSet<string> enabled) => (OnPc(p, enabled), Catalog.Choices.Wanted(p));

    /// <summary>
    /// The checks run in order: no Target gives the early-access pill even when the part is on the
    /// PC, then an own file gives its pill, then on the PC or wanted gives a switch showing wanted,
    /// and otherwise a download button.
    /// </summary>
    UIElement StadiumAction(Part p, HashSet<string> enabled) {
        var (on, wanted) = StadiumState(p, enabled);
        if (p.Target == null) return Pill("\uE72E", "EARLY ACCESS", OrangeText, false, 999, 153);
        if (OwnFile(p) != null) return Pill(null, T.S("EIGEN BESTAND", "OWN FILE"), OrangeText, false, 999, 153);
        if (on || wanted) {
            var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = wanted, VerticalAlignment = VerticalAlignment.Center };
            var part = p;
            // Switching on also turns the part's group on before saving the part, while switching
            // off leaves the group alone; AfterSwitch runs after both.
            sw.Click += async (s, a) => { if (sw.IsChecked.GetValueOrDefault()) Catalog.Choices.SetGroup(part.Group, true); Catalog.Choices.SetPart(part, sw.IsChecked.GetValueOrDefault()); await AfterSwitch(sw); };
            return sw;
        }
        return DownloadButton(p, true, 34);
    }

    // kaart in het raster
    Border StadiumCard(Part p, HashSet<string> enabled) {
        // The card holds a photo with a status badge above a body with the name, a detail line and
        // the action control.
        var (on, wanted) = StadiumState(p, enabled);
        bool open = openStadium == p.Id;
        var (name, club) = p.NameAndClub;
        // Without a Target, the newest version supplies the version and size shown.
        var tgt = p.Target ?? p.Newest;

        // foto, gedimd zolang hij uit staat
        var photo = new Grid { Height = 150, Background = PhotoBg, Cursor = Cursors.Hand };
        var pic = PartPicture(p);
        // The photo is dimmed to 0.55 only when the part is on the PC but not wanted, which is the
        // switched-off state.
        if (pic != null) photo.Children.Add(new Image { Source = Picture(pic), Stretch = Stretch.UniformToFill, Opacity = on && !wanted ? 0.55 : 1,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // Wanted shows On, on the PC but not wanted shows Off, and anything else shows Not on your
        // PC.
        var onWord = wanted ? T.S("Aan", "On") : on ? T.S("Uit", "Off") : T.S("Niet op je pc", "Not on your PC");
        // An alpha of 217 out of 255 makes the badge backing about 85% opaque over the photo.
        photo.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(217, 18, 20, 23)), CornerRadius = new CornerRadius(6), Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = new Border { Background = wanted ? OrangeWash : MutedWash, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4),
                Child = new TextBlock { Text = onWord.ToUpperInvariant(),
                    FontSize = 11, FontWeight = FontWeights.Bold, Foreground = wanted ? OrangeText : Soft } } });

        // Actie buiten het in-klap-klik- gebied
        var body = new DockPanel { Margin = new Thickness(16, 12, 16, 14) };
        // The action is docked right and added first, so the DockPanel's last child, the text
        // stack, fills the remaining width.
        var action = StadiumAction(p, enabled);
        ((FrameworkElement)action).Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(action, Dock.Right);
        body.Children.Add(action);
        // Missing pieces are left out, giving for example "club · v1.2 · size", or just "v1.2"
        // with no club and no file.
        string line3 = (club.Length > 0 ? club + " · " : "") + (tgt != null ? "v" + tgt.Version : "") + (tgt?.File != null ? " · " + Size(tgt.File.Size) : "");
        body.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
            new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name },
            new TextBlock { Text = line3, FontSize = 13, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) } }});

        var col = new StackPanel { Children = { photo, body } };
        RoundClip(col, 13);
        // The border turns orange while this card is the open one.
        var card = new Border { Child = col, Background = Panel, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            BorderBrush = open ? Orange : Line, Tag = StripMark };
        // Klik in het lichaam klapt in, buiten het knoppenblok.
        string id = p.Id;
        // A photo click opens this stadium, or closes it when already open, then re-renders;
        // Handled stops the click from bubbling further.
        photo.MouseLeftButtonUp += (s, a) => { openStadium = openStadium == id ? null : id; RenderGroups(); a.Handled = true; };
        body.MouseLeftButtonUp += (s, a) => {
            // Walks up from the clicked element to the body; a button or switch on that path ends
            // the handler, so using the action control does not toggle the card.
            for (var d = a.OriginalSource as DependencyObject; d != null && d != body; d = Up(d))
                if (d is System.Windows.Controls.Primitives.ButtonBase) return;
            openStadium = openStadium == id ? null : id; RenderGroups(); a.Handled = true;
        };
        // A transparent background makes the empty parts of the body hit-testable, which a null
        // background would not be.
        body.Background = Brushes.Transparent;
        body.Cursor = Cursors.Hand;
        return card;
    }

    /// <summary>
    /// Builds the detail strip: photo on the left (5 star), a 24 px gap, and on the right (6 star)
    /// the header with a close button, the status and action row, and the version list.
    /// </summary>
    FrameworkElement StadiumPanel(Part p, HashSet<string> enabled) {
        var (on, wanted) = StadiumState(p, enabled);
        var (name, club) = p.NameAndClub;
        // The installed version is looked up only when env is set, and it is later compared with
        // each version by equality.
        var installed = env != null ? Catalog.Installed(p, env, enabled) : null;
        var tgt = p.Target ?? p.Newest;

        var grid = new Grid { Margin = new Thickness(-6, -2, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

        // 16:10, de hoogte volgt de breedte via SizeChanged.
        var photo = new Grid { Background = Raised, VerticalAlignment = VerticalAlignment.Top };
        var pic = PartPicture(p);
        if (pic != null) photo.Children.Add(new Image { Source = Picture(pic), Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // Keeps a 16:10 ratio: a width of 480 gives a height of 300.
        photo.SizeChanged += (s, e) => { if (e.WidthChanged) photo.Height = e.NewSize.Width * 10.0 / 16.0; };
        RoundClip(photo, 10);
        Grid.SetColumn(photo, 0);
        grid.Children.Add(photo);

        var right = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var head = new DockPanel();
        // Closing clears openStadium and re-renders, the same as clicking the open card again.
        var closeBtn = CloseButton(() => { openStadium = null; RenderGroups(); });
        DockPanel.SetDock(closeBtn, Dock.Right);
        head.Children.Add(closeBtn);
        head.Children.Add(new StackPanel { Children = {
            Kicker(T.S("STADION", "STADIUM"), 0),
            new TextBlock { Text = name.ToUpperInvariant(), Style = (Style)FindResource("D"), FontSize = 24, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = club + (club.Length > 0 && p.League.Length > 0 ? " · " : "") + (p.League.Length > 0 ? LeagueOf(p.League).Item1 : ""), Foreground = Soft, Margin = new Thickness(0, 4, 0, 0) } }});
        right.Children.Add(head);

        var act = new DockPanel();
        var action = StadiumAction(p, enabled);
        DockPanel.SetDock(action, Dock.Right);
        act.Children.Add(action);
        string size = tgt?.File != null ? " · " + Size(tgt.File.Size) : "";
        // The status is chosen in order: no Target, wanted and on, wanted only, on only, and
        // neither.
        act.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
            new TextBlock { Text = p.Target == null ? T.S("Nog in early access", "Still in early access") : wanted && on ? T.S("Aan in FC 27", "On in FC 27") : wanted ? T.S("Aan, komt bij Bijwerken", "On, comes at Update") : on ? T.S("Uit in FC 27", "Off in FC 27") : T.S("Nog niet op je pc", "Not on your PC yet"), FontWeight = FontWeights.Bold },
            new TextBlock { Text = (tgt != null ? "v" + tgt.Version : "") + size + (on ? T.S(" op je pc", " on your PC") : ""), Foreground = Muted, FontSize = 13 } }});

        right.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(0, 12, 0, 12),
            Margin = new Thickness(0, 12, 0, 0), Child = act });

        right.Children.Add(Kicker(T.S("VERSIES EN WAT ER NIEUW IS", "VERSIONS AND WHAT'S NEW"), 14));
        int n = 0;
        // Versions are shown in list order, and the first one is treated as the newest.
        foreach (var v in p.Versions) {
            bool newest = n++ == 0;
            // A stored entry for this part decides which version is open; without one, only the
            // first version starts open.
            bool open = openVersion.TryGetValue(p.Id, out var o) ? o == v.Version : newest;   // standaard: nieuwste open
            string pid = p.Id, ver = v.Version;
            // A version without points gets no hand cursor, a faint chevron and no click handler.
            bool has = Points(v).Count > 0;
            var vh = new DockPanel { Background = Brushes.Transparent, Cursor = has ? Cursors.Hand : null, Margin = new Thickness(0, 9, 0, 9) };
            var chev = Glyphs(open ? "\uE70D" : "\uE76C", 10, has ? Soft : Line);
            chev.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(chev, Dock.Left);
            vh.Children.Add(chev);
            // The installed version is marked in green, for example "newest · on your PC" when it
            // is also the first one.
            string marker = v == installed ? (newest ? T.S("nieuwste · op je pc", "newest · on your PC") : T.S("op je pc", "on your PC")) : (newest ? T.S("nieuwste", "newest") : "");
            if (marker.Length > 0) {
                var tag = new TextBlock { Text = marker, Foreground = v == installed ? Green : Muted,
                    FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(tag, Dock.Right);
                vh.Children.Add(tag);
            }
            var row = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            row.Inlines.Add(new Run("v" + v.Version) { FontWeight = FontWeights.Bold });
            if (v.DateText.Length > 0) row.Inlines.Add(new Run("   " + v.DateText) { Foreground = Muted });
            string tagText = VersionLabel(v, newest);
            if (tagText.Length > 0) row.Inlines.Add(new Run("   " + tagText) { Foreground = OrangeText, FontWeight = FontWeights.SemiBold });
            vh.Children.Add(row);
            // A click on an open header stores an empty value and a click on a closed one stores
            // its version, then the groups are re-rendered.
            if (has)
                vh.MouseLeftButtonUp += (s, a) => { openVersion[pid] = open ? "" : ver; RenderGroups(); a.Handled = true; };

            var blk = new StackPanel();
            blk.Children.Add(vh);
            // Notes are built only for an open version that has points, indented 20 under its
            // header.
            if (open && has) {
                var body = VersionNotes(v, installed, false, newest);
                body.Margin = new Thickness(20, 0, 0, 10);
                blk.Children.Add(body);
            }
            right.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = blk });
        }

        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }
}
}
