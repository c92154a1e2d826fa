/*
 * Builds the country and stadium cards of the competitions view and the strip that opens under a
 * chosen card. Parts are given an icon key and picture from their raw data, file kind, id or
 * group. TileGroups merges the groups of one country into a single card and refills landGroups,
 * which TileOf, IsLandTile, TileOn, LandCount and LandView then read, so it has to run before
 * them. The fields openComp and openStadium name the open card, shownStrip stops a strip from
 * replaying its fade-in on re-render, and window-level press, release and Escape handlers close
 * the strip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxdeTor
{
    // One window: install, keep up to date, switch competitions off.
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// openComp and openStadium name the card whose strip is open; shownStrip holds the key
        /// ("c:" plus group id) of the strip rendered last, so Strip fades in only a newly opened
        /// one.
        /// </summary>
        private string openComp, openStadium, shownStrip;
        private string openLog;
        /// <summary>
        /// Raised by the preview press outside any strip and consumed by the next preview release.
        /// </summary>
        private bool closeSoon;

        private Grid searchWrap;
        private StackPanel stadSections;
        private PartGroup stadGroup;
        private HashSet<string> stadEnabled;
        /// <summary>
        /// Enabled set for the current render, set by LandView or filled lazily by OnPc so
        /// Setup.Enabled is not called once per part.
        /// </summary>
        private HashSet<string> enabledNow;
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const int ABM_GETSTATE = 4, ABM_GETTASKBARPOS = 5;
        private const int ABS_AUTOHIDE = 1, ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2, ABE_BOTTOM = 3;
        private const string StadiumGroup = "stadiums";
        private const string TestGroup = "tests";
        private const string PackageGroupPrefix = "pkg:";
        private const string OwnGroupPrefix = "own:";
        private bool modsShown;
        private bool modsFresh;
        private bool compactOrder;
        private bool importing;
        private FrameworkElement importSpinner;
        private Grid importBar;
        private Border importFill;
        private const double ImportBarWidth = 360;
        private HashSet<string> kindsOnNow;
        private Dictionary<string, List<(string, int, bool)>> clashes;
        private string clashesFor;
        private Task clashTask;
        private string saveShot;
        private bool settingsShown;
        private bool settingsFresh;
        private List<SquadFile> squadFiles;
        private int squadsAside;
        private bool squadsLooking;
        private Border squadsSlot;
        private string codeNote;
        private Brush codeNoteColor;
        private Border codeOverlay;
        private Catalog catalog;
        private Analytics analytics;
        private bool offline;
        private Env env;
        private bool busy;
        private bool running;
        private bool closed;
        private string autoUpdating;
        private string group;
        private Part openPart;
        private string shownGroup;
        private string shownOpen;
        private const int InView = 4;
        private const double PeekStars = 0.45;
        private int tileStart;
        private string shownWindow;
        private EventHandler columnTick;
        private double barWidth;
        private Level shown = Level.None;
        private bool justInstalled;
        private bool justNewCareer;
        private Func<Task> primary;
        private string primaryDoing;
        private Catalog cachedCatalog;
        private string landKey;
        private FrameworkElement landView;
        private int viewEpoch;
        private Task ownModsWarm;
        private Task modsListed;
        private const int ReadMoreChars = 240;
        private const double Pace = 0.6;
        private const string Discord = "https://discord.gg/example";
        private bool updatesShown;
        private bool queueSoon;
        /// <summary>
        /// Win32 imports to find the window's monitor, its bounds and the taskbar's edge and
        /// auto-hide state.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);

        /// <summary>
        /// Resolves an icon key in order: the raw "icon" name mapped through IconNames, then the
        /// kind icon, then the group name, then "onderdeel". A named "audio" yields to the kind
        /// icon when the part has one; for example a part named "audio" whose file kind maps to an
        /// icon shows that kind's icon instead.
        /// </summary>
        private static string IconKey(Part p)
        {
            string named = p.Raw?["icon"] as string;
            if (named != null && IconNames.TryGetValue(named.Trim(), out string key)
                && !(key == "audio" && KindIcon(p) != null))
                return key;
            // Group names compare case-insensitively, so a group "Stadions" with no kind icon gets
            // "stadion".
            return KindIcon(p)
                ?? (string.Equals(p.Group, "stadions", StringComparison.OrdinalIgnoreCase) ? "stadion"
                    : string.Equals(p.Group, "sfeer", StringComparison.OrdinalIgnoreCase) ? "audio"
                    : "onderdeel");
        }

        /// <summary>
        /// Looks up the file kind of the target version, or of the first version when no target is
        /// set; with no version or unmapped kind it falls back to the part id in IconOfKind, then
        /// IconNames, and returns null when neither knows it.
        /// </summary>
        private static string KindIcon(Part p)
        {
            string kind = (p.Target ?? p.Versions.FirstOrDefault())?.File?.Kind;
            if (kind != null && IconOfKind.TryGetValue(kind, out string byKind)) return byKind;
            string id = p.Id ?? "";
            if (!IconOfKind.TryGetValue(id, out string key) && !IconNames.TryGetValue(id, out key))
                return null;
            return key;
        }

        /// <summary>
        /// A non-empty raw "image" wins; otherwise the picture mapped from the icon key, or null
        /// when that key has none.
        /// </summary>
        private static string PartPicture(Part p)
        {
            string named = p.Raw?["image"] as string;
            return named != null && named.Length > 0
                ? named
                : (PictureOfIcon.TryGetValue(IconKey(p), out string f) ? f : null);
        }

        private static FrameworkElement PartIcon(Part p, double size, Brush color)
        {
            return LineIcon(IconKey(p), size, color);
        }

        /// <summary>
        /// Icon paths are drawn on a 24 by 24 canvas and the Viewbox scales them to size; an
        /// unknown key draws the "onderdeel" path.
        /// </summary>
        private static FrameworkElement LineIcon(string key, double size, Brush color)
        {
            var path = new Path
            {
                Data = Geometry.Parse(IconPaths.TryGetValue(key, out string d) ? d : IconPaths["onderdeel"]),
                Stroke = color,
                StrokeThickness = 1.9,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            var canvas = new Canvas { Width = 24, Height = 24, Children = { path } };
            return new Viewbox
            {
                Width = size,
                Height = size,
                Child = canvas,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private void InitLands()
        {
            // The cards take their first press one tunnel down; were it to close
            // then, the bubbling click would re-open, because the card still
            // registered its own press. So a press away from the strip first
            // raises a flag, and the window's bubbling click pass acts on it.
            PreviewMouseDown += (s, e) =>
            {
                // Nothing open means nothing to close, so presses pass untouched.
                if (openComp == null && openStadium == null) return;
                // Walks up from the pressed element; a press anywhere inside a strip, tagged
                // StripMark, keeps it open.
                for (DependencyObject d = e.OriginalSource as DependencyObject; d != null; d = Up(d))
                    if (d is FrameworkElement f && f.Tag == StripMark) return;
                closeSoon = true;
            };
            PreviewMouseUp += (s, e) =>
            {
                if (!closeSoon) return;
                closeSoon = false;
                // At normal priority the click, which is raised after this, is
                // handled by the window first, and the strip would read it as a
                // re-open. One beat later the close goes through.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    // Checked again because the state may have changed before this background
                    // callback ran, which would make the re-render needless.
                    if (openComp == null && openStadium == null) return;
                    openComp = openStadium = null;
                    RenderGroups();
                }));
            };
            KeyDown += (s, e) =>
            {
                // Escape only closes a strip when neither the mods nor the settings view is shown;
                // Handled keeps the key from going further.
                if (e.Key != System.Windows.Input.Key.Escape || modsShown || settingsShown
                    || (openComp == null && openStadium == null)) return;
                openComp = openStadium = null;
                RenderGroups();
                e.Handled = true;
            };
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only visuals, so content elements such as text runs
        /// use the logical parent, which is also the fallback for a visual without a visual parent.
        /// </summary>
        private static DependencyObject Up(DependencyObject d)
        {
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            return LogicalTreeHelper.GetParent(d);
        }

        /// <summary>
        /// NL and BE get their names in both languages, INT, UEFA and EU become International, and
        /// any other code is shown as is in both.
        /// </summary>
        private static (string nl, string en) LandName(string land)
        {
            switch (land)
            {
                case "NL":
                    return ("Nederland", "Netherlands");
                case "BE":
                    return ("België", "Belgium");
                default:
                    return land == "INT" || land == "UEFA" || land == "EU"
                        ? ("Internationaal", "International")
                        : (land, land);
            }
        }

        // The groups of one country share a card; the stadiums and the groups
        // without a country keep a card of their own.
        private List<PartGroup> TileGroups(List<PartGroup> groups)
        {
            // Rebuilt on every call. Tiles keep the order in which countries first appear: groups
            // A (NL), S (stadiums), B (NL), C (no country) give tiles land:NL, S, C with
            // landGroups["land:NL"] = [A, B].
            landGroups.Clear();
            var tiles = new List<PartGroup>();
            foreach (var g in groups)
            {
                string land = g.Land;
                if (land.Length == 0 || g.IsStadiums) { tiles.Add(g); continue; }

                string key = "land:" + land;
                if (!landGroups.TryGetValue(key, out var list))
                {
                    landGroups[key] = list = new List<PartGroup>();
                    var (nl, en) = LandName(land);
                    // The country card takes the Order of its first group.
                    var tile = new PartGroup
                    {
                        Id = key, TitleNl = nl, TitleEn = en,
                        Order = g.Order,
                        Raw = new JObject { ["land"] = land }
                    };
                    tiles.Add(tile);
                }
                list.Add(g);
            }
            foreach (var t in tiles)
            {
                if (!landGroups.TryGetValue(t.Id, out var cs)) continue;
                // Parts of all the country's groups, with duplicate ids kept only once, first one
                // wins.
                t.Parts.AddRange(cs.SelectMany(x => x.Parts).GroupBy(p => p.Id).Select(x => x.First()));
                // The card picture comes from the first group that has art.
                string picture = cs.Select(x => GroupArt(x).Item1).FirstOrDefault(x => x != null);
                if (picture != null) t.Raw["image"] = picture;

                // True when no part has a version yet, including a card with no parts.
                bool blurb = t.Parts.All(p => p.Versions.Count == 0);
                t.AboutNl = Names(x => x.TitleNl, " en ")
                    + (blurb ? ". We werken eraan." : ". Eén schakelaar per competitie, de sfeer kies je onder Aanpassen.");
                // A group without an English title falls back to its Dutch one.
                t.AboutEn = Names(x => string.IsNullOrEmpty(x.TitleEn) ? x.TitleNl : x.TitleEn, " and ")
                    + (blurb ? ". We are working on it." : ". One switch per competition, pick the atmosphere under Customise.");

                // Joins titles with commas and a final "and": A, B, C gives "A, B and C", one
                // title stands alone and none gives "".
                string Names(Func<PartGroup, string> title, string and)
                {
                    var names = cs.Select(title).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    return names.Count <= 1
                        ? (names.FirstOrDefault() ?? "")
                        : string.Join(", ", names.Take(names.Count - 1)) + and + names.Last();
                }
            }
            return tiles;
        }

        /// <summary>
        /// Returns the country card key holding the group, or the group id itself when it belongs
        /// to no country card; null stays null.
        /// </summary>
        private string TileOf(string groupId)
        {
            return groupId == null ? null : landGroups.FirstOrDefault(
                kv => kv.Value.Any(g => g.Id == groupId)).Key ?? groupId;
        }

        private bool IsLandTile(PartGroup g)
        {
            return g != null && g.Id != null && landGroups.ContainsKey(g.Id);
        }

        /// <summary>
        /// A country card is on when at least one of its groups with a released part is live; a
        /// stadium card needs its group switched on and at least one wanted part; any other card
        /// follows its group switch.
        /// </summary>
        private bool TileOn(PartGroup g)
        {
            if (landGroups.TryGetValue(g.Id, out var list))
                return list.Any(x => x.Parts.Any(p => p.Versions.Count > 0) && Catalog.Choices.GroupLive(x.Id, 0));
            if (g.IsStadiums)
            {
                if (!Catalog.Choices.GroupOn(g.Id)) return false;
                return g.Parts.Any(Catalog.Choices.Wanted);
            }
            return Catalog.Choices.GroupOn(g.Id);
        }

        /// <summary>
        /// NL stacks its bands in rows, BE sets them side by side in columns; other countries get
        /// no flag.
        /// </summary>
        private static FrameworkElement Flag(string land)
        {
            Color[] c;
            if (land == "NL") c = new[]
            {
                Color.FromRgb(0xAE, 0x1C, 0x28), Colors.White, Color.FromRgb(0x21, 0x46, 0x8B)
            };
            else if (land == "BE") c = new[]
            {
                Colors.Black, Color.FromRgb(0xFD, 0xDA, 0x24), Color.FromRgb(0xEF, 0x33, 0x40)
            };
            else return null;
            var flag = new Grid { Width = 42, Height = 28, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 14) };
            for (int i = 0; i < 3; i++)
            {
                var band = new Border { Background = (Brush)new SolidColorBrush(c[i]) };
                if (land == "NL") { flag.RowDefinitions.Add(new RowDefinition()); Grid.SetRow(band, i); }
                else { flag.ColumnDefinitions.Add(new ColumnDefinition()); Grid.SetColumn(band, i); }
                flag.Children.Add(band);
            }
            // Rounds the flag's corners by clipping to the same 42 by 28 box.
            flag.Clip = new RectangleGeometry(new Rect(0, 0, 42, 28), 4, 4);
            return flag;
        }

        // One line under the national card, so the cup is not mistaken for the
        // whole country: how many of its files are on the chosen pc, or, where
        // there are none yet, that they are coming.
        private (string line, double frac) LandCount(PartGroup tile)
        {
            // Counts only stadiums that have a version: 3 of 5 on the PC gives "3 of 5 stadiums on
            // your PC" with fraction 0.6.
            if (tile.IsStadiums)
            {
                var all = tile.Parts.Where(p => p.Versions.Count > 0).ToList();
                int ours = all.Count(p => OnPc(p, null));
                return all.Count == 0
                    ? (T.S("Binnenkort", "Coming soon"), 0)
                    : (T.S($"{ours} van {all.Count} stadions op je pc",
                           $"{ours} of {all.Count} stadiums on your PC"),
                       (double)ours / all.Count);
            }
            // With 4 groups of which 3 have a release and 2 are live, this gives "2 of 3
            // competitions on · 1 coming soon" and fraction 0.67; no live group returns early so
            // nothing divides by zero.
            var cs = landGroups[tile.Id];
            var live = cs.Where(c => c.Parts.Any(p => p.Versions.Count > 0)).ToList();
            int on = live.Count(c => Catalog.Choices.GroupLive(c.Id, 0));
            int soon = cs.Count - live.Count;
            return live.Count == 0
                ? (T.S("In ontwikkeling", "In development"), 0)
                : (T.S($"{on} van {live.Count} competities aan", $"{on} of {live.Count} competitions on")
                   + (soon > 0 ? T.S($" · {soon} binnenkort", $" · {soon} coming soon") : ""),
                   (double)on / live.Count);
        }

        /// <summary>
        /// False without an environment; a part counts as on the PC when Catalog.Installed finds
        /// it.
        /// </summary>
        private bool OnPc(Part p, HashSet<string> enabled)
        {
            if (env == null) return false;
            return Catalog.Installed(p, env, enabled ?? (enabledNow = enabledNow ?? Setup.Enabled(env))) != null;
        }

        private FrameworkElement LandView(PartGroup tile, HashSet<string> enabled)
        {
            // Stored so OnPc calls during this render reuse the same set.
            enabledNow = enabled;
            if (tile.IsStadiums) return StadiumView(tile, enabled);
            var comps = landGroups[tile.Id];
            // An open competition from another country is dropped, and any open stadium is
            // cleared, so one strip at a time is open.
            if (openComp != null && comps.All(c => c.Id != openComp)) openComp = null;
            openStadium = null;
            var page = new StackPanel();
            int open = comps.FindIndex(c => c.Id == openComp);
            // Cards go in rows of two; the strip goes directly under the row holding the open
            // card, its pointer in column open - i. Open index 3 lands in row i = 2, pointer
            // column 1.
            for (int i = 0; i < comps.Count; i += 2)
            {
                var row = Columns(2);
                row.Margin = new Thickness(0, 0, 0, 12);
                for (int j = 0; j < 2 && i + j < comps.Count; j++)
                {
                    var card = CompCard(comps[i + j], enabled);
                    Grid.SetColumn(card, j * 2);
                    row.Children.Add(card);
                }
                page.Children.Add(row);
                if (open >= i && open < i + 2)
                    page.Children.Add(Strip(CompPanel(comps[open], enabled), open - i, 2, "c:" + openComp));
            }
            page.Children.Add(ModsHint());
            // Set after the strips are built, so Strip compared against the key of the previous
            // render.
            shownStrip = openComp != null ? "c:" + openComp : null;
            return page;
        }

        /// <summary>
        /// Places a 12 pixel gutter between columns, so n = 2 gives star, 12, star and item j sits
        /// in column j * 2.
        /// </summary>
        private static Grid Columns(int n)
        {
            var grid = new Grid();
            for (int i = 0; i < n; i++)
            {
                if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            return grid;
        }

        private Grid Strip(FrameworkElement content, int col, int cols, string key)
        {
            var strip = Columns(cols);
            strip.Tag = StripMark;
            strip.Margin = new Thickness(0, 0, 0, 16);
            var body = new Border
            {
                Background = StripBg,
                BorderBrush = Orange,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24, 20, 24, 22),
                Margin = new Thickness(0, 7, 0, 0),
                Child = content
            };
            // Spans every column and gutter.
            Grid.SetColumnSpan(body, cols * 2 - 1);
            strip.Children.Add(body);
            // The rotated square shows only its top and left border, forming an upward notch; the
            // body starts 7 lower so the notch overlaps its top edge.
            var pointer = new Border
            {
                Width = 14,
                Height = 14,
                Background = StripBg,
                BorderBrush = Orange,
                BorderThickness = new Thickness(1, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(45)
            };
            // Centres the notch over the opened card's column.
            Grid.SetColumn(pointer, col * 2);
            strip.Children.Add(pointer);
            // Only a strip whose key differs from the last shown one animates, so re-rendering
            // with the same strip open does not replay the fade.
            if (key != shownStrip) FadeIn(body, 0, -8, 0, 0.35, false);
            return strip;
        }

        private UIElement ModsHint()
        {
            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 6, 0, 0),
                Children = { Glyphs("\uE946", 14, Muted) }
            };
            line.Children.Add(new TextBlock
            {
                Text = T.S("  Eigen mods ernaast of een andere volgorde? Dat regel je in de ",
                           "  Own mods beside them or another order? You set that in the "),
                Foreground = Muted,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Opens the mod manager through ShowMods(true).
            var link = new Button
            {
                Style = (Style)FindResource("Link"),
                Content = "Mod Manager",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            link.Click += (s, e) => ShowMods(true);
            line.Children.Add(link);
            return line;
        }

        /// <summary>
        /// Null when the group names no other group or names itself; otherwise the group from the
        /// current catalog, or null when there is no catalog or no such id.
        /// </summary>
        private PartGroup NeedsOf(PartGroup g)
        {
            if (string.IsNullOrEmpty(g.NeedsGroup) || g.NeedsGroup == g.Id) return null;
            return catalog?.Groups.FirstOrDefault(x => x.Id == g.NeedsGroup);
        }

        /// <summary>
        /// True when no part has a version yet; an empty group also counts.
        /// </summary>
        private static bool Soon(PartGroup g)
        {
            return g.Parts.All(p => p.Versions.Count == 0);
        }

        /// <summary>
        /// Parts that cannot be switched off by the user.
        /// </summary>
        private static List<Part> Always(PartGroup g)
        {
            return g.Parts.Where(p => !p.Switchable).ToList();
        }
    }
}
