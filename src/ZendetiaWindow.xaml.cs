/*
 * Builds the group picker in code: a window of up to four group tiles with peek tiles for the
 * groups off either end, a row of chips when there are more than four groups, a count line with a
 * progress bar, and the grid of part cards for the chosen group. Clicks on peek tiles and chips
 * set group, clear openPart and call RenderGroups again. RenderGroups reads and updates window
 * state kept between calls: group, shownGroup, shownOpen, tileStart, shownWindow, the stars widths
 * and the tiles, cards and land-view caches. A cached view is reused only when its key string
 * matches and it has no parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Builds a rounded label from an optional glyph and bold text. When filled, color is the
        /// background and content uses Dark; otherwise the fill is a translucent dark and the
        /// border takes color's RGB at alpha border, 153 by default. color has to be a
        /// SolidColorBrush because its channels are read directly.
        /// </summary>
        static Border Pill(string glyph, string text, Brush color, bool filled = false, double radius = 999, byte border = 153)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (glyph != null)
            {
                var icon = Glyphs(glyph, 10, filled ? Dark : color);
                icon.Margin = new Thickness(0, 0, 5, 0);
                content.Children.Add(icon);
            }
            content.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = filled ? Dark : color });
            var pill = new Border
            {
                Child = content, CornerRadius = new CornerRadius(radius), Padding = new Thickness(9, 4, 9, 4),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Background = filled ? color : new SolidColorBrush(Color.FromArgb(191, 18, 20, 23)),
                BorderBrush = filled ? null : new SolidColorBrush(Color.FromArgb(border, ((SolidColorBrush)color).Color.R, ((SolidColorBrush)color).Color.G, ((SolidColorBrush)color).Color.B)),
                BorderThickness = new Thickness(filled ? 0 : 1),
            };
            // A radius of 999 or more means fully round, so on every resize the corners are reset
            // to half the measured height, e.g. a pill 22 high gets radius 11 and its ends stay
            // semicircular.
            if (radius >= 999) pill.SizeChanged += (s, e) => pill.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
            return pill;
        }

        /// <summary>
        /// Returns a click-through overlay in the dark base colour. Angle 90 runs the gradient top
        /// to bottom, so alpha goes from top at the top edge, to middle at offset 1 - at, to bottom
        /// at the bottom edge; at = 0.3 puts the middle stop 30% above the bottom.
        /// </summary>
        static Border Shade(byte bottom, byte middle, double at, byte top)
        {
            var stops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(bottom, 18, 20, 23), 1),
                new GradientStop(Color.FromArgb(middle, 18, 20, 23), 1 - at),
                new GradientStop(Color.FromArgb(top, 18, 20, 23), 0),
            };
            return new Border { IsHitTestVisible = false, Background = new LinearGradientBrush(stops, 90) };
        }

        // The groups are the way in. Every tile is derived from the catalog's
        // groups - nothing here hardcodes a group.
        void RenderGroups()
        {
            GroupTiles.Children.Clear(); GroupTiles.ColumnDefinitions.Clear();
            PartGrid.Children.Clear(); PartGrid.RowDefinitions.Clear();
            // Groups without an Id are dropped, and for a repeated id only the first is kept
            // before the list goes to TileGroups; a null catalog gives an empty list, which
            // collapses the whole panel.
            var all = TileGroups((catalog?.Groups ?? new List<PartGroup>()).Where(g => g.Id != null)
                .GroupBy(g => g.Id).Select(x => x.First()).ToList());
            GroupTiles.Visibility = GroupPanel.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (all.Count == 0) return;
            // If the open tile went away between versions, fall back to the
            // catalog's own link instead of leaving the pane on an empty group.
            if (group != null && all.All(g => g.Id != group)) group = TileOf(group);
            // After this group always names a tile in all, falling back to the first one.
            if (group == null || all.All(g => g.Id != group)) group = all[0].Id;
            enabledNow = env != null ? Setup.Enabled(env) : new HashSet<string>();

            // A stadium you opened belongs to one lineup. The moment you step
            // elsewhere that lineup is no longer the one in front of you, so
            // coming back must not jump into it.
            bool switched = shownGroup != null && shownGroup != group;
            // switched is a move to a different group than the last render, arriving is the first
            // render, and drilled means a part was opened or changed since the last render; the
            // three choose between fade, grow and a plain rebuild below.
            bool arriving = shownGroup == null;
            bool drilled = openPart?.Id != shownOpen && openPart != null;
            if (switched) openComp = openStadium = null;

            StopColumns();
            // The window is four tiles wide, and the one you chose is always among them.
            int at = all.FindIndex(g => g.Id == group);
            // These two lines slide the window just far enough to hold the chosen index. Example:
            // seven groups, tileStart 0, choosing index 5 gives 5 > 3, so tileStart becomes 2 and
            // indexes 2 to 5 are visible, with all[1] peeking left and all[6] right.
            if (at < tileStart) tileStart = at;
            if (at > tileStart + 4 - 1) tileStart = at - 4 + 1;
            // With fewer than four groups all.Count - 4 is negative, and the Max pulls tileStart
            // back to 0.
            tileStart = Math.Max(0, Math.Min(tileStart, all.Count - 4));
            var visible = all.Skip(tileStart).Take(4).ToList();
            var before = tileStart > 0 ? all[tileStart - 1] : null;
            var beyond = tileStart + 4 < all.Count ? all[tileStart + 4] : null;
            // Stepping past either end of the window breaks the slide, not adds to it.
            string shownKey = string.Join("|", visible.Select(g => g.Id));
            // Only when the group changed and the same four tiles stay in view do the columns
            // animate; if the window moved, the widths are set directly.
            bool windowSwitched = switched && shownKey == shownWindow;
            shownWindow = shownKey;

            TilesHint.Text = all.Count > 4
                ? T.S($"{all.Count} onderdelen · kies er een", $"{all.Count} parts · pick one")
                : T.S("Kies een onderdeel", "Pick a part");
            int col = 0;
            if (before != null)
            {
                // The left peek gets a narrow star column and is built from every group before the
                // window.
                GroupTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PeekStars, GridUnitType.Star) });
                var hint = PeekTile(all.Take(tileStart).ToList(), left: true);
                hint.Margin = new Thickness(0, 0, 12, 0);
                GroupTiles.Children.Add(hint);
                col = 1;
            }
            // The one you chose is wider than its neighbours, by what the peeks
            // leave it. Peeks are narrower still.
            double chosen = 3 - PeekStars * ((before != null ? 1 : 0) + (beyond != null ? 1 : 0));
            // chosen is 3 stars minus PeekStars for each peek present, so with no peeks it is 3
            // against 1 for every other tile. from starts each tile at the width stored in stars
            // from the last render, or at its target if it has none.
            double[] from = visible.Select(g => stars.TryGetValue(g.Id, out double s) ? s
                : g.Id == group ? chosen : 1.0).ToArray();
            double[] to = visible.Select(g => g.Id == group ? chosen : 1.0).ToArray();
            for (int i = 0; i < visible.Count; i++)
            {
                bool on = visible[i].Id == group;
                bool animateThis = switched && (on || visible[i].Id == shownGroup);
                // When sliding, a column starts at its old width and SlideColumns moves it to to;
                // otherwise it gets its final width.
                GroupTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Motion && windowSwitched ? from[i] : to[i], GridUnitType.Star) });
                // The target is stored so the next render slides from where this one ended.
                stars[visible[i].Id] = to[i];

                var g = visible[i];
                // A tile is reused only when every input in this key matches, the tile is not one
                // of the two animating, and Clear above has detached it.
                string key = $"{on}|{TileOn(g)}|{g.Parts.Count(p => p.Versions.Count > 0)}|{g.Title}|{g.About}|{T.S("nl", "en")}";
                var t = !animateThis && tiles.TryGetValue(g.Id, out var cached) && cached.key == key && cached.view.Parent == null
                    ? cached.view : GroupTile(g, on, animateThis);
                tiles[g.Id] = (key, t);

                // Tiles are spaced 12 apart; only the last tile, with no right peek after it, has
                // no right gap.
                t.Margin = new Thickness(0, 0, i < visible.Count - 1 || beyond != null ? 12 : 0, 0);
                Grid.SetColumn(t, col + i);
                GroupTiles.Children.Add(t);
            }
            if (beyond != null)
            {
                GroupTiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PeekStars, GridUnitType.Star) });
                // The right peek is built from every group after the window.
                var hint = PeekTile(all.Skip(tileStart + 4).ToList(), left: false);
                Grid.SetColumn(hint, col + visible.Count);
                GroupTiles.Children.Add(hint);
            }
            // And the columns slide from their old widths to the new ones.
            if (Motion && windowSwitched) SlideColumns(from, to, col);

            RenderChips(all);

            // First cannot fail here, since group was forced to a tile id above.
            var grp = all.First(g => g.Id == group);
            // Whole-system content gets its own view and its own count.
            bool land = IsLandTile(grp) || grp.IsStadiums;

            // Parts with a Target count as shown; soon counts parts with a Locked entry but no
            // Target, and early counts parts that have both.
            bool setting = Catalog.Choices.GroupOn(grp.Id);
            var shown = grp.Parts.Where(p => p.Target != null).ToList();
            int total = grp.Parts.Count;
            int soon = grp.Parts.Count(p => p.Target == null && p.Locked != null);
            int early = grp.Parts.Count(p => p.Target != null && p.Locked != null);
            bool hasSoon = grp.Parts.Any(p => p.Locked != null);
            // The first matching case wins. Example: five parts, three with a Target and one
            // locked without one, gives "3 of 5 parts available · 1 in early access".
            GroupCount.Text = total == 0 ? T.S("In ontwikkeling", "In development")
                : soon > 0 ? T.S($"{shown.Count} van {total} onderdelen beschikbaar · {soon} in early access", $"{shown.Count} of {total} parts available · {soon} in early access")
                : early > 0 ? T.S($"Alles beschikbaar · {early} {(early == 1 ? "update" : "updates")} in early access", $"Everything available · {early} {(early == 1 ? "update" : "updates")} in early access")
                : grp.Parts.All(p => p.Versions.Count == 0) ? T.S("Binnenkort", "Coming soon")
                : shown.Count == total ? T.S("Alles beschikbaar", "Everything available")
                : T.S($"{shown.Count} van {total} onderdelen beschikbaar", $"{shown.Count} of {total} parts available");
            GroupBar.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The bar is 320 wide when full, so 3 of 5 parts gives 192.
            double barTo = total == 0 ? 0 : 320.0 * shown.Count / total;
            // Whole-system groups replace both the text and the share with the values from
            // LandCount, and their bar is shown even when total is 0.
            if (land) { var (landText, landShare) = LandCount(grp); GroupCount.Text = landText; barTo = 320.0 * landShare; GroupBar.Visibility = Visibility.Visible; }
            // The bar animates from its last width except on first render, with Motion off, or
            // when the width is unchanged; passing null clears any earlier animation so the plain
            // Width set next takes effect.
            GroupBarFill.BeginAnimation(FrameworkElement.WidthProperty,
                Motion && !arriving && barTo != barWidth
                    ? new DoubleAnimation(barWidth, barTo, TimeSpan.FromSeconds(0.36)) { EasingFunction = InOut } : null);
            GroupBarFill.Width = barWidth = barTo;
            // The button shows only when some part is locked and the member's access is anything
            // but "creator".
            EarlyBtn.Visibility = hasSoon && catalog.Member != null && catalog.Member.Access != "creator" ? Visibility.Visible : Visibility.Collapsed;

            // Land: its own view in the same grid as a plain group, reused while
            // its key is unchanged.
            if (land)
            {
                RefreshOverrides();
                string lkey = LandKey(grp, enabledNow);
                // The land view is rebuilt unless its key is non-null, unchanged and the old view
                // is detached.
                var view = lkey != null && lkey == landKey && landView != null && landView.Parent == null ? landView : LandView(grp, enabledNow);
                landKey = lkey; landView = view;
                Grid.SetColumnSpan(view, 4);
                PartGrid.Children.Add(view);
                if (switched || arriving) FadeIn(view, 0, 12, 0.08, 0.4, true);
                // shownGroup and shownOpen are recorded on every return path, as the next render
                // compares against them.
                shownGroup = group; shownOpen = openPart?.Id;
                return;
            }
            // A group with nothing published yet speaks, instead of sitting empty.
            if (total == 0)
            {
                // A placeholder card spanning all four columns takes the grid's place.
                var soonCard = new Border { Background = Panel, CornerRadius = new CornerRadius(14), Padding = new Thickness(28), BorderBrush = Frozen(58, 63, 70), BorderThickness = new Thickness(1),
                    Child = new StackPanel { Children =
                    {
                        new TextBlock { Text = T.S("We werken aan " + grp.Title, "We are working on " + grp.Title), FontSize = 16, FontWeight = FontWeights.Bold },
                        new TextBlock { Text = T.S("Zodra de eerste onderdelen klaar zijn, zie je ze hier.", "As soon as the first parts are ready, you'll see them here."), Foreground = Muted, Margin = new Thickness(0, 6, 0, 0) },
                    } } };
                Grid.SetColumnSpan(soonCard, 4);
                PartGrid.Children.Add(soonCard);
                if (switched) FadeIn(soonCard, 0, 12, 0.1, 0.4, true);
                shownGroup = group; shownOpen = openPart?.Id;
                return;
            }
            RefreshOverrides();
            int r = 0, c = 0;
            // The open card - the thing just clicked - spans two columns
            // instead of staying cramped.
            PartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Duplicates by id are dropped quietly.
            foreach (var p in grp.Parts.GroupBy(x => x.Id).Select(x => x.First()))
            {
                bool open = openPart?.Id == p.Id;
                int span = open ? 2 : 1;
                // The grid is four columns and the open card takes two, so a row wraps when a card
                // would pass column 4; an open card reaching c = 3 gives 3 + 2 > 4 and starts a
                // new row.
                if (c + span > 4) { r++; c = 0; PartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
                var v = env != null ? Catalog.Installed(p, env, enabledNow) : null;
                // Every input this key lists is checked before a cached card is reused, including
                // its queue state and installed, target and locked versions.
                string key = $"{open}|{setting}|{Catalog.Choices.Wanted(p)}|{queue.Exists(q => q.Part.Id == p.Id)}|{v?.Version}|{p.Target?.Version}|{OwnFile(p)}|{p.Locked?.Version}|{p.Versions.Count}|{T.S("nl", "en")}";
                // A card that was just opened is always rebuilt so Grow below works on a fresh
                // view.
                var card = cards.TryGetValue(p.Id, out var c2) && c2.key == key && !(drilled && open) && c2.card.Parent == null
                    ? c2.card : PartCard(p, enabledNow, setting, open);
                cards[p.Id] = (key, card);
                // Cards have a 12 gap below and to the right, except the card that ends its row.
                card.Margin = new Thickness(0, 0, c + span < 4 ? 12 : 0, 12);
                Grid.SetRow(card, r); Grid.SetColumn(card, c); Grid.SetColumnSpan(card, span);
                PartGrid.Children.Add(card);
                // The delay grows with each card added, 0.08 plus 0.05 per child, so the third
                // card starts at 0.23 seconds and the cards appear one after another.
                if (switched || arriving) FadeIn(card, 0, 12, 0.08 + PartGrid.Children.Count * 0.05, 0.4, true);
                else if (drilled && open) Grow(card);
                c += span;
            }
            shownGroup = group; shownOpen = openPart?.Id;
        }

        // The tile beyond each end, behind a scrim, with an arrow above a +N
        // count. Hover brightens the arrow.
        Grid PeekTile(List<PartGroup> those, bool left)
        {
            // The peek shows the hidden group next to the window: the last of those on the left,
            // the first on the right.
            var edge = those[left ? those.Count - 1 : 0];
            var peek = GroupTile(edge, false, false);
            // A 200-wide tile pinned to the side facing the window, with the surrounding grid
            // clipping whatever its column cannot fit.
            peek.Width = 200; peek.HorizontalAlignment = left ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var tile = new Grid { ClipToBounds = true, Cursor = Cursors.Hand,
                Children = { peek } };
            byte idle = 64, hot = 230;
            // Angle 0 runs left to right, so the scrim is darkest (alpha 230) on the outer side
            // and lightest (64) toward the window, with its corners rounded on the side toward the
            // window.
            var scrim = new Border
            {
                CornerRadius = new CornerRadius(left ? 0 : 18, left ? 18 : 0, left ? 18 : 0, left ? 0 : 18),
                Background = new LinearGradientBrush(Color.FromArgb(left ? hot : idle, 18, 20, 23), Color.FromArgb(left ? idle : hot, 18, 20, 23), 0),
            };
            // The counter sits center: arrow first, then the count beneath,
            // smaller and quieter. Hover shows it is a control.
            var count = new Border
            {
                Child = new TextBlock { Text = "+" + those.Count, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Text },
                Background = Dark, BorderBrush = Frozen(58, 63, 70), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            };
            var arrow = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = Orange,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock { Text = left ? "\uE76B" : "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Dark, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Children = { arrow, count } };
            scrim.Child = stack;
            tile.Children.Add(scrim);
            // The tooltip lists every hidden group on that side, using the id where a title is
            // missing.
            tile.ToolTip = T.S($"Nog {those.Count}: ", $"{those.Count} more: ") + string.Join(" · ", those.Select(x => x.Title ?? x.Id));
            string sel = edge.Id;
            // A click selects the nearest hidden group; RenderGroups then moves tileStart by one,
            // e.g. from 2 to 1 on the left. Handled keeps the click from bubbling further.
            scrim.MouseLeftButtonUp += (s, e) => { e.Handled = true; group = sel; openPart = null; RenderGroups(); };
            scrim.MouseEnter += (s, e) => arrow.Background = OrangeText;
            scrim.MouseLeave += (s, e) => arrow.Background = Orange;
            return tile;
        }

        void RenderChips(List<PartGroup> groups)
        {
            GroupChips.Children.Clear();
            // Chips appear only with more than four groups, when the tiles cannot show them all.
            GroupChips.Visibility = groups.Count > 4 ? Visibility.Visible : Visibility.Collapsed;
            if (groups.Count <= 4) return;   // the row below the tiles is for picking, not decoration
            var rim = Frozen(47, 52, 57);
            foreach (var g in groups)
            {
                // live means some part has a version; the dot shows only for live groups where
                // TileOn holds.
                bool on = g.Id == group, live = g.Parts.Any(p => p.Versions.Count > 0), od = live && TileOn(g);
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                if (od) content.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = on ? Dark : Orange, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                content.Children.Add(new TextBlock { Text = g.Title ?? g.Id, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = on ? Dark : Soft, VerticalAlignment = VerticalAlignment.Center });
                // A published group shows its own label; one with nothing
                // published yet says "Coming soon", not nothing
                var tag = live ? (T.Dutch ? g.Raw?["label"] as string : g.Raw?["label_en"] as string ?? g.Raw?["label"] as string) : T.S("Binnenkort", "Coming soon");
                if (!string.IsNullOrEmpty(tag))
                    content.Children.Add(new Border { Child = new TextBlock { Text = tag.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = on ? Dark : Muted },
                        BorderBrush = on ? Dark : Frozen(90, 96, 104), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
                        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                var chip = new Border
                {
                    Child = content, CornerRadius = new CornerRadius(18), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 6, 6),
                    Background = on ? Orange : Brushes.Transparent, BorderBrush = on ? Orange : rim, BorderThickness = new Thickness(1),
                    Cursor = on ? null : Cursors.Hand,
                };
                // The selected chip gets no click or hover handlers and no hand cursor.
                if (!on)
                {
                    string id = g.Id;
                    // A click selects this group, closes any open part and redraws the whole
                    // picker.
                    chip.MouseLeftButtonUp += (s, e) => { group = id; openPart = null; RenderGroups(); };
                    chip.MouseEnter += (s, e) => chip.BorderBrush = Muted;
                    chip.MouseLeave += (s, e) => chip.BorderBrush = rim;
                }
                GroupChips.Children.Add(chip);
            }
        }
    }
}
