/*
 * Builds the launcher's add-on cards and its short list of latest releases. PartCard reads a
 * part's installed version, its target, its gated version and the user's choice, and derives state
 * flags from them. Those flags pick at most one header chip, a status line, an update or download
 * button, a lock footer and, on an open card, a second column with the tier note, an upgrade offer
 * and the version history. Update and download buttons are stored in partButtons under the part
 * id, start in the queued look when the part is already in queue, and call QueueSet on click.
 * RenderUpdates rebuilds UpdatesList from the first four catalog updates, fades rows in only until
 * a non-empty list has been shown once, and shows the all-updates button when more updates exist.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using DCrypt = System.Security.Cryptography.DataProtectionScope;
using ProtectedData = System.Security.Cryptography.ProtectedData;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using WinKey = System.Windows.Input.Key;

namespace IxdeTor {
public partial class ZendetiaWindow {
  // ---------- parts UI ----------
  Border PartCard(Part p, HashSet<string> enabled, bool groupOn, bool isOpen) {
    // With no env, have is null, so update stays false and no history row gets the green installed
    // colour.
    var have = env != null ? Catalog.Installed(p, env, enabled) : null;
    var target = p.Target;
    bool comingSoon = p.Versions.Count == 0;
    bool wanted = Catalog.Choices.Wanted(p);
    // locked means the part has versions but no target, while a gated version exists. fresh needs
    // a target, so a card is never both locked and fresh.
    bool locked = !comingSoon && target == null && p.Locked != null;
    bool fresh = target != null && p.Locked != null;   // new version, but gated
    // early marks a target that itself carries a tier name in OutFor, so the version the user
    // takes is an early release.
    bool early = target != null && !string.IsNullOrEmpty(target.OutFor);
    string own = OwnFile(p);
    // update needs all of these: a target, the part is wanted, something is installed, the
    // installed version is not the target, and no own file stands in its place.
    bool update = target != null && wanted && have != null && have != target && own == null;
    // settled is an optional part the user has not chosen. Its card drops the status line and
    // offers a Download button instead.
    bool settled = target != null && p.Optional && !wanted;
    // Only obtainable versions count, walked in list order up to the installed one, which is left
    // out. With [A ok, B ok and NewCareer, C installed] the result is true. With [A gated, B ok
    // and NewCareer, C installed] it is true as well, and with [A ok, B installed and NewCareer]
    // it is false.
    bool needsCareer = update && p.Versions.Where(x => x.CanHave).TakeWhile(x => x != have).Any(x => x.NewCareer);

    string pic = PartPicture(p);
    var media = new Grid { MinHeight = 220 };
    // The picture dims by state, checked in this order: 0.35 for coming soon, 0.30 for locked,
    // 0.55 for settled, otherwise full opacity.
    if (pic != null)
      media.Children.Add(new Image { Source = Picture(pic, 0), Stretch = System.Windows.Media.Stretch.UniformToFill,
        Opacity = comingSoon ? 0.35 : locked ? 0.30 : settled ? 0.55 : 1 });
    media.Children.Add(Shade(247, 199, PeekStars, 38));
    // On an open card, a horizontal gradient darkens the picture towards the right, where the
    // version column sits. Alpha rises from 0x80 to 0xE6 at 42% and to 0xF7 at the edge.
    if (isOpen)
      media.Children.Add(new Border { IsHitTestVisible = false, Background = new LinearGradientBrush(new GradientStopCollection {
        new GradientStop(Color.FromArgb(0x80, 0x12, 0x14, 0x17), 0),
        new GradientStop(Color.FromArgb(0xE6, 0x12, 0x14, 0x17), 0.42),
        new GradientStop(Color.FromArgb(0xF7, 0x12, 0x14, 0x17), 1) }, 0) });

    var grid = new Grid();
    // A closed card has one star column. An open card fixes the left column at 236 and adds a
    // second column for the version list.
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = isOpen ? new GridLength(236) : new GridLength(1, GridUnitType.Star) });
    if (isOpen) grid.ColumnDefinitions.Add(new ColumnDefinition());

    var stack = new DockPanel { Margin = new Thickness(16), LastChildFill = false };
    // Top row: the icon on the left, the chip on the right.
    var head = new DockPanel { LastChildFill = false };
    var iconChip = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(10),
      Background = new SolidColorBrush(Color.FromArgb(0xBF, 0x12, 0x14, 0x17)), Child = PartIcon(p, 20, target != null ? OrangeText : Muted) };
    DockPanel.SetDock(iconChip, Dock.Left);
    head.Children.Add(iconChip);

    // One chip at most.
    UIElement chip = null;
    // The chip chain runs in priority order: locked, coming soon, switch, own file, early. The
    // first match wins.
    if (locked) chip = Pill("\uE72E", "EARLY ACCESS", Orange, true, 999, 0x99);
    else if (comingSoon) chip = Pill(null, T.S("BINNENKORT", "COMING SOON"), Text, false, 999, 0x40);
    else if ((p.Toggle || (p.Optional && wanted)) && target != null) {
      var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = wanted, IsEnabled = groupOn, VerticalAlignment = System.Windows.VerticalAlignment.Center };
      var part = p;
      // A click saves the new choice and refreshes the detail view only when that same part is
      // shown there.
      sw.Click += (s, e) => {
        StorePartChoice(part, sw.IsChecked == true);
        if (detailPart == part) FillDetail(part);
      };
      chip = sw;
    }
    else if (own != null) chip = Pill(null, T.S("EIGEN BESTAND", "OWN FILE"), OrangeText, false, 999, 0x99);
    else if (early)       chip = Pill("\uE785", "EARLY ACCESS", OrangeText, false, 999, 0x99);

    // The head docks to the top and the inner block to the bottom. LastChildFill is false, so the
    // space between them stays empty over the picture.
    if (chip != null) { DockPanel.SetDock(chip, Dock.Right); head.Children.Add(chip); }
    DockPanel.SetDock(head, Dock.Top);
    stack.Children.Add(head);

    var inner = new StackPanel();
    inner.Children.Add(new TextBlock { Text = p.Title, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
    if (!string.IsNullOrEmpty(p.About)) inner.Children.Add(new TextBlock { Text = p.About, FontSize = 13, LineHeight = 19, Foreground = Info, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
    // The status line: the version, its date, a test-build pill and a pill for a gated newer version.
    if (target != null && !settled) {
      var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
      // With an own file, the line turns vertical so the file crumb and the replaced-version note
      // stack instead of sitting side by side.
      if (own != null) {
        // A breadcrumb on its own line beneath, with the target version it replaces.
        line.Orientation = System.Windows.Controls.Orientation.Vertical;
        var crumb = Pill("\uE73E", own, OrangeText, false, 6, 0x99);
        crumb.HorizontalAlignment = HorizontalAlignment.Left;
        line.Children.Add(crumb);
        line.Children.Add(new TextBlock { Text = T.S("jouw eigen bestand, in plaats van v", "your own file, instead of v") + target.Version, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
      } else {
        // current is true when the installed version is the target, and it adds a leading glyph to
        // the version pill.
        bool current = have == target;
        line.Children.Add(Pill(current ? "\uE73E" : null, "v" + target.Version, Text, false, 6, 0x99));
      }
      // The date and the test-build pill are shown only when no own file replaces the target.
      if (own == null && target.DateText.Length > 0) line.Children.Add(new TextBlock { Text = target.DateText, FontSize = 12, Foreground = Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
      if (own == null && target.IsTest) {   // the tooltip names the test builds this part belongs to
        var tb = Pill("\uE966", T.S("Testbuild", "Test build"), TestText, false, 6, 0x99);
        tb.Margin = new Thickness(8, 0, 0, 0);
        // The tooltip joins, with commas, the titles of every catalog test for which TestOf holds
        // for this part.
        tb.ToolTip = string.Join(", ", catalog.Tests.Where(t => Catalog.TestOf(t, p)).Select(t => t.Title));
        line.Children.Add(tb);
      }
      if (fresh) {                                                    // a newer version, but it releases for a higher tier
        var fp = Pill("\uE72E", "v" + p.Locked.Version, OrangeText, false, 6, 0x99);
        fp.Margin = new Thickness(8, 0, 0, 0);
        // The tooltip reads "Early access", followed by ", free from" and the date when the gated
        // version has an OpensText.
        fp.ToolTip = T.S("Early access", "Early access") + (p.Locked.OpensText != null ? T.S(", gratis vanaf ", ", free from ") + p.Locked.OpensText : "");
        line.Children.Add(fp);
      }
      inner.Children.Add(line);
    }
    if (update) {
      var upd = new Button { Style = (Style)FindResource("Ghost"), Height = 40, Margin = new Thickness(0, 12, 0, 0),
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0x7A, 0x1A)),
        Background = new SolidColorBrush(Color.FromArgb(0xBF, 0x12, 0x14, 0x17)),
        Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
          Children = { Glyphs("\uE895", 13, Text), new TextBlock { Text = T.S("  Bijwerken naar v", "  Update to v") + target.Version } } } };
      var part = p;
      // The button is registered under the part id and replaces any button stored earlier for that
      // part.
      if (queue.Exists(q => q.Item1.Id == p.Id)) LookQueued(upd);
      upd.Click += (s, e) => QueueSet(part);
      partButtons[p.Id] = upd;
      inner.Children.Add(upd);
    }
    if (needsCareer) inner.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
      Children = { Glyphs("\uE7BA", 12, Red), new TextBlock { Text = T.S("  Vraagt een nieuwe carrière", "  Needs a new career"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Red } } });
    // A null file gives a size of 0, which Size shows as "< 1 MB". The button is disabled while
    // the group is off.
    if (settled) {
      var btn = new Button { Style = (Style)FindResource("Primary"), Height = 40, FontSize = 14, FontStyle = FontStyles.Normal, FontWeight = FontWeights.Bold, Padding = new Thickness(12, 0, 12, 0), FontFamily = FontFamily, Margin = new Thickness(0, 12, 0, 0), IsEnabled = groupOn,
        Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
          Children = { Glyphs("\uE896", 13, Dark), new TextBlock { Text = T.S("  Downloaden · ", "  Download · ") + Size(target.File?.Size ?? 0) } } } };
      var part = p;
      if (queue.Exists(q => q.Item1.Id == p.Id)) LookQueued(btn);
      btn.Click += (s, e) => QueueSet(part);
      partButtons[p.Id] = btn;
      inner.Children.Add(btn);
    }
    // The locked footer shows the free-from date when one is known, and otherwise says the part is
    // not yet for the user's tier.
    if (locked)
      inner.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0xEE, 0xF0, 0xF2)), BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(0, 10, 0, 0), Margin = new Thickness(0, 12, 0, 0),
        Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
          Children = { Glyphs("\uE787", 13, Text), new TextBlock { Text = p.Locked.OpensText != null ? T.S("  Gratis vanaf ", "  Free from ") + p.Locked.OpensText : T.S("  Nog niet voor jouw tier", "  Not for your tier yet"),
            FontSize = 13, FontWeight = FontWeights.SemiBold } } } });

    DockPanel.SetDock(inner, Dock.Bottom);
    stack.Children.Add(inner);
    grid.Children.Add(stack);

    if (isOpen) {
      var list = new StackPanel { Margin = new Thickness(4, 18, 18, 18) };
      var top = new DockPanel();
      var back = new Button { Style = (Style)FindResource("Caption"), Width = 28, Height = 28, Content = "\uE711" };
      back.Click += (s, e) => ClosePart(instant: false);
      DockPanel.SetDock(back, Dock.Right);
      top.Children.Add(back);
      top.Children.Add(new TextBlock { Text = comingSoon ? T.S("STATUS", "STATUS") : T.S("VERSIES", "VERSIONS"), FontSize = 11, FontWeight = FontWeights.Bold,
        Foreground = Muted, VerticalAlignment = System.Windows.VerticalAlignment.Center });
      list.Children.Add(top);
      if (p.Locked != null) {
        // order keeps only the paid tiers (Cents > 0) in catalog order. need is the first tier
        // whose title matches Locked.OutFor, ignoring case. above holds every paid tier priced at
        // or above need. Example: tiers A 300, B 500, C 1000 with OutFor "b" give need B and above
        // [B, C], so the note reads "For B (…) and C (…)". With no match, the note is empty and no
        // upgrade button appears.
        var order = catalog.Tiers.Where(x => x.Cents > 0).ToList();
        var need = order.FirstOrDefault(x => string.Equals(x.Title, p.Locked.OutFor, StringComparison.OrdinalIgnoreCase));
        var above = need == null ? new List<Tier>() : order.Where(x => x.Cents >= need.Cents).ToList();
        // Every tier that releases the part is named, with its price.
        string note = above.Count == 0 ? "" :
          above.Count == 1 ? T.S("Alleen voor " + above[0].Title + " (" + above[0].Price + ")", "Only for " + above[0].Title + " (" + above[0].Price + ")") :
          T.S("Voor ", "For ") + string.Join(T.S(" en ", " and "), above.Select(x => x.Title + " (" + x.Price + ")"));
        var lockBox = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(0x73, 0xFF, 0x7A, 0x1A)), BorderThickness = new Thickness(1),
          CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0x7A, 0x1A)),
          Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0) };
        var ls = new StackPanel();
        ls.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
          Children = { Glyphs("\uE785", 13, OrangeText), new TextBlock { Text = "  v" + p.Locked.Version + " · Early access" + (string.IsNullOrEmpty(p.Locked.OutFor) ? "" : " · " + p.Locked.OutFor), FontSize = 14, FontWeight = FontWeights.Bold } } });
        if (p.Locked.FirstPoint.Length > 0) ls.Children.Add(new TextBlock { Text = p.Locked.FirstPoint, FontSize = 13, Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        if (note.Length > 0) ls.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        ls.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0),
          Children = { Glyphs("\uE787", 12, OrangeText), new TextBlock { Text = "  " + (p.Locked.OpensText != null ? T.S("Gratis vanaf ", "Free from ") + p.Locked.OpensText : T.S("Nog niet voor jouw tier", "Not for your tier yet")), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = OrangeText } } });
        lockBox.Child = ls;
        list.Children.Add(lockBox);
        // A creator has nothing left to buy; everyone else gets an upgrade button.
        if (need != null && catalog.Member?.Access != "creator") {
          var upgrade = new Button { Style = (Style)FindResource("Primary"), Height = 42, FontSize = 14, FontStyle = FontStyles.Normal, FontWeight = FontWeights.Bold, FontFamily = FontFamily,
            Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Content = catalog.Member?.Access == "paid" ? T.S("Upgrade naar " + above.Last().Title + " · " + above.Last().Price,
                                                             "Upgrade to " + above.Last().Title + " · " + above.Last().Price) :
                                                          T.S("Nu al spelen met " + need.Title + " · " + need.Price,
                                                              "Play now with " + need.Title + " · " + need.Price) };
          upgrade.Click += (s, e) => Backend.Open("https://www.patreon.com/examplecreator/membership");
          list.Children.Add(upgrade);
        }
      }
      var entries = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Background = Brushes.Transparent };
      // When an update is pending, a ready-to-download row for the target heads the list. Each
      // obtainable version follows in list order, and the installed one is drawn in green.
      if (update) entries.Children.Add(HistoryRow("v" + target.Version, T.S("Klaar om te downloaden", "Ready to download"), T.S("nu", "now"), OrangeText));
      foreach (var x in p.Versions.Where(v => v.CanHave)) entries.Children.Add(HistoryRow("v" + x.Version, x.FirstPoint.Length > 0 ? x.FirstPoint : T.S("Eerste versie", "First version"), x.DateText, x == have ? Green : Text));
      // The history scrolls once it grows past 236.
      var scroll = new ScrollViewer { Content = entries, MaxHeight = 236, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0), Background = Brushes.Transparent };
      SmoothScroll.Attach(scroll);
      list.Children.Add(scroll);
      if (comingSoon) list.Children.Add(new TextBlock { Text = T.S("In ontwikkeling. Sneak peeks verschijnen eerst op Discord.", "In development. Sneak peeks show on Discord first."), FontSize = 13, Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
      Grid.SetColumn(list, 1);
      grid.Children.Add(list);
      // Only a fresh open fades, not every rebuild of the same open card.
      if (openPart?.Id != shownOpen) FadeIn(list, 16, 0, 0.25, 0.45, true);
    }
    media.Children.Add(grid);
    RoundClip(media, 13);

    // The border is orange when the card is open, semi-transparent orange for locked or fresh
    // cards, and Line otherwise. The whole card drops to 0.55 opacity while its group is off.
    var cardShell = new Border { Child = media, CornerRadius = new CornerRadius(14), Background = Panel,  // the media holds the picture, this mask holds the corners and the border
      BorderBrush = isOpen ? Orange : (locked || fresh) ? new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0x7A, 0x1A)) : Line,
      BorderThickness = new Thickness(1), Opacity = groupOn ? 1 : 0.55, Cursor = isOpen ? null : Cursors.Hand };
    // Only closed cards open on click. An open card closes through the back button in its list
    // column.
    if (!isOpen) { var key = p; cardShell.MouseLeftButtonUp += (s, e) => OpenPart(key); }
    return cardShell;
  }

  static void RoundClip(FrameworkElement el, double r) {
    // The clip is rebuilt on every size change, so the element has no rounded clip until its first
    // layout.
    el.SizeChanged += (s, e) => el.Clip = new RectangleGeometry(new Rect(e.NewSize), r, r);
  }
  static Grid HistoryRow(string v, string text, string date, Brush color) {
    // The version column is at least 44 wide. The body text gets a muted " · date" run only when a
    // date is given.
    var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 44 });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    row.Children.Add(new TextBlock { Text = v, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = color, Margin = new Thickness(0, 0, 8, 0) });
    var body = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Soft };
    body.Inlines.Add(new System.Windows.Documents.Run(text));
    if (!string.IsNullOrEmpty(date)) body.Inlines.Add(new System.Windows.Documents.Run(" · " + date) { Foreground = Muted });
    Grid.SetColumn(body, 1);
    row.Children.Add(body);
    return row;
  }

  /// <summary>
  /// Values below 1 &lt;&lt; 20 (1,048,576 bytes) read "&lt; 1 MB". Larger values are divided by
  /// 1,048,576 and rounded to a whole number, so 5,500,000 bytes gives 5.245 and shows "5 MB".
  /// </summary>
  static string Size(long b) => b < 1 << 20 ? "< 1 MB" : (b / 1_048_576.0).ToString("0") + " MB";
  /// <summary>
  /// A hot chip gets Orange. Otherwise null is passed to Label.
  /// </summary>
  static Border Chip(string text, bool hot) => Label(text, hot ? Orange : null);
  // ---------- TL;DR ----------
  // The most recent releases across the published parts. Early access rides in the same list, and the type
  // tag says what a row is when it is not a release.
  UIElement UpdateRow((Part part, PartVersion v) u) {
    var row = new Grid();
    // A fixed 90-wide column holds the upper-cased date, and the rest holds the tag, title and
    // summary.
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    row.Children.Add(new TextBlock { Text = u.v.DateText.ToUpperInvariant(), Foreground = Muted, FontWeight = FontWeights.SemiBold, FontSize = 13 });
    var right = new StackPanel();
    var meta = new WrapPanel();
    // An obtainable version shows its TypeText, while a gated one shows "Early access" plus its
    // tier when one is set. The tag is orange only for an obtainable version of type "new".
    meta.Children.Add(Chip(u.v.CanHave ? u.v.TypeText : "Early access" + (string.IsNullOrEmpty(u.v.OutFor) ? "" : " · " + u.v.OutFor), u.v.Type == "new" && u.v.CanHave));
    meta.Children.Add(new TextBlock { Text = u.part.Title + " · v" + u.v.Version, Foreground = Muted, FontSize = 13, Margin = new Thickness(8, 1, 0, 0) });
    right.Children.Add(meta);
    right.Children.Add(new TextBlock { Text = u.v.FirstPoint, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
    if (u.v.NewCareer) right.Children.Add(new TextBlock { Text = T.S("Vraagt een nieuwe carrière", "Needs a new career"), Foreground = Red, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
    // The free-from line appears only for gated versions that have an opening date.
    if (!u.v.CanHave && u.v.OpensText != null) right.Children.Add(new TextBlock { Text = T.S("Gratis vanaf ", "Free from ") + u.v.OpensText, Foreground = OrangeText, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
    Grid.SetColumn(right, 1);
    row.Children.Add(right);
    return new Border { Child = row, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 14) };
  }
  void RenderUpdates() {
    UpdatesList.Children.Clear();
    // The list takes at most four updates, and a null catalog gives an empty list.
    var all = catalog?.Updates().Take(4).ToList() ?? new List<(Part, PartVersion)>();
    foreach (var u in all) {
      var row = UpdateRow(u);
      UpdatesList.Children.Add(row);
      // Count already includes the new row, so the delays run 0.34 s, 0.38 s, 0.42 s and so on.
      // Rows fade only until the first non-empty render sets updatesShown.
      if (!updatesShown) FadeIn(row, 0, 8, 0.3 + UpdatesList.Children.Count * 0.04, 0.35, true);
    }
    if (all.Count > 0) updatesShown = true;
    if (all.Count == 0) UpdatesList.Children.Add(new TextBlock { Text = T.S("Nog geen updates.", "No updates yet."), Foreground = Muted });
    // Updates() is enumerated again to count all entries. The button shows only when there are
    // more than the rows rendered.
    AllUpdatesBtn.Visibility = (catalog?.Updates().Count() ?? 0) > all.Count ? Visibility.Visible : Visibility.Collapsed;
  }
}}
