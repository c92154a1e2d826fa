/*
 * Builds the WPF visuals for the part catalog and the recent-updates list. PartCard works out each
 * part's state from its published versions, the installed version and the member's choices, then
 * layers a picture, shading and a content grid into one rounded card. The card also gets a status
 * pill or switch, a version row and any update, download or locked footer, plus a version-history
 * detail column when the card is open. Clicking a closed card or the close button sets openPart
 * and calls Render, and the download buttons add entries to queue and register themselves in
 * partButtons. RenderUpdates fills UpdatesList with the first four UpdateRow entries and fades
 * them in only until the first non-empty fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Builds one card for a part; isOpen adds a second detail column, and groupOn false
        /// disables the switch and download button and dims the whole card to 0.55. The booleans
        /// below decide which pill, chips and buttons appear, and several are mutually exclusive by
        /// construction.
        /// </summary>
        Border PartCard(Part p, HashSet<string> enabled, bool groupOn, bool isOpen)
        {
            // Without env nothing counts as installed, so green stays false and no history row is
            // marked as the installed one.
            var have = env == null ? null : Catalog.Installed(p, env, enabled);
            var target = p.Target;                                  // the newest version, early access included
            bool coming = p.Versions.Count == 0;                    // nothing published: in development, not downloadable yet
            bool mine = Catalog.Choices.Wanted(p);
            // Locked with no reachable target makes the part locked; locked with a target makes it
            // believe instead, which shows the target version plus an early-access chip for the
            // higher version.
            bool locked = !coming && target == null && p.Locked != null;      // early access, and its tier is above this member
            bool believe = target != null && p.Locked != null;

            var master = target != null && !string.IsNullOrEmpty(target.OutFor);     // a master version for a cutting-edge tier
            string ownFile = OwnFile(p);                            // the group has switched this off for their own file
            // Needs an installed version different from the target, so a part that is not
            // installed at all never gets the update button here.
            bool green = target != null && mine && have != null && have != target && ownFile == null; // behind, and not set aside
            // Paused and green exclude each other, because one needs mine and the other needs
            // !mine, so at most one of the two buttons below writes partButtons.
            bool paused = target != null && p.Optional && !mine;    // in the group, switched off on purpose
            // TakeWhile stops at the installed version, so only the versions listed before it are
            // checked for an obtainable NewCareer one; if the installed version is not in the
            // list, every version is checked.
            bool newCareer = green && p.Versions.TakeWhile(v => v != have).Any(v => v.CanHave && v.NewCareer);
            var pictureFile = PartPicture(p);

            // Layers are added bottom to top: picture, shade, the optional gradient, and last the
            // content grid.
            var img = new Grid { MinHeight = 220 };
            if (pictureFile != null)
                img.Children.Add(new Image { Source = Picture(pictureFile, 0), Stretch = Stretch.UniformToFill,
                    Opacity = coming ? 0.35 : locked ? 0.30 : paused ? 0.55 : 1 });
            img.Children.Add(Shade(0xF7, 0xC7, 0.45, 0x26));   // the fade into the card
            if (isOpen)                                         // the detail takes the right half, with the picture behind the name
                img.Children.Add(new Border
                {
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush(new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0x80, 0x12, 0x14, 0x17), 0),
                        new GradientStop(Color.FromArgb(0xE6, 0x12, 0x14, 0x17), 0.42),
                        new GradientStop(Color.FromArgb(0xF7, 0x12, 0x14, 0x17), 1)
                    }, 0)
                });

            var grid = new Grid();
            // A closed card has one star column; an open card has a fixed 236-pixel left column
            // and a star column for the detail.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = isOpen ? new GridLength(236) : new GridLength(1, GridUnitType.Star) });
            if (isOpen)
                grid.ColumnDefinitions.Add(new ColumnDefinition());

            // LastChildFill is off so the header docks to the top and the text block to the
            // bottom, with free space between them over the picture.
            var left = new DockPanel { Margin = new Thickness(16), LastChildFill = false };
            var top = new DockPanel { LastChildFill = false };
            var iconBox = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(0xBF, 0x12, 0x14, 0x17)),
                Child = PartIcon(p, 20, target != null ? OrangeText : Muted)
            };
            DockPanel.SetDock(iconBox, Dock.Left);
            top.Children.Add(iconBox);
            // Only the first matching case gets the top-right slot, in order: locked, coming, a
            // switch, own file, master early access.
            UIElement right = null;
            if (locked)
                right = Pill("\uE72E", "EARLY ACCESS", Orange, true, 999, 0x99);
            else if (coming)
                right = Pill(null, T.S("BINNENKORT", "COMING SOON"), Text, false, 999, 0x40);
            else if ((p.Toggle || (p.Optional && mine)) && target != null)
            {
                // The switch is shown only when a target exists and the part is a toggle, or is
                // optional and currently wanted; it reflects Wanted and is disabled while the
                // group is off.
                var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = mine, IsEnabled = groupOn, VerticalAlignment = VerticalAlignment.Center };
                var part = p;
                // The click hands the part to Pick.
                sw.Click += (_, __) => Pick(part);
                right = sw;
            }
            else if (ownFile != null)
                right = Pill(null, T.S("EIGEN BESTAND", "OWN FILE"), OrangeText, false, 999, 0x99);
            else if (master)
                right = Pill("\uE785", "EARLY ACCESS", OrangeText, false, 999, 0x99);
            if (right != null)
            {
                DockPanel.SetDock(right, Dock.Right);
                top.Children.Add(right);
            }
            DockPanel.SetDock(top, Dock.Top);
            left.Children.Add(top);

            var bottom = new StackPanel();
            bottom.Children.Add(new TextBlock { Text = p.Title, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(p.About))
                bottom.Children.Add(new TextBlock { Text = p.About, FontSize = 13, LineHeight = 19, Foreground = Info, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (target != null && !paused)          // paused shows below, as an offer; a second version here repeats it
            {
                var ver = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // A check glyph marks the version chip when the installed version is the target
                // itself.
                bool isHave = have == target;
                if (ownFile != null)                // versions are no use against their own file, so the chip says so and what the version is
                {
                    ver.Orientation = Orientation.Vertical;
                    var setAside = Pill("\uE73E", ownFile, OrangeText, false, 6, 0x99);
                    setAside.HorizontalAlignment = HorizontalAlignment.Left;
                    ver.Children.Add(setAside);
                    ver.Children.Add(new TextBlock { Text = T.S("jouw eigen bestand, in plaats van v", "your own file, instead of v") + target.Version, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                }
                else ver.Children.Add(Pill(isHave ? "\uE73E" : null, "v" + target.Version, Text, false, 6, 0x99));
                if (ownFile == null && target.DateText.Length > 0)   // next to it, not over it, and not once they have their own file
                    ver.Children.Add(new TextBlock { Text = target.DateText, FontSize = 12, Foreground = Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                if (ownFile == null && target.IsTest)
                {
                    var test = Pill("\uE99A", T.S("Testbuild", "Test build"), TestText, false, 6, 0x99);
                    test.Margin = new Thickness(8, 0, 0, 0);
                    // Lists the titles of tests whose CoVersion equals the target version, joined
                    // by commas; with no match the tooltip is empty.
                    test.ToolTip = string.Join(", ", catalog.Tests.Where(t => t.CoVersion == target.Version).Select(t => t.Title));
                    ver.Children.Add(test);
                }
                if (believe)                            // early access, for a tier they do not have
                {
                    var early = Pill("\uE72E", "v" + p.Locked.Version, OrangeText, false, 6, 0x99);
                    early.Margin = new Thickness(8, 0, 0, 0);
                    // The opening date is appended only when OpensText is set.
                    early.ToolTip = T.S("Early access", "Early access") + (p.Locked.OpensText != null ? T.S(", gratis vanaf ", ", free from ") + p.Locked.OpensText : "");
                    ver.Children.Add(early);
                }
                bottom.Children.Add(ver);
            }
            // The update button for an installed part that is behind its target.
            if (green)
            {
                var btn = new Button
                {
                    Style = (Style)FindResource("Ghost"), Height = 40, Margin = new Thickness(0, 12, 0, 0),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0x7A, 0x1A)),
                    Background = new SolidColorBrush(Color.FromArgb(0xBF, 0x12, 0x14, 0x17)),
                    Content = new StackPanel {
                        Orientation = Orientation.Horizontal,
                        Children = { Glyphs("\uE895", 13, Text), new TextBlock { Text = T.S("  Bijwerken naar v", "  Update to v") + target.Version } } }
                };
                // When a non-test queue entry for this part already exists, the new button starts
                // in its queued look, so a rebuilt card keeps showing it.
                if (queue.Exists(q => q.part.Id == p.Id && !q.test)) LookQueued(btn);
                // Each click adds a non-test entry for this part to the queue.
                btn.Click += (_, __) => queue.Add((p, false));
                // Registered by part id; a later card for the same id replaces the earlier button.
                partButtons[p.Id] = btn;
                bottom.Children.Add(btn);
            }
            if (newCareer)
                bottom.Children.Add(new StackPanel {
                    Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
                    Children = { Glyphs("\uE7BA", 12, Red), new TextBlock { Text = T.S("  Vraagt een nieuwe carrière", "  Needs a new career"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Red } } });
            // The download offer for an optional part switched off; the label shows the file size,
            // and a missing file counts as 0, which Size shows as "< 1 MB".
            if (paused)
            {
                var btn = new Button
                {
                    Style = (Style)FindResource("Primary"), Height = 40, FontSize = 14, FontStyle = FontStyles.Normal, FontWeight = FontWeights.Bold, Padding = new Thickness(12,0,12,0), FontFamily = FontFamily, Margin = new Thickness(0, 12, 0, 0), IsEnabled = groupOn,
                    Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { Glyphs("\uE896", 13, Dark), new TextBlock { Text = T.S("  Downloaden · ", "  Download · ") + Size(target.File?.Size ?? 0) } } }
                };
                if (queue.Exists(q => q.part.Id == p.Id && !q.test)) LookQueued(btn);
                btn.Click += (_, __) => queue.Add((p, false));
                partButtons[p.Id] = btn;
                bottom.Children.Add(btn);
            }
            // The locked footer shows the date it opens for free, or that the member's tier does
            // not reach it yet.
            if (locked)
                bottom.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0xEE, 0xF0, 0xF2)), BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 10, 0, 0), Margin = new Thickness(0, 12, 0, 0),
                    Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { Glyphs("\uE787", 13, Text), new TextBlock {
                        Text = p.Locked.OpensText != null ? T.S("  Gratis vanaf ", "  Free from ") + p.Locked.OpensText : T.S("  Nog niet voor jouw tier", "  Not for your tier yet"), FontSize = 13, FontWeight = FontWeights.SemiBold } } }
                });
            DockPanel.SetDock(bottom, Dock.Bottom);
            left.Children.Add(bottom);
            grid.Children.Add(left);

            if (isOpen)
            {
                var detail = new StackPanel { Margin = new Thickness(4, 18, 18, 18) };
                var headRow = new DockPanel();
                var closeCard = new Button { Style = (Style)FindResource("Caption"), Width = 28, Height = 28, Content = "\uE711" };
                // Clearing openPart and calling Render closes the detail.
                closeCard.Click += (_, __) => { openPart = null; Render(); };
                DockPanel.SetDock(closeCard, Dock.Right);
                headRow.Children.Add(closeCard);
                // The header reads STATUS for a part with nothing published and VERSIONS
                // otherwise.
                headRow.Children.Add(new TextBlock { Text = coming ? T.S("STATUS", "STATUS") : T.S("VERSIES", "VERSIONS"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
                detail.Children.Add(headRow);

                if (p.Locked != null)       // why one member can download what another cannot
                {
                    var need = p.Locked;
                    // Only paid tiers, with Cents above zero, are considered.
                    var tiers = catalog.Tiers.Where(x => x.Cents > 0).ToList();
                    // The tier whose title matches the version's OutFor, ignoring case.
                    var want = tiers.FirstOrDefault(x => string.Equals(x.Title, need.OutFor, StringComparison.OrdinalIgnoreCase));
                    // That tier plus every tier costing at least as much. Example: tiers of 300,
                    // 500 and 1000 cents with OutFor naming the 500 one give the 500 and 1000
                    // tiers.
                    var inReach = want == null ? new List<Tier>() : tiers.Where(x => x.Cents >= want.Cents).ToList();
                    // With no match the text stays empty and its line is skipped; with one tier it
                    // reads "Only for …", with several "For … and …".
                    string theirTier = inReach.Count == 0 ? "" :
                        inReach.Count == 1 ? T.S("Alleen voor " + inReach[0].Title + " (" + inReach[0].Price + ")", "Only for " + inReach[0].Title + " (" + inReach[0].Price + ")") :
                        T.S("Voor ", "For ") + string.Join(T.S(" en ", " and "), inReach.Select(x => x.Title + " (" + x.Price + ")"));
                    var box = new StackPanel();
                    box.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { Glyphs("\uE785", 13, OrangeText), new TextBlock { Text = "  v" + need.Version + " · Early access" + (string.IsNullOrEmpty(need.OutFor) ? "" : " · " + need.OutFor), FontSize = 14, FontWeight = FontWeights.Bold } } });
                    if (need.FirstPoint.Length > 0)
                        box.Children.Add(new TextBlock { Text = need.FirstPoint, FontSize = 13, Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
                    if (theirTier.Length > 0)
                        box.Children.Add(new TextBlock { Text = theirTier, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    box.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children = { Glyphs("\uE787", 12, OrangeText), new TextBlock { Text = "  " + (need.OpensText != null ? T.S("Gratis vanaf ", "Free from ") + need.OpensText : T.S("Nog niet voor jouw tier", "Not for your tier yet")), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = OrangeText } } });
                    detail.Children.Add(new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0x73, 0xFF, 0x7A, 0x1A)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0x7A, 0x1A)), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0),
                        Child = box
                    });
                    // The membership button appears only when OutFor matched a paid tier.
                    if (want != null)
                    {
                        if (catalog.Member?.Access != "creator")    // the creator is not a member, so there is nothing to offer them
                        {
                            var go = new Button { Style = (Style)FindResource("Primary"), Height = 42, FontSize = 14, FontStyle = FontStyles.Normal, FontWeight = FontWeights.Bold, FontFamily = FontFamily,
                                Padding = new Thickness(14,0,14,0),
                                Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                                Content = catalog.Member?.Access == "paid" ? T.S("Upgrade naar " + inReach.Last().Title + " · " + inReach.Last().Price, "Upgrade to " + inReach.Last().Title + " · " + inReach.Last().Price) : T.S("Nu al spelen met " + want.Title + " · " + want.Price, "Play now with " + want.Title + " · " + want.Price) };
                            // Opens the membership page through Backend.Open.
                            go.Click += (_, __) => Backend.Open("https://www.patreon.com/examplecreator/membership");
                            detail.Children.Add(go);
                        }
                    }
                }

                var hist = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Background = Brushes.Transparent };  // on the wheel's path so a smooth scroll finds the row under it
                // When an update is waiting, a row for the target is put at the top, marked as
                // ready now.
                if (green)
                    hist.Children.Add(HistoryRow("v" + target.Version, T.S("Klaar om te downloaden", "Ready to download"), T.S("nu", "now"), OrangeText));
                // Only obtainable versions are listed; the installed one is coloured green.
                foreach (var v in p.Versions.Where(v => v.CanHave))
                    hist.Children.Add(HistoryRow("v" + v.Version, v.FirstPoint.Length > 0 ? v.FirstPoint : T.S("Eerste versie", "First version"), v.DateText, v == have ? Green : Text));
                // The history scrolls once it passes 236 pixels, with right padding so rows clear
                // the scroll bar.
                var histScroll = new ScrollViewer { Content = hist, MaxHeight = 236, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0), Background = Brushes.Transparent };
                SmoothScroll.Attach(histScroll);
                detail.Children.Add(histScroll);
                // A part with nothing published gets an in-development note under its empty
                // history.
                if (coming)
                    detail.Children.Add(new TextBlock { Text = T.S("In ontwikkeling. Sneak peeks verschijnen eerst op Discord.", "In development. Sneak peeks show on Discord first."), FontSize = 13, Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

                Grid.SetColumn(detail, 1);
                grid.Children.Add(detail);
                if (openPart?.Id != shownOpen)     // on a fresh open only, so activating it does not start it again
                    FadeIn(detail, 16, 0, 0.25, 0.45, true);
            }

            // The content grid goes on top of the picture and shading layers.
            img.Children.Add(grid);
            // Clipped at radius 13, one less than the border's 14, so the picture fits inside the
            // 1-pixel border.
            RoundClip(img, 13);
            var card = new Border
            {
                Child = img, CornerRadius = new CornerRadius(14), Background = Panel,
                BorderBrush = isOpen ? Orange : (locked || believe) ? new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0x7A, 0x1A)) : Line,
                BorderThickness = new Thickness(1), Opacity = groupOn ? 1 : 0.55,
                Cursor = isOpen ? null : System.Windows.Input.Cursors.Hand
            };
            // Only a closed card opens on click; an open card has no handler and no hand cursor.
            if (!isOpen)
            {
                var me = p;
                card.MouseLeftButtonUp += (_, __) => { openPart = me; Render(); };
            }
            return card;
        }

        /// <summary>
        /// The clip is rebuilt on every size change so the rounded rectangle follows the element;
        /// before the first layout there is no clip.
        /// </summary>
        static void RoundClip(FrameworkElement el, double r) => el.SizeChanged += (_, e) =>
            el.Clip = new RectangleGeometry(new Rect(e.NewSize), r, r);

        /// <summary>
        /// One history line: the version in bold in the given colour, then the text, and a muted
        /// date only when one is given.
        /// </summary>
        static Grid HistoryRow(string v, string text, string date, Brush color)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The Auto column has a 44-pixel minimum so short version numbers still line up the
            // text column.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 44 });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(new TextBlock { Text = v, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = color, Margin = new Thickness(0, 0, 8, 0) });
            var what = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Soft };
            what.Inlines.Add(new Run(text));
            if (!string.IsNullOrEmpty(date)) what.Inlines.Add(new Run(" · " + date) { Foreground = Muted });
            Grid.SetColumn(what, 1);
            g.Children.Add(what);
            return g;
        }

        /// <summary>
        /// Sizes of 1 MiB or more are shown as whole MB rounded by the "0" format, so 2.6 MiB gives
        /// "3 MB"; anything smaller, including 0, gives "&lt; 1 MB".
        /// </summary>
        static string Size(long b) => b >= 1048576 ? (b / 1048576.0).ToString("0") + " MB" : "< 1 MB";

        /// <summary>
        /// A hot chip gets the orange accent; otherwise Label receives null.
        /// </summary>
        static Border Chip(string text, bool hot) => Label(text, hot ? Orange : null);

        /// <summary>
        /// One row of the updates list: the upper-cased date in a fixed 90-pixel column, and chips,
        /// summary and notes in the rest.
        /// </summary>
        UIElement UpdateRow((Part p, PartVersion v) u)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(new TextBlock { Text = u.v.DateText.ToUpperInvariant(), Foreground = Muted, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            var b = new StackPanel();
            var chips = new WrapPanel();
            // Obtainable versions show their type text; others show early access with their tier.
            // Only an obtainable version of type "new" gets the hot chip.
            chips.Children.Add(Chip(u.v.CanHave ? u.v.TypeText : "Early access" + (string.IsNullOrEmpty(u.v.OutFor) ? "" : " · " + u.v.OutFor), u.v.Type == "new" && u.v.CanHave));
            chips.Children.Add(new TextBlock { Text = u.p.Title + " · v" + u.v.Version, Foreground = Muted, FontSize = 13, Margin = new Thickness(8, 1, 0, 0) });
            b.Children.Add(chips);
            b.Children.Add(new TextBlock { Text = u.v.FirstPoint, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (u.v.NewCareer) b.Children.Add(new TextBlock { Text = T.S("Vraagt een nieuwe carrière", "Needs a new career"), Foreground = Red, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            // The free-from line appears only for a version the member cannot have yet and that
            // has an opening date.
            if (!u.v.CanHave && u.v.OpensText != null) b.Children.Add(new TextBlock { Text = T.S("Gratis vanaf ", "Free from ") + u.v.OpensText, Foreground = OrangeText, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(b, 1);
            g.Children.Add(b);
            return new Border { Child = g, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 14) };
        }

        /// <summary>
        /// Rebuilds the updates list from scratch on each call.
        /// </summary>
        void RenderUpdates()
        {
            UpdatesList.Children.Clear();
            // A null catalog gives an empty list; otherwise the first four entries of Updates are
            // taken in the order it returns them.
            var shown = catalog?.Updates().Take(4).ToList() ?? new List<(Part, PartVersion)>();
            foreach (var u in shown)
            {
                var row = UpdateRow(u);
                UpdatesList.Children.Add(row);
                // Staggered by position, counted after the row is added: the first row starts at
                // 0.34 s and the second at 0.38 s. This happens only until a non-empty fill sets
                // updatesShown.
                if (!updatesShown)
                    FadeIn(row, 0, 8, 0.30 + UpdatesList.Children.Count * 0.04, 0.35, true);
            }
            if (shown.Count > 0) updatesShown = true;
            // An empty list gets a short "no updates yet" line in place of rows.
            if (shown.Count == 0)
                UpdatesList.Children.Add(new TextBlock { Text = T.S("Nog geen updates.", "No updates yet."), Foreground = Muted });
            // The all-updates button shows only when Updates has more entries than the four or
            // fewer shown.
            AllUpdatesBtn.Visibility = (catalog?.Updates().Count() ?? 0) > shown.Count ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
