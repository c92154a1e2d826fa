/*
 * Builds one content-group tile as a rounded Border around a grid. The grid stacks background art
 * (a picture that zooms on hover, or a skewed three-colour stripe), shading, and a bottom-aligned
 * stack holding an optional flag or logo, a status row and a title that shrinks to fit the tile's
 * width. The selected tile gets larger text, a description, and either a switch that stores the
 * group choice through Catalog.Choices or a button that opens Discord previews. An unselected
 * tile, when clicked, sets the shared group field, clears openPart and calls RenderGroups to
 * rebuild the tiles.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// The changed flag only switches on the fade-ins and the fading orange border; without it
        /// the tile appears statically.
        /// </summary>
        Border GroupTile(PartGroup g, bool sel, bool changed) {
            // True when at least one part has a version; it picks the Active/Off status over
            // "Coming soon" and the switch over the preview button.
            bool has = g.Parts.Any(p => p.Versions.Count > 0);
            bool on = TileOn(g);
            bool flagTile = IsLandTile(g);
            (string country, string competition) = GroupArt(g);
            Grid grid = new Grid();
            if (country != null) {
                Image img = new Image { Source = Picture(country),
                    Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(1, 1) };
                grid.Children.Add(img);
                grid.MouseEnter += (s, e) => Zoom(img, 1.04);
                grid.MouseLeave += (s, e) => Zoom(img, 1);
            } else {
                // The negative margin makes the stripe larger than the tile, so the slanted edges
                // left by the skew fall outside the tile.
                Grid streak = new Grid { Margin = new Thickness(-40), Opacity = .22,
                    RenderTransform = new SkewTransform(-20, 0) };
                foreach (Color c in new[] { Color.FromRgb(0, 0, 0), Color.FromRgb(244, 215, 58), Color.FromRgb(213, 48, 56) }) {
                    streak.ColumnDefinitions.Add(new ColumnDefinition());
                    Rectangle rect = new Rectangle { Fill = new SolidColorBrush(c) };
                    // Each rectangle goes into the column just added, giving three equal columns
                    // in the order of the colour array.
                    Grid.SetColumn(rect, streak.ColumnDefinitions.Count - 1);
                    streak.Children.Add(rect);
                }
                grid.Children.Add(streak);
            }
            grid.Children.Add(Shade(247, 204, .30, 26));
            if (sel) {
                Border shade = Shade(230, 179, .62, 0);
                grid.Children.Add(shade);
                if (changed) FadeIn(shade, 0, 0, 0, .4);
            }
            // Falls back to empty when Raw is null or "land" is not a string; an empty tag adds no
            // text block.
            string tag = g.Raw?["land"] as string ?? "";
            // The selected tile moves this 12-unit gap to the title's top margin instead, so the
            // status row and the title stay 12 apart either way.
            StackPanel bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, sel ? 0 : 12) };
            bottom.Children.Add(has
                ? Label(T.S(on ? "Actief" : "Uit", on ? "Active" : "Off"), on ? Orange : Muted)
                : Label(T.S("Binnenkort", "Coming soon")));
            if (tag.Length > 0) bottom.Children.Add(new TextBlock { Text = tag,
                FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(22) };
            bool haveArt = false;
            // Only selected flag tiles try a flag; if Flag returns null, the competition logo is
            // shown in its place.
            if (flagTile && sel) {
                FrameworkElement flag = Flag(g.Land);
                if (flag != null) {
                    stack.Children.Add(flag);
                    haveArt = true;
                }
            }
            if (!haveArt && competition != null) {
                Image logo = Logo(competition, sel ? 76 : 52);
                logo.Margin = new Thickness(0, 0, 0, 14);
                stack.Children.Add(logo);
            }
            stack.Children.Add(bottom);
            TextBlock title = new TextBlock { Text = (g.Title ?? g.Id).ToUpperInvariant(),
                Style = (Style)FindResource("D"),
                FontSize = sel ? 48 : 26, TextWrapping = TextWrapping.Wrap,
                LineHeight = sel ? 44 : 24, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(0, sel ? 12 : 0, 0, 0) };
            stack.Children.Add(title);
            // Captured once so every resize scales from the starting size; scaling the current
            // FontSize would shrink the title further on each event.
            double size = title.FontSize, lineHeight = title.LineHeight;
            grid.SizeChanged += (s, e) => {
                // 44 subtracts the stack's 22-unit margin on both sides.
                double avail = Math.Min(e.NewSize.Width - 44, stack.MaxWidth);
                if (avail <= 0) return;
                Typeface face = new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch);
                // Only the widest single word is measured, because wrapping can break lines
                // between words but never inside one.
                double widest = title.Text.Split(' ').Max(w => new FormattedText(w, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, Text, VisualTreeHelper.GetDpi(grid).PixelsPerDip).WidthIncludingTrailingWhitespace);
                // Example: avail 300 and widest 400 give 300/402 ≈ 0.746, so 48 becomes about 35.8
                // and 44 about 32.8; when the word fits, scale 1 restores the starting size.
                double scale = Math.Min(1, avail / (widest + 2));
                title.FontSize = size * scale;
                title.LineHeight = lineHeight * scale;
            };
            if (sel) {
                stack.MaxWidth = 480;
                stack.HorizontalAlignment = HorizontalAlignment.Left;
                if (!String.IsNullOrEmpty(g.About)) stack.Children.Add(new TextBlock { Text = g.About,
                    FontSize = 15, LineHeight = 22, Foreground = Soft, TextWrapping = TextWrapping.Wrap, MaxWidth = 440,
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) });
                // Flag tiles and stadium groups never get a switch; they show the preview button
                // only while they have no versions, and nothing after that.
                if (flagTile || g.IsStadiums) {
                    if (!has) {
                        Button watch = new Button { Content = T.S("Sneak peeks bekijken op Discord", "See sneak peeks on Discord"),
                            Style = (Style)FindResource("Ghost"), Height = 44, HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 16, 0, 0),
                            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x12, 0x14, 0x17)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, 0xEE, 0xF0, 0xF2)) };
                        watch.Click += (s, e) => Backend.Open(Discord);
                        stack.Children.Add(watch);
                    }
                } else if (has) {
                    CheckBox sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on,
                        VerticalAlignment = VerticalAlignment.Center,
                        LayoutTransform = new ScaleTransform(13.0 / 11, 15.0 / 13) };
                    // Copied into a local so the handler keeps this group's id.
                    string id = g.Id;
                    sw.Click += async (s, e) => { Catalog.Choices.SetGroup(id, sw.IsChecked == true); await AfterSwitch(sw); };
                    StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
                    row.Children.Add(sw);
                    // The label is fixed from the on value at build time; the click handler does
                    // not change it.
                    row.Children.Add(new TextBlock { Text = T.S(on ? "Aan in FC 27" : "Uit in FC 27", on ? "On in FC 27" : "Off in FC 27"),
                        FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 0, 0) });
                    stack.Children.Add(row);
                } else {
                    Button watch = new Button { Content = T.S("Sneak peeks bekijken op Discord", "See sneak peeks on Discord"),
                        Style = (Style)FindResource("Ghost"), Height = 44, HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 16, 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(0x99, 0x12, 0x14, 0x17)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, 0xEE, 0xF0, 0xF2)) };
                    watch.Click += (s, e) => Backend.Open(Discord);
                    stack.Children.Add(watch);
                }
            }
            grid.Children.Add(stack);
            if (changed) FadeIn(stack, 0, sel ? 16 : -8, .25, PeekStars);
            RoundClip(grid, 18);
            Border tile = new Border { Child = grid, CornerRadius = new CornerRadius(18), Background = Panel,
                BorderBrush = sel ? (changed ? FadingOrange() : Orange) : null, BorderThickness = new Thickness(sel ? 2 : 0),
                Cursor = sel ? null : Cursors.Hand };
            if (!sel) {
                string id = g.Id;
                // The selected tile gets no handler, so clicking it again does nothing.
                tile.MouseLeftButtonUp += (s, e) => { group = id; openPart = null; RenderGroups(); };
            }
            return tile;
        }
    }
}
