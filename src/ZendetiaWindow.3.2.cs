/*
 * Builds the WPF visuals for a catalog screen: a row of group tiles in a star-sized grid and,
 * below it, a four-column grid of part cards for the selected group. RenderGroups clears and
 * refills both grids on every call. It reuses tiles and cards from the tiles and cards
 * dictionaries when a key string, built from everything that affects their look, is unchanged. It
 * compares the current group and open part with shownGroup and shownOpen, recorded at the end of
 * the previous render, to choose between sliding the columns, fading cards in, or growing a newly
 * opened card. Label, Pill and Shade are small builders for the badges and gradient overlays the
 * tiles use, and clicking an unselected tile selects its group and renders again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Builds an uppercase badge. With a fill brush it has a solid background, dark text and
        /// 4px vertical padding. A null fill gives a transparent badge with a 1px light outline and
        /// only 3px padding, so the outline makes up the missing pixel and both kinds come out the
        /// same height.
        /// </summary>
        static Border Label(string text, Brush fill)
        {
            var t = new TextBlock { Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = fill != null ? Dark : Text };
            return new Border { Child = t, Background = fill ?? Brushes.Transparent, CornerRadius = new CornerRadius(4), Padding = new Thickness(8, fill != null ? 4 : 3, 8, fill != null ? 4 : 3), BorderBrush = fill != null ? null : new SolidColorBrush(Color.FromArgb(102, 238, 240, 242)), BorderThickness = new Thickness(fill == null ? 1 : 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Builds a glyph-and-text chip; the glyph is skipped when empty. Filled chips use color as
        /// the background with dark content. Otherwise the background is a translucent dark fill
        /// and the border takes color's RGB with alpha border (153 of 255 by default), so color
        /// must be a SolidColorBrush in that case because of the cast.
        /// </summary>
        static Border Pill(string glyph, string text, Brush color, bool filled = false, double radius = 999, byte border = 153)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrEmpty(glyph))
            {
                var g = Glyphs(glyph, 10, filled ? Dark : (Brush)color);
                g.Margin = new Thickness(0, 0, 5, 0);
                row.Children.Add(g);
            }
            row.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = filled ? Dark : (Brush)color });
            var pill = new Border
            {
                Child = row, CornerRadius = new CornerRadius(radius), Padding = new Thickness(9, 4, 9, 4),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Background = filled ? color
                    : (Brush)new SolidColorBrush(Color.FromArgb(191, 18, 20, 23)),
                BorderBrush = filled ? null
                    : (Brush)new SolidColorBrush(Color.FromArgb(border, ((SolidColorBrush)color).Color.R, ((SolidColorBrush)color).Color.G, ((SolidColorBrush)color).Color.B)),
                BorderThickness = new Thickness(filled ? 0 : 1),
            };
            // Een pil blijft rond, ook als de grootte verandert; met een kleinere straal
            // houdt hij zijn hoeken.
            if (radius >= 999) pill.SizeChanged += (s, e) => pill.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
            return pill;
        }

        /// <summary>
        /// Builds a vertical gradient overlay in the panel's dark tone; angle 90 runs from offset 0
        /// at the top to 1 at the bottom. For example, Shade(247, 204, 0.30, 26) has alpha 247 at
        /// the bottom, 204 at 70% of the way down and 26 at the top. It ignores hit testing so
        /// clicks still reach the tile beneath.
        /// </summary>
        static Border Shade(byte bottom, byte middle, double at, byte top)
        {
            return new Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(bottom, 18, 20, 23), 1),
                    new GradientStop(Color.FromArgb(middle, 18, 20, 23), 1 - at),
                    new GradientStop(Color.FromArgb(top, 18, 20, 23), 0),
                }, 90),
            };
        }

        void RenderGroups()
        {
            GroupTiles.Children.Clear(); GroupTiles.ColumnDefinitions.Clear();
            PartGrid.Children.Clear(); PartGrid.RowDefinitions.Clear();
            // A null catalog is treated as having no groups, which hides both panels and returns
            // before any state is touched.
            var groups = catalog?.Groups ?? new List<PartGroup>();
            GroupTiles.Visibility = GroupPanel.Visibility = groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (groups.Count == 0) return;
            // Falls back to the first group when nothing is selected or the remembered id is no
            // longer in the catalog.
            if (group == null || groups.All(g => g.Id != group)) group = groups[0].Id;
            var enabled = env != null ? Setup.Enabled(env) : new HashSet<string>();

            // Is er van groep gewisseld, is dit de eerste weergave, of is er een ander
            // onderdeel opengeklapt?
            bool moved = shownGroup != null && shownGroup != group;
            bool first = shownGroup == null;
            // True only when some part is open and it differs from the one shown last time;
            // collapsing back to no open part gives false.
            bool changed = openPart?.Id != shownOpen && openPart != null;

            StopColumns();
            // De gekozen groep krijgt drie keer de breedte van de andere.
            double[] fromWidths = groups.Select(g => stars.TryGetValue(g.Id, out var s) ? s : (g.Id == group ? 3d : 1d)).ToArray();
            double[] toWidths = groups.Select(g => g.Id == group ? 3d : 1d).ToArray();
            for (int col = 0; col < groups.Count; col++)
            {
                var selected = groups[col].Id == group;
                var settling = moved && (selected || groups[col].Id == shownGroup);
                // With motion and a group switch, columns start at the old widths and SlideColumns
                // animates them later. stars is updated to the targets right away, so the next
                // render starts from them.
                GroupTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Motion && moved ? fromWidths[col] : toWidths[col], GridUnitType.Star) });
                stars[groups[col].Id] = toWidths[col];

                // Een tegel die niet verandert, wordt hergebruikt; bij een wissel worden de
                // oude en de nieuwe keuze opnieuw gebouwd.
                var g = groups[col];
                // The key covers selection, the group switch state, the number of parts with
                // versions, title, about text and the current language, so any of these changing
                // forces a rebuild.
                var styleKey = $"{selected}|{Catalog.Choices.GroupOn(g.Id)}|{g.Parts.Count(p => p.Versions.Count > 0)}|{g.Title}|{g.About}|{T.S("nl", "en")}";
                Border card;
                // Settling tiles (the previous and the new selection during a switch) are always
                // rebuilt so GroupTile can play their entrance animations.
                if (!settling && tiles.TryGetValue(g.Id, out var kept) && kept.styleKey == styleKey) card = kept.card;
                else card = GroupTile(g, selected, settling);
                tiles[g.Id] = (styleKey, card);
                // Every tile except the last gets a 12px gap on its right.
                card.Margin = new Thickness(0, 0, col < groups.Count - 1 ? 12 : 0, 0);
                Grid.SetColumn(card, col);
                GroupTiles.Children.Add(card);
            }
            if (Motion && moved) SlideColumns(fromWidths, toWidths);
            else if (moved) { // Zonder beweging: kaarten meteen op de nieuwe grootte.
                for (int i = 0; i < toWidths.Length; i++) GroupTiles.ColumnDefinitions[i].Width = new GridLength(toWidths[i], GridUnitType.Star);
            }

            // De delen van de gekozen groep (de vorige groep blijft niet staan).
            var current = groups.First(g => g.Id == group);
            bool useful = Catalog.Choices.GroupOn(current.Id);
            // active counts parts with a Target, soon counts locked parts without one, and preview
            // counts locked parts that have one.
            var active = current.Parts.Where(p => p.Target != null).ToList();
            int total = current.Parts.Count;
            int soon = current.Parts.Count(p => p.Target == null && p.Locked != null);
            int preview = current.Parts.Count(p => p.Target != null && p.Locked != null);
            bool earlyReleaseAvailable = current.Parts.Any(p => p.Locked != null);

            // Cases are checked in order, so soon wins over preview. Example: 5 parts, 3 with a
            // Target and 1 without a Target but locked gives "3 of 5 parts available · 1 in early
            // access".
            GroupCount.Text = total == 0
                ? T.S("In ontwikkeling", "In development")
                : soon > 0 ? T.S($"{active.Count} van {total} onderdelen beschikbaar · {soon} in early access", $"{active.Count} of {total} parts available · {soon} in early access")
                : preview > 0 ? T.S($"Alles beschikbaar · {preview} {(preview == 1 ? "update" : "updates")} in early access", $"Everything available · {preview} {(preview == 1 ? "update" : "updates")} in early access")
                : current.Parts.All(p => p.Versions.Count == 0) ? T.S("Binnenkort", "Coming soon")
                : active.Count == total ? T.S("Alles beschikbaar", "Everything available")
                : T.S($"{active.Count} van {total} onderdelen beschikbaar", $"{active.Count} of {total} parts available");
            GroupBar.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The fill is the available share of 320px; 3 of 5 available gives 192.
            double barWidthTarget = total == 0 ? 0 : 320.0 * active.Count / total;
            // Passing null removes any earlier animation so the plain Width set below shows. The
            // bar animates only with motion, after the first render and when the width changes,
            // and barWidth remembers the target as the next start point.
            GroupBarFill.BeginAnimation(FrameworkElement.WidthProperty,
                Motion && !first && barWidthTarget != barWidth
                    ? new DoubleAnimation(barWidth, barWidthTarget, TimeSpan.FromSeconds(0.36)) { EasingFunction = InOut }
                    : null);
            GroupBarFill.Width = barWidth = barWidthTarget;
            // catalog cannot be null here because an empty group list returned earlier; the button
            // needs a locked part and a member whose Access is not "creator".
            EarlyBtn.Visibility = earlyReleaseAvailable && catalog.Member != null && catalog.Member.Access != "creator" ? Visibility.Visible : Visibility.Collapsed;

            if (total == 0)
            {
                var soonCard = new Border { Background = Panel, CornerRadius = new CornerRadius(14), Padding = new Thickness(28), BorderBrush = Frozen(58, 63, 70), BorderThickness = new Thickness(1), Child = new StackPanel { Children = {
                    new TextBlock { Text = T.S($"We werken aan {current.Title}", $"We are working on {current.Title}"), FontSize = 16, FontWeight = FontWeights.Bold },
                    new TextBlock { Text = T.S("Zodra de eerste onderdelen klaar zijn, zie je ze hier.", "As soon as the first parts are ready, you'll see them here."), Foreground = Muted, Margin = new Thickness(0, 6, 0, 0) } } } };
                // Spans all four part columns.
                Grid.SetColumnSpan(soonCard, 4);
                PartGrid.Children.Add(soonCard);
                if (moved) FadeIn(soonCard, 0, 12, 0.1, 0.4, true);
                // State is recorded before the early return so the next render compares against
                // this one.
                shownGroup = group; shownOpen = openPart?.Id;
                return;
            }
            RefreshOverrides();
            // free counts the columns already used in the current row; an open part takes two. If
            // the open part arrives at free = 3, then 3 + 2 > 4 wraps it to a new row and leaves
            // the last column empty.
            int row = 0, free = 0;
            PartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (var p in current.Parts)
            {
                bool open = openPart?.Id == p.Id;
                int seats = open ? 2 : 1;
                if (free + seats > 4)
                { row++; free = 0; PartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
                var installed = env != null ? Catalog.Installed(p, env, enabled) : null;
                var partKey = $"{open}|{useful}|{Catalog.Choices.Wanted(p)}|{queue.Exists(q => q.part.Id == p.Id)}|{installed?.Version}|{p.Target?.Version}|{OwnFile(p)}|{p.Locked?.Version}|{p.Versions.Count}|{T.S("nl", "en")}";
                Border card;
                // Even with a matching key, the card of a newly opened part is rebuilt so Grow
                // starts from a fresh element.
                if (cards.TryGetValue(p.Id, out var kept) && kept.styleKey == partKey && !(changed && open)) card = kept.card;
                else card = PartCard(p, enabled, useful, open);
                cards[p.Id] = (partKey, card);
                // The right gap is dropped for a card that reaches the fourth column; every card
                // keeps a 12px bottom gap.
                card.Margin = new Thickness(0, 0, free + seats < 4 ? 12 : 0, 12);
                Grid.SetRow(card, row); Grid.SetColumn(card, free); Grid.SetColumnSpan(card, seats);
                PartGrid.Children.Add(card);
                // Een andere groep, of de eerste weergave, laat de onderdelen een voor een verschijnen.
                if (moved || first) FadeIn(card, 0, 12, 0.08 + PartGrid.Children.Count * 0.05, 0.4, true);
                else if (changed && open) Grow(card);
                free += seats;
            }
            // Remembers what was drawn so the next call can detect a group switch or a newly
            // opened part.
            shownGroup = group; shownOpen = openPart?.Id;
        }

        /// <summary>
        /// changed is the settling flag from RenderGroups and drives the entrance animations for
        /// this tile.
        /// </summary>
        Border GroupTile(PartGroup g, bool sel, bool changed)
        {
            bool available = g.Parts.Any(p => p.Versions.Count > 0);
            bool useful = Catalog.Choices.GroupOn(g.Id);
            // A group with a picture shows it with a hover zoom; without one, a fallback ribbon of
            // three coloured stripes is used.
            var (color, logo) = GroupArt(g);
            var face = new Grid();

            if (color != null)
            {
                var photo = new Image { Source = Picture(color, 0), Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
                face.Children.Add(photo);
                // Hovering scales the photo up 4% around its centre, and leaving restores it.
                face.MouseEnter += (s, e) => Zoom(photo, 1.04);
                face.MouseLeave += (s, e) => Zoom(photo, 1);
            }
            else
            {
                // The negative margin widens the ribbon so the skewed stripes still cover the
                // corners, and the clip applied later trims the overflow.
                var ribbon = new Grid { Margin = new Thickness(-40), Opacity = 0.22, RenderTransform = new SkewTransform(-20, 0) };
                foreach (var color2 in new[] { Color.FromRgb(0, 0, 0), Color.FromRgb(244, 215, 58), Color.FromRgb(213, 48, 56) })
                {
                    ribbon.ColumnDefinitions.Add(new ColumnDefinition());
                    var stripe = new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(color2) };
                    Grid.SetColumn(stripe, ribbon.ColumnDefinitions.Count - 1);
                    ribbon.Children.Add(stripe);
                }
                face.Children.Add(ribbon);
            }
            // Every tile gets a base darkening shade; the selected tile adds a second one that
            // reaches higher, to 62% of the height.
            face.Children.Add(Shade(247, 204, 0.30, 26));
            if (sel)
            {
                var lit = Shade(230, 179, 0.62, 0);
                face.Children.Add(lit);
                // Het extra verloop van de gekozen tegel komt bij een wissel rustig op.
                if (changed) FadeIn(lit, 0, 0, 0, 0.4, true);
            }

            // A missing or non-string "land" value becomes empty, and then no land text is added.
            string land = g.Raw?["land"] as string ?? "";
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, sel ? 0 : 12) };
            // The Active or Off badge appears only when some part has versions; otherwise an
            // outlined "Coming soon" badge is shown.
            meta.Children.Add(available ? Label(useful ? T.S("Actief", "Active") : T.S("Uit", "Off"), useful ? Orange : Muted)
                                        : Label(T.S("Binnenkort", "Coming soon"), null));
            if (land.Length > 0) meta.Children.Add(new TextBlock { Text = land, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            var lower = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(22) };
            if (logo != null) { var lg = Logo(logo, sel ? 76 : 52); lg.Margin = new Thickness(0, 0, 0, 14); lower.Children.Add(lg); }
            lower.Children.Add(meta);
            // The selected tile uses a much larger title (48 against 26) with a tight fixed line
            // height so wrapped lines stay compact.
            var txt = new TextBlock { Text = (g.Title ?? g.Id).ToUpperInvariant(), Style = (Style)FindResource("D"), FontSize = sel ? 48 : 26,
                TextWrapping = TextWrapping.Wrap, LineHeight = sel ? 44 : 24, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(0, sel ? 12 : 0, 0, 0) };
            lower.Children.Add(txt);
            if (sel)
            {
                lower.MaxWidth = 480; lower.HorizontalAlignment = HorizontalAlignment.Left;
                if (!string.IsNullOrEmpty(g.About)) lower.Children.Add(new TextBlock { Text = g.About, FontSize = 15, LineHeight = 22, Foreground = Soft, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) });
                if (available)
                {
                    var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = useful, VerticalAlignment = VerticalAlignment.Center, LayoutTransform = new ScaleTransform(13.0 / 11, 15.0 / 13) };
                    // The id is copied into a local so the click handler keeps this group's id.
                    var id = g.Id;
                    // The choice is stored first, then AfterSwitch runs with the switch.
                    sw.Click += async (s, e) => { Catalog.Choices.SetGroup(id, sw.IsChecked.GetValueOrDefault()); await AfterSwitch(sw); };
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
                    line.Children.Add(sw);
                    line.Children.Add(new TextBlock { Text = useful ? T.S("Aan in FC 27", "On in FC 27") : T.S("Uit in FC 27", "Off in FC 27"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
                    lower.Children.Add(line);
                }
                else
                {
                    // A group with nothing available offers a button that opens an external link
                    // through Backend.Open instead of the on/off switch.
                    var b = new Button { Content = T.S("Sneak peeks bekijken op Discord", "See sneak peeks on Discord"), Style = (Style)FindResource("Ghost"), Height = 44, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0), Background = new SolidColorBrush(Color.FromArgb(153, 18, 20, 23)), BorderBrush = new SolidColorBrush(Color.FromArgb(77, 238, 240, 242)) };
                    b.Click += (s, e) => Backend.Open(Discord);
                    lower.Children.Add(b);
                }
            }
            face.Children.Add(lower);
            // The text block of the selected tile rises from 16px below, while others drop in from
            // 8px above.
            if (changed) FadeIn(lower, 0, sel ? 16 : -8, 0.25, 0.45, true);
            // The face is clipped to the same 18px radius as the border so the photo and ribbon do
            // not spill past the corners.
            RoundClip(face, 18);

            // Only the selected tile has a 2px orange border, which fades in when it was just
            // chosen.
            var card = new Border { Child = face, CornerRadius = new CornerRadius(18), Background = Panel,
                BorderBrush = sel ? (changed ? FadingOrange() : Orange) : null, BorderThickness = new Thickness(sel ? 2 : 0),
                Cursor = sel ? null : Cursors.Hand };
            // Clicking an unselected tile selects its group, closes any open part and renders
            // again, and that render sees a group switch.
            if (!sel) { var id = g.Id; card.MouseLeftButtonUp += (s, e) => { group = id; openPart = null; RenderGroups(); }; }
            return card;
        }
    }
}
