// The comp cards and the sfeer panel: what the atmosphere is made of, what is in it, what is new.
// Kept apart from the window so that file stays about navigation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeTor;

public partial class ZendetiaWindow
{
    // The stadiums in a competition. Stadiums are switched on one by one.
    private static List<Part> Sfeer(PartGroup g) =>
        g.Parts.Where(p => p.Switchable && p.Versions.Count > 0).ToList();

    // How many of the enabled stadiums have an update waiting.
    private int ToUpdate(PartGroup g, HashSet<string> enabled) =>
        env == null ? 0 : g.Parts.Count(p => p.Target != null && Catalog.Choices.Wanted(p)
            && OwnFile(p) == null && Catalog.Installed(p, env, enabled) != p.Target);

    // One competition on the Competities tab. Switching it on is the work of a moment, so that is all
    // it does; the atmosphere and its update notes open from "Aanpassen" in place.
    private Border CompCard(PartGroup g, HashSet<string> enabled)
    {
        // A card counts as on only when it is not marked as coming soon, its own group switch is
        // on, and any competition it depends on is live. CompPanel repeats the same three values,
        // so the card and the open panel agree only while both keep the same rules.
        bool soon = Soon(g), open = openComp == g.Id;
        var needs = NeedsOf(g);
        // A competition with no dependency is usable at once. Otherwise the group it plays on must
        // be live first.
        var ok = needs == null || Catalog.Choices.GroupLive(needs.Id);
        var on = !soon && Catalog.Choices.GroupOn(g.Id) && ok;
        var (art, logo) = GroupArt(g);

        // The picture area keeps a fixed height of 130 with the Raised background, so cards
        // without art still line up with the others.
        var media = new Grid { Height = 130, Background = Raised };
        if (art != null)
            media.Children.Add(new Image { Source = Picture(art), Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // With the angle at 90 the gradient runs from top to bottom. It is clear over the top 30
        // percent and close to opaque at the bottom edge, so the logo placed at the bottom reads
        // against any art. It ignores hit testing, so it never takes the mouse.
        media.Children.Add(new Border { IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                new GradientStopCollection { new(Color.FromArgb(235, 18, 20, 23), 1), new(Color.FromArgb(0, 18, 20, 23), .3) }, 90) });
        if (logo != null)
        {
            // The logo sits bottom-left over the dark end of the gradient. It is capped at 120
            // wide so a wide mark cannot cover the whole picture.
            var mark = Logo(logo, 36);
            mark.VerticalAlignment = VerticalAlignment.Bottom;
            mark.MaxWidth = 120;
            mark.Margin = new Thickness(16, 0, 0, 12);
            media.Children.Add(mark);
        }

        var head = new DockPanel { Margin = new Thickness(18, 14, 18, 0) };
        // A coming-soon card gets a label in place of a switch, so it cannot be turned on from
        // here.
        if (soon)
        {
            var tag = Label(T.S("Binnenkort", "Coming soon"), null);
            DockPanel.SetDock(tag, Dock.Right);
            head.Children.Add(tag);
        }
        else
        {
            // The switch is greyed out when the required competition is off, and the tooltip names
            // that competition. The needs! is safe because ok can only be false when needs is not
            // null.
            var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on, IsEnabled = ok,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
                ToolTip = ok ? null : T.S("Zet eerst de " + needs!.Title + " aan", "Switch on the " + needs.Title + " first") };
            // WPF shows no tooltips on disabled controls by default. Without this the reason the
            // switch is greyed out would never appear.
            ToolTipService.SetShowOnDisabled(sw, true);
            var id = g.Id;
            // The new checked state is stored first, then AfterSwitch runs. The order matters so
            // that whatever follows the switch sees the choice already saved.
            sw.Click += async (_, _) => { Catalog.Choices.SetGroup(id, sw.IsChecked == true); await AfterSwitch(sw); };
            DockPanel.SetDock(sw, Dock.Right);
            head.Children.Add(sw);
        }

        // Updates are only counted for a competition that is on, so an off card never reports a
        // waiting update.
        var upd = on ? ToUpdate(g, enabled) : 0;
        // The first matching case wins: coming soon, then a blocked dependency, then off, then the
        // update state. For example, a competition that plays on the Eredivisie with one update
        // waiting reads "Plays on the <Short> · an update is ready".
        string plays = soon ? (string.IsNullOrEmpty(g.About) ? T.S("In ontwikkeling", "In development") : g.About)
            : !ok ? T.S("Zet eerst de " + needs!.Title + " aan", "Switch on the " + needs.Title + " first")
            : !on ? T.S("Uit in FC 27", "Off in FC 27")
            : (needs == null ? "" : T.S("Speelt op de " + needs.Short + " · ", "Plays on the " + needs.Short + " · "))
              + (upd > 0 ? T.S("bijwerken staat klaar", "an update is ready") : T.S("alles bijgewerkt", "all up to date"));
        // Without a dependency prefix the update text starts in lower case, so "alles bijgewerkt"
        // becomes "Alles bijgewerkt". plays is never empty in this branch, so plays[0] is safe.
        if (needs == null && on) plays = char.ToUpper(plays[0]) + plays.Substring(1);
        // The status turns orange when something needs doing, either a missing dependency or a
        // waiting update. Coming-soon cards stay muted.
        head.Children.Add(new StackPanel { Children = {
            new TextBlock { Text = g.Title, FontSize = 17, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { Text = plays, FontSize = 13, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = plays, Foreground = !soon && (!ok || upd > 0) ? OrangeText : Muted } } });

        // Only the picture and the header fade to half opacity. The bottom bar stays fully
        // visible, so its link still reads as clickable on a card that is off.
        var info = new StackPanel { Opacity = soon || !on ? .5 : 1, Children = { media, head } };

        var sfeer = Sfeer(g);
        // The count is of the stadiums the user wants. It is not the number actually installed.
        var chosen = sfeer.Count(p => Catalog.Choices.Wanted(p));
        // Example: three stadiums with two wanted gives "Atmosphere: 2 of 3 on". A single stadium
        // that is neither wanted nor installed gets the wording "not on your PC yet" instead of "0
        // of 1 on".
        var what = soon ? T.S("Wat er komt", "What is coming") :
                   !on ? T.S("Sfeer staat uit met de competitie", "The atmosphere is off with the competition") :
                   sfeer.Count == 0 ? T.S("Geen sfeer om te kiezen", "No atmosphere to pick") :
                   sfeer.Count == 1 && chosen == 0 && !OnPc(sfeer[0], enabled)
                       ? T.S("Sfeer: " + sfeer[0].Title.ToLowerInvariant() + " nog niet op je pc", "Atmosphere: " + sfeer[0].Title.ToLowerInvariant() + " not on your PC yet")
                       : T.S($"Sfeer: {chosen} van {sfeer.Count} aan", $"Atmosphere: {chosen} of {sfeer.Count} on");
        var btn = MoreLink(open ? T.S("Inklappen", "Close") : soon ? T.S("Meer weten", "Learn more") : T.S("Aanpassen", "Customise"), open);
        var id2 = g.Id;
        // openComp holds one id, so opening a card closes any other. Clicking the open card again
        // sets it back to null. The groups are then rebuilt, and Handled stops the click bubbling
        // up to the card.
        btn.MouseLeftButtonUp += (_, args) => { openComp = openComp == id2 ? null : id2; RenderGroups(); args.Handled = true; };
        DockPanel.SetDock(btn, Dock.Right);
        var bar = new DockPanel { Children = { btn, new TextBlock { Text = what, FontSize = 13, Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } } };

        var shell = new StackPanel { Children = { info, new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(18, 12, 18, 0), Padding = new Thickness(0, 12, 0, 14), Child = bar } } };
        // The clip radius is one less than the border's corner radius of 14, so the content fits
        // inside the 1-pixel border without its corners poking out.
        RoundClip(shell, 13);
        // The orange border marks the card whose panel is currently open.
        return new Border { Child = shell, Background = Panel, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            BorderBrush = open ? Orange : Line };
    }

    private static Border MoreLink(string text, bool open)
    {
        var label = new TextBlock { Text = text, Foreground = OrangeText, FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // The transparent background makes the whole border area respond to the mouse, gaps
        // included. A null background would let clicks fall through between the text and the
        // chevron.
        var b = new Border { Tag = StripMark, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(10, 0, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal,
                Children = { label, Glyphs(open ? "\uE70E" : "\uE70D", 11, OrangeText) } } };
        ((TextBlock)((StackPanel)b.Child).Children[1]).Margin = new Thickness(6, 1, 0, 0);
        // The underline appears only on hover, as the link's only pointer feedback besides the
        // hand cursor.
        b.MouseEnter += (_, _) => label.TextDecorations = TextDecorations.Underline;
        b.MouseLeave += (_, _) => label.TextDecorations = null;
        return b;
    }

    private Button CloseButton(Action close)
    {
        var b = new Button { Style = (Style)FindResource("Ghost"), Width = 36, Height = 36, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top, Content = Glyphs("\uE70E", 12, Text), ToolTip = T.S("Inklappen", "Close") };
        // The button only calls the given action. What closing means is up to the caller.
        b.Click += (_, _) => close();
        return b;
    }

    /// <summary>
    /// The top parameter lets a heading add space above itself when it starts a new section.
    /// </summary>
    private static TextBlock Kicker(string text, double top = 0) => new()
    { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, top, 0, 4) };

    private FrameworkElement CompPanel(PartGroup g, HashSet<string> enabled)
    {
        var soon = Soon(g);
        var needs = NeedsOf(g);
        var ok = needs == null || Catalog.Choices.GroupLive(needs.Id);
        var on = !soon && Catalog.Choices.GroupOn(g.Id) && ok;

        var shell = new StackPanel();

        var head = new DockPanel();
        // Closing clears the open competition and rebuilds, which removes this panel and returns
        // the card's border to normal.
        var close = CloseButton(() => { openComp = null; RenderGroups(); });
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var title = new StackPanel();
        title.Children.Add(Kicker(soon ? T.S("BINNENKORT", "COMING SOON") : T.S("AANPASSEN", "CUSTOMISE")));
        // A group without a title falls back to its id, so the heading is never blank.
        title.Children.Add(new TextBlock { Text = (g.Title ?? g.Id).ToUpperInvariant(), Style = (Style)FindResource("D"), FontSize = 22 });
        // Says why a line is greyed out, instead of leaving the reader to work it out.
        var held = soon ? null
            : !ok ? T.S("Zet eerst de " + needs!.Title + " aan.", "Switch on the " + needs.Title + " first.")
            : !on ? T.S("De competitie staat uit, de sfeer dus ook.", "The competition is off, so is its atmosphere.")
            : null;
        // The explanation is added only for a blocked or switched-off competition. Coming soon has
        // its own wording elsewhere.
        if (held != null)
            title.Children.Add(new TextBlock { Text = held, Foreground = OrangeText, FontSize = 13, Margin = new Thickness(0, 6, 0, 0) });
        head.Children.Add(title);
        shell.Children.Add(head);

        // There are two equal star columns with a fixed 32-pixel gutter between them. The fixed
        // parts go in column 0 (the default) and the atmosphere goes in column 2.
        var content = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        content.ColumnDefinitions.Add(new ColumnDefinition());

        var core = new StackPanel();
        core.Children.Add(Kicker(soon ? T.S("KOMT ERAAN", "COMING") : T.S("ZIT ERIN · ALTIJD AAN", "IN IT · ALWAYS ON"), 0));
        // These rows pass false for sfeer, so they never get a switch or a download button. At
        // most they show a status text.
        foreach (var p in Always(g)) core.Children.Add(PartRow(p, false, on, enabled));
        // Cnote explains that switching atmosphere off is per competition, and names the
        // competition it depends on when there is one.
        var cnote = soon ? T.S("We werken eraan. Sneak peeks verschijnen eerst op Discord.", "We are working on it. Sneak peeks show on Discord first.")
            : (needs == null ? "" : T.S("Speelt op de " + needs.Title + ". ", "Plays on the " + needs.Title + ". "))
              + T.S("Wat je bij sfeer uitzet, geldt alleen voor deze competitie. Updates komen vanzelf.", "What you switch off under atmosphere counts for this competition only. Updates come by themselves.");
        core.Children.Add(new TextBlock { Text = cnote, Foreground = Muted, FontSize = 13, LineHeight = 19,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        content.Children.Add(core);

        var side = new StackPanel();
        var sfeer = Sfeer(g);
        // The atmosphere heading is left out entirely when the competition has no switchable
        // stadiums with versions.
        if (sfeer.Count > 0)
        {
            side.Children.Add(Kicker(T.S("SFEER", "ATMOSPHERE")));
            foreach (var p in sfeer) side.Children.Add(PartRow(p, true, on, enabled));
        }
        if (soon)
        {
            var peek = new Button { Content = T.S("Sneak peeks op Discord", "Sneak peeks on Discord"), Style = (Style)FindResource("Ghost"),
                Height = 40, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 22, 0, 0) };
            peek.Click += (_, _) => Backend.Open(Discord);
            side.Children.Add(peek);
        }
        Grid.SetColumn(side, 2);
        content.Children.Add(side);
        shell.Children.Add(content);

        return shell;
    }

    // One row in the lists on the left.
    private UIElement PartRow(Part p, bool sfeer, bool live, HashSet<string> enabled)
    {
        // The installed version stays null when env is missing, so every row then behaves as if
        // nothing is on the PC.
        var have = env == null ? null : Catalog.Installed(p, env, enabled);
        var target = p.Target;
        var wanted = Catalog.Choices.Wanted(p);
        var own = OwnFile(p);

        var row = new DockPanel { MinHeight = 30, Margin = new Thickness(0, 7, 0, 7), LastChildFill = true };
        // The icon turns orange only for an atmosphere row that is wanted in a live competition.
        var dot = PartIcon(p, 18, sfeer && wanted && live ? OrangeText : Muted);
        dot.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);

        // The first matching case decides the right side. The cases are: no versions, no target
        // (early access), an own file, an atmosphere row that is wanted, installed or Toggle (a
        // switch), any other atmosphere row (a download button), or a live fixed part behind its
        // target. Otherwise nothing is shown.
        UIElement? right = null;
        if (p.Versions.Count == 0) right = new TextBlock { Text = T.S("binnenkort", "coming soon"), Foreground = Muted, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        else if (target == null) right = Pill("\uE72E", "EARLY ACCESS", OrangeText, false);
        else if (own != null) right = Pill(null, T.S("EIGEN BESTAND", "OWN FILE"), OrangeText, false);
        else if (sfeer && (wanted || have != null || p.Toggle))
        {
            // The switch is disabled rather than hidden when the competition is not live, so the
            // stored choice stays visible.
            var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = wanted, IsEnabled = live, VerticalAlignment = VerticalAlignment.Center };
            var part = p;
            sw.Click += async (_, _) => { Catalog.Choices.SetPart(part, sw.IsChecked == true); await AfterSwitch(sw); };
            right = sw;
        }
        // Switched off, the row keeps a plain download button instead of the switch, so the
        // stadium can still be got without turning it back on. It also shows the file's size.
        else if (sfeer)
        {
            // target is not null here, because a null target was caught by an earlier case. A
            // missing file counts as size 0.
            var dl = DownloadButton(p, live, 30);
            right = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                new TextBlock { Text = Size(target.File?.Size ?? 0), Foreground = Muted, FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }, dl } };
        }
        else if (live && have != target)
            right = new TextBlock { Text = have == null ? T.S("komt bij Bijwerken", "comes at Update") : T.S("bijwerken staat klaar", "update ready"),
                Foreground = OrangeText, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        if (right != null)
        {
            // The right-side element must be added before the title panel. With LastChildFill the
            // last child takes the remaining width.
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
        }

        var what = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        what.Children.Add(new TextBlock { Text = p.Title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The version a row shows. Clicking it opens the update notes, so a change can be seen
        // without going to Update first.
        var shown = target ?? p.Newest;
        // The prefix keeps part keys apart from other values openLog may hold. Only one log is
        // open at a time.
        var key = "p:" + p.Id;
        var logOpen = openLog == key;
        // At most the first three versions that have note lines are taken, in the order Versions
        // holds them. Versions without notes are skipped.
        var logs = p.Versions.Where(v => Points(v).Count > 0).Take(3).ToList();
        if (shown != null)
        {
            // The tag shows the target version, or the newest when there is no target. It only
            // becomes clickable when there are notes to open.
            var tag = VersionButton("v" + shown.Version, logs.Count > 0, logOpen);
            // logOpen is captured when the row is built. This holds because each click rebuilds
            // every row through RenderGroups.
            if (logs.Count > 0) tag.MouseLeftButtonUp += (_, args) => { openLog = logOpen ? null : key; RenderGroups(); args.Handled = true; };
            what.Children.Add(tag);
        }
        row.Children.Add(what);

        var stack = new StackPanel();
        stack.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = row });
        // The installed version and the newest are passed on, so the notes can tag "on your PC"
        // and the label of the newest version.
        if (logOpen && logs.Count > 0) stack.Children.Add(LogBox(logs, have, p.Newest));
        return stack;
    }

    private static Border VersionButton(string text, bool canOpen, bool open)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = open ? OrangeText : Soft, VerticalAlignment = VerticalAlignment.Center } } };
        if (canOpen)
        {
            var chev = Glyphs(open ? "\uE70E" : "\uE70D", 9, open ? OrangeText : Muted);
            chev.Margin = new Thickness(5, 1, 0, 0);
            stack.Children.Add(chev);
        }
        var b = new Border { Child = stack, Height = 24, Padding = new Thickness(8, 0, 7, 0), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Background = open ? OrangeWash : Raised, BorderBrush = open ? Orange : Rim, BorderThickness = new Thickness(1),
            Cursor = canOpen ? Cursors.Hand : null,
            ToolTip = canOpen ? T.S("Wat is er nieuw", "What's new") : null };
        if (canOpen)
        {
            // Hover lightens the border only when the tag is closed. An open tag keeps its orange
            // border.
            b.MouseEnter += (_, _) => { if (!open) b.BorderBrush = Frozen(106, 113, 123); };
            b.MouseLeave += (_, _) => b.BorderBrush = open ? Orange : Rim;
        }
        return b;
    }

    // The notes of an update as bullet points, so one line stays one line instead of wrapping into a block.
    private static List<string> Points(PartVersion v)
    {
        // Example: "- Fixed nets\r\n  and flags\n* New lights" gives "Fixed nets and flags" and
        // "New lights". Removing \r first makes CRLF and LF notes split the same way.
        var bullets = new List<string>();
        foreach (var raw in (v.Notes ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // A line is joined to the previous bullet only when the raw line is indented, there is
            // a bullet to join to, and the trimmed line does not start with -, * or •. An indented
            // line that does start with a marker begins a new bullet.
            if (!line.StartsWith("-") && !line.StartsWith("*") && !line.StartsWith("•") && bullets.Count > 0 && (raw.StartsWith(" ") || raw.StartsWith("\t")))
            {
                bullets[bullets.Count - 1] = bullets[bullets.Count - 1] + " " + line;        // goes with the line above
                continue;
            }
            // TrimStart drops every leading marker, so "-- x" becomes "x".
            bullets.Add(line.TrimStart('-', '*', '•').Trim());
        }
        return bullets;
    }

    /// <summary>
    /// Only the newest version gets a label. An explicit Label wins, with OutFor added after " · ".
    /// Otherwise the label is "Early access" when the version cannot be had yet.
    /// </summary>
    private static string VersionLabel(PartVersion v, bool newest)
    {
        if (!newest) return "";
        if (!string.IsNullOrEmpty(v.Label)) return v.Label + (string.IsNullOrEmpty(v.OutFor) ? "" : " · " + v.OutFor);
        return v.CanHave ? "" : "Early access" + (string.IsNullOrEmpty(v.OutFor) ? "" : " · " + v.OutFor);
    }

    private static StackPanel VersionNotes(PartVersion v, PartVersion? have, bool head, bool newest)
    {
        var col = new StackPanel();
        if (head)
        {
            var top = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            top.Inlines.Add(new Run("v" + v.Version) { FontWeight = FontWeights.Bold, Foreground = Text });
            if (v.DateText.Length > 0) top.Inlines.Add(new Run("  " + v.DateText) { Foreground = Muted });
            var label = VersionLabel(v, newest);
            if (label.Length > 0) top.Inlines.Add(new Run("  " + label) { Foreground = OrangeText, FontWeight = FontWeights.SemiBold });
            // This compares the shown version with the one found installed, so exactly that
            // version is marked as being on the PC.
            if (v == have) top.Inlines.Add(new Run(T.S("  · op je pc", "  · on your PC")) { Foreground = Green });
            col.Children.Add(top);
        }
        foreach (var line in Points(v))
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = "•", Foreground = Muted, FontSize = 13 });
            var body = new TextBlock { Text = line, Foreground = Soft, FontSize = 13, LineHeight = 19, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            col.Children.Add(row);
        }
        return col;
    }

    // The update notes that fold open under a row.
    private static Border LogBox(List<PartVersion> versions, PartVersion? have, PartVersion newest)
    {
        var col = new StackPanel();
        foreach (var v in versions)
        {
            var block = VersionNotes(v, have, true, v == newest);
            // Every block after the first gets a thin line above it. The first version stays flush
            // with the top of the box.
            if (col.Children.Count > 0)
                block = new StackPanel { Children = { new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 8, 0, 8) }, block } };
            col.Children.Add(block);
        }
        var box = new Border { Background = LogBg, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(28, 0, 0, 10), Child = col };
        FadeIn(box, 0, -8, 0, .3);
        return box;
    }

    // One-click download of a stadium on a sfeer row.
    private Button DownloadButton(Part p, bool can, double size)
    {
        var b = new Button
        {
            Style = (Style)FindResource("Primary"),
            ToolTip = T.S("Downloaden, ", "Download, ") + Size(p.Target?.File?.Size ?? 0),
            Height = size,
            MinWidth = size,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 13,
            FontStyle = FontStyles.Normal,
            FontWeight = FontWeights.Bold,
            FontFamily = FontFamily,
            IsEnabled = can,
            VerticalAlignment = VerticalAlignment.Center,
            Content = Glyphs("\uE896", 14, Dark),
        };
        // A part still in the queue gets its button shown as queued again. Otherwise a rebuild
        // would lose that state.
        if (queue.Exists(s => s.Part.Id == p.Id)) LookQueued(b);
        // The button is disabled at once so a second click cannot queue the part twice.
        // EnqueueAndRun gets the callback that enables it again.
        b.Click += (_, _) => { b.IsEnabled = false; EnqueueAndRun(p, () => b.IsEnabled = true); };
        // Each build overwrites the entry, so partButtons holds the newest button for a part.
        partButtons[p.Id] = b;
        return b;
    }

    private (string label, string? logo) LeagueOf(string? league)
    {
        // An empty league goes under "Other stadiums" with no logo.
        if (string.IsNullOrEmpty(league)) return (T.S("Overige stadions", "Other stadiums"), null);
        // A league string matches a group by id or by its Dutch title, ignoring case. A missing
        // catalog gives no match.
        var g = catalog?.Groups.FirstOrDefault(x => string.Equals(x.Id, league, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.TitleNl, league, StringComparison.OrdinalIgnoreCase));
        if (g != null) return (g.Title, GroupArt(g).Item2);
        // Unmatched leagues fall back to the raw name with no logo, except eredivisie, which gets
        // a fixed title and logo file.
        return string.Equals(league, "eredivisie", StringComparison.OrdinalIgnoreCase)
            ? ("Eredivisie", "eredivisie_logo.png") : (league, null);
    }
}
