/*
 * Keeps the maximised window inside the monitor's work area, groups the player's own mods and
 * builds the Mod Manager page. For maximising, a window-message hook tells Windows the maximised
 * position and size, and FitMaximized pads Root by however far the frame still overhangs the work
 * area. For grouping, each mod gets a key in this order: a personal label, then a package folder,
 * then stadium content, then a test build. The key decides the title, the badge and the header
 * card, and a shared openGroups set remembers which groups are open. InitMods wires the page's
 * controls, and ShowMods and CompactOrder switch the page and its view and render it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Call this before the window gets its handle, because the hook is attached in
        /// SourceInitialized, when the HWND first exists. The StateChanged and SizeChanged handlers
        /// then pad the content again after every maximise or resize while maximised.
        /// </summary>
        void HookMaximize()
        {
            // WPF 4.8 houdt bij maximaliseren geen rekening met de taakbalk. De grens die de
            // besturingssystemen zelf praktisch gebruiken, houdt wèl rekening met de positie en de
            // grootte van een taakbalk die altijd zichtbaar blijft.
            SourceInitialized += delegate
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(MaximizeHook);
            };

            StateChanged += delegate { FitMaximized(); };
            SizeChanged += delegate { if (WindowState == WindowState.Maximized) FitMaximized(); };
        }

        /// <summary>
        /// Handles only WM_GETMINMAXINFO; other messages return zero with handled left false, so
        /// WPF still processes them. If no monitor or monitor info is found, the message is also
        /// left alone and Windows uses its default maximise size.
        /// </summary>
        IntPtr MaximizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;

            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
                return IntPtr.Zero;

            // The MINMAXINFO is copied out of lParam, changed, and written back with
            // StructureToPtr; Windows only reads the changes from lParam.
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            var work = info.rcWork;       // het deel van het scherm waar de taakbalk niet zit
            var whole = info.rcMonitor;
            // Equal rectangles mean no taskbar reserves space on this monitor, but one may still
            // be auto-hidden on it. A null edge matches no case, so the work area stays the full
            // monitor.
            if (work.Equals(whole))
            {
                // Een automatisch verbergende taakbalk tekent niets in de werkruimte. Er blijft
                // echter één pixel actief scherm over om de verborgen balk te kunnen oproepen; die
                // pixel mag dus niet onder het raam komen.
                switch (AutoHiddenTaskbarEdge(whole))
                {
                    case ABE_BOTTOM: work.Bottom--; break;   // onder
                    case ABE_TOP: work.Top++; break;      // boven
                    case ABE_LEFT: work.Left++; break;     // links
                    case ABE_RIGHT: work.Right--; break;    // rechts
                }
            }
            // ptMaxPosition is relative to the monitor, not the virtual desktop. Example: monitor
            // (1920,0)-(3840,1080) with work area (1920,0)-(3840,1040) gives position (0,0) and
            // size 1920×1040.
            mmi.ptMaxPosition.X = work.Left - whole.Left;
            mmi.ptMaxPosition.Y = work.Top - whole.Top;
            mmi.ptMaxSize.X = work.Right - work.Left;
            mmi.ptMaxSize.Y = work.Bottom - work.Top;
            Marshal.StructureToPtr(mmi, lParam, true);
            handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Root's margin absorbs whatever part of the maximised window frame lies outside the work
        /// area, so the visible content ends at the work area's edges. Leaving the maximised state
        /// resets the margin to zero.
        /// </summary>
        void FitMaximized()
        {
            if (WindowState != WindowState.Maximized) { Root.Margin = new Thickness(0); return; }

            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var monitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            // If the handle, window rectangle or monitor info is unavailable, a fixed 7-DIP margin
            // is used on every side.
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out var frame) || !GetMonitorInfo(monitor, ref info))
            { Root.Margin = new Thickness(7); return; }

            // GetWindowRect and rcWork are in device pixels, while WPF margins are in DIPs.
            // Example: a frame 8 px left of the work area at 150% scaling gives 8 / 1.5 ≈ 5.33
            // DIP. Sides where the frame stays inside the work area clamp to 0.
            var dpi = VisualTreeHelper.GetDpi(this);
            var work = info.rcWork;
            Root.Margin = new Thickness(
                Math.Max(0, work.Left - frame.Left) / dpi.DpiScaleX,
                Math.Max(0, work.Top - frame.Top) / dpi.DpiScaleY,
                Math.Max(0, frame.Right - work.Right) / dpi.DpiScaleX,
                Math.Max(0, frame.Bottom - work.Bottom) / dpi.DpiScaleY);
        }

        /// <summary>
        /// Returns an edge code only for an auto-hidden taskbar on the given screen. The codes
        /// match the switch in MaximizeHook: 0 left, 1 top, 2 right, 3 bottom.
        /// </summary>
        static int? AutoHiddenTaskbarEdge(RECT screen)
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            // Without the auto-hide bit, the taskbar is either always visible, and then rcWork
            // already accounts for it, or absent; so there is nothing to do.
            if (((int)SHAppBarMessage(ABM_GETSTATE, ref data) & ABS_AUTOHIDE) == 0) return null;
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == IntPtr.Zero) return ABE_BOTTOM;   // anders onder

            var taskbar = data.rc;
            // The rectangle overlap test keeps a taskbar on another monitor from trimming this
            // one; when they don't overlap the result is null.
            bool intersects = taskbar.Left < screen.Right && taskbar.Right > screen.Left &&
                              taskbar.Top < screen.Bottom && taskbar.Bottom > screen.Top;
            return intersects ? (int?)data.uEdge : null;
        }

        /// <summary>
        /// A null key means the mod is shown on its own. This holds for league mods, mods the
        /// player took out of their group, and mods for which StandsInFor returns something; the
        /// opt-out check sits here so that NaturalGroup still reports the group the mod would
        /// return to.
        /// </summary>
        string GroupKey(string name, string fullPath)
        {
            // hoort tot een groep
            if (LeagueMods.Is(name) || BrinemexOptions.Ungrouped(name) || StandsInFor(name) != null) return null;
            return NaturalGroup(name, fullPath);
        }

        // De groep waarin een mod staat zonder dat iemand hem erin heeft gezet: per pakket, of
        // de launcher zag in het bestand dat het een stadion is.
        static string NaturalGroup(string name, string fullPath)
        {
            // The result carries OwnGroupPrefix, so a personal label can never collide with a
            // package folder name, which carries PackageGroupPrefix.
            var own = BrinemexOptions.ModGroup(name);
            // een mod met een eigen groep hoort bij die groep en nergens anders
            return own != null ? OwnGroupPrefix + own : GroupOf(fullPath);
        }

        // De knop voor en in de menu die hem uit de groep haalt of erin terugzet: dezelfde rij,
        // dezelfde handeling, zelfde omschrijving.
        Button GroupButton(string name, string grouping, double size = 32)
        {
            // A null grouping means the row gets no button, so the caller has to allow for a null
            // return. "out" gives the take-out action and any other value gives put-back; both
            // store the choice and then call Render to rebuild.
            if (grouping == null) return null;
            bool outOf = grouping == "out";
            return RowButton(outOf ? "\uE8C6" : "\uE710",
                outOf ? T.S("Uit de groep halen: hij komt los onder de groep te staan","Take it out of the group: it goes on its own under the group")
                      : T.S("Terug in de groep zetten","Put it back in its group"),
                true, delegate { BrinemexOptions.SetUngrouped(name, outOf); Render(); }, size);
        }
        /// <summary>
        /// The same choice as GroupButton, offered as a context-menu item; null again means no
        /// item.
        /// </summary>
        MenuItem GroupMenuItem(string name, string grouping)
        {
            if (grouping == null) return null;
            bool outOf = grouping == "out";
            var it = new MenuItem { Header = outOf ? T.S("Uit de groep halen","Take out of the group")
                                                   : T.S("Terug in de groep zetten","Put back in its group") };
            it.Click += delegate { BrinemexOptions.SetUngrouped(name, outOf); Render(); };
            return it;
        }

        /// <summary>
        /// The first folder below a "ZENDETIA-pakketten" folder names the package group, matched
        /// case-insensitively. Example: C:\Games\ZENDETIA-pakketten\Kits\home.fifamod gives
        /// PackageGroupPrefix + "Kits". A file lying directly in ZENDETIA-pakketten has no further
        /// separator, so it falls through to the stadium and test-build checks. A package group
        /// therefore always takes precedence over those two.
        /// </summary>
        static string GroupOf(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return null;
            // de mapnaam waarin het pakket onder ZENDETIA-pakketten staat, is de naam van de groep
            string marker = Path.DirectorySeparatorChar + "ZENDETIA-pakketten" + Path.DirectorySeparatorChar;
            int i = fullPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                string rest = fullPath.Substring(i + marker.Length);
                int slash = rest.IndexOf(Path.DirectorySeparatorChar);
                if (slash > 0) return PackageGroupPrefix + rest.Substring(0, slash);
            }
            if (IsStadiumMod(fullPath)) return StadiumGroup;
            if (IsTestBuild(fullPath)) return TestGroup;
            return null;
        }

        /// <summary>
        /// stadiumMods caches the verdict per path together with the last write time and size, so
        /// the file is only reread when one of those changes. The lock only guards the dictionary;
        /// two callers may both read the same file, and both then store the same verdict.
        /// </summary>
        internal static bool IsStadiumMod(string path)
        {
            // Een mod met minstens 20 stadionbestanden is een stadionpakket; het oordeel blijft
            // bewaard zolang het bestand niet verandert.
            try
            {
                var f = new FileInfo(path);
                if (!f.Exists) return false;
                var same = f.LastWriteTimeUtc; long size = f.Length;
                lock (stadiumMods)
                {
                    if (stadiumMods.TryGetValue(path, out var known) && known.Item1 == same && known.Item2 == size) return known.Item3;
                }
                // Only entries whose name starts with content/worlds/stadiums/ count, ignoring
                // case. Entries with a null name are skipped, and 19 matches are still not enough.
                bool v = FifamodFile.Read(path, 0).EbxEntries.Count(e => e.Name != null && e.Name.StartsWith("content/worlds/stadiums/", StringComparison.OrdinalIgnoreCase)) >= 20;
                lock (stadiumMods) { stadiumMods[path] = (same, size, v); }
                return v;
            }
            catch (Exception) { return false; }
        }

        // Een testbuild herken je aan de bestandsnaam (eindigt op -testN) of aan de versie
        // binnenin (testN).
        static bool IsTestBuild(string fullPath)
        {
            // The file name rule needs "-test", digits and at most one letter at the very end,
            // ignoring case. "kits-test3b" matches, "kits-test" and "kits-test3-final" do not. A
            // missing Meta or Version counts as an empty string, which never matches.
            return Regex.IsMatch(Path.GetFileNameWithoutExtension(fullPath) ?? "", @"-test\d+[a-z]?$",
                                 RegexOptions.IgnoreCase) ||
                   Regex.IsMatch((Meta(fullPath)?.Version ?? "").Trim(), @"^test\d+[a-z]?$",
                                 RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The fixed keys are checked before the prefixes. Prefixed keys lose their prefix, and a
        /// key of any other form is shown unchanged.
        /// </summary>
        static string GroupTitle(string key)
        {
            if (key == StadiumGroup) return T.S("Stadions","Stadiums");
            if (key == TestGroup) return T.S("Testbuilds","Test builds");
            if (key.StartsWith(OwnGroupPrefix, StringComparison.Ordinal)) return key.Substring(OwnGroupPrefix.Length);
            return key.StartsWith(PackageGroupPrefix, StringComparison.Ordinal) ? key.Substring(PackageGroupPrefix.Length) : key;
        }

        // Een pakketgroep toont het eerste logo van haar mods; de andere groepen een eigen teken.
        Border GroupHeader(string key, List<(string name, string full, bool on, bool locked)> members, bool compact,
                           bool canUp, bool canDown)
        {
            // The subtitle counts members that are on, in singular or plural. Example: three
            // members of which two are on give "3 mods · 2 on", and one member gives "1 mod · …".
            bool open = openGroups.Contains(key);
            int onCount = members.Count(m => m.on);
            string sub = T.S(members.Count + " mod" + (members.Count == 1 ? "" : "s") + " · " + onCount + " aan",
                             members.Count + " mod" + (members.Count == 1 ? "" : "s") + " · " + onCount + " on");

            // The full view builds its own four columns: arrow, icon, name that takes the rest,
            // and actions. The compact view relies on the columns that LineGrid provides, and
            // there the text spans columns 2 and 3 and the actions sit in column 4.
            var grid = compact ? LineGrid() : new Grid();
            if (!compact)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });      // pijl
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });      // icoon
                grid.ColumnDefinitions.Add(new ColumnDefinition());                                   // naam
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });         // acties
            }
            // open: pijl omlaag, dicht: pijl naar rechts
            var chev = Glyphs(open ? "\uE70D" : "\uE76C", compact ? 12 : 14, Soft);
            chev.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(chev);
            // The logo is the first member icon that Meta returns, in member order, and it is used
            // only for package groups. Every other group, and a package group without any icon,
            // gets a glyph on a raised square at 42% of the badge size (50 → 21).
            var pic = members.Select(m => Meta(m.full)?.Icon).FirstOrDefault(i => i != null);
            FrameworkElement badge;
            if (key.StartsWith(PackageGroupPrefix, StringComparison.Ordinal) && pic != null)
            {
                badge = ModIcon(pic, compact ? 26 : 50);
            }
            else
            {
                double s = compact ? 26 : 50;
                var glyph = Glyphs(key == StadiumGroup ? "\uE80F"
                           : key == TestGroup ? "\uE90F"
                           : key.StartsWith(OwnGroupPrefix, StringComparison.Ordinal) ? "\uE8B7"
                           : "\uE7B8",
                    s * 0.42, OrangeText);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                badge = new Border { Width = s, Height = s, CornerRadius = new CornerRadius(compact ? 6 : 10),
                    Background = Raised, Child = glyph, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            }
            Grid.SetColumn(badge, 1); grid.Children.Add(badge);

            if (compact)
            {
                var txt = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                txt.Inlines.Add(new Run(GroupTitle(key)));
                txt.Inlines.Add(new Run("   " + sub) { Foreground = Muted, FontWeight = FontWeights.Normal, FontSize = 12.5 });
                Grid.SetColumn(txt, 2); Grid.SetColumnSpan(txt, 2); grid.Children.Add(txt);

                var tail = Actions();
                Grid.SetColumn(tail, 4); grid.Children.Add(tail);
            }
            else
            {
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(new TextBlock { Text = GroupTitle(key), FontSize = 16, FontWeight = FontWeights.SemiBold });
                stack.Children.Add(new TextBlock { Text = sub, Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(stack, 2); grid.Children.Add(stack);
                var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                right.Children.Add(new TextBlock { Text = open ? T.S("Inklappen","Fold") : T.S("Uitklappen","Unfold"),
                                                   Foreground = Muted, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
                right.Children.Add(Actions());
                Grid.SetColumn(right, 3); grid.Children.Add(right);
            }

            Border card = compact
                ? CompactRow(grid, 1)
                : new Border { Child = grid, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 8) };
            // CompactRow's result gets a transparent background here, so a compact group header
            // has no fill of its own.
            if (compact) card.Background = Brushes.Transparent;
            card.Cursor = Cursors.Hand;
            // The tooltip lists every member, a filled dot for on and an open dot for off,
            // followed by the Meta title or, failing that, the file name without extension.
            card.ToolTip = string.Join("\n", members.Select(m => (m.on ? "● " : "○ ") + (Meta(m.full)?.Title ?? Path.GetFileNameWithoutExtension(m.name))));
            card.MouseLeftButtonUp += delegate
            {
                // HashSet.Add returns false when the key is already open, and in that case the key
                // is removed instead, so a click toggles it. openGroups is shared with
                // HomeGroupCard, so both views keep the same open state.
                if (!openGroups.Add(key)) openGroups.Remove(key);
                RenderOwnMods();
            };
            return card;

            // De ▲▼ horen bij de groep als geheel.
            StackPanel Actions()
            {
                // Cleaning asks first only when NeedFresh() is true. Any answer other than Yes
                // aborts; otherwise the clean dialog gets the names of exactly this group's
                // members. Render is queued at ApplicationIdle so the list is rebuilt once the
                // modal dialog has closed.
                var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                acts.Children.Add(RowButton("\uEA99", T.S("Oude bestanden van een eerdere versie uit de spelmap opruimen: alleen deze groep","Clean up old files from an earlier version from the game folder: this group only"), true,
                                            delegate { if (ModsStale() && Ask(T.S("Eerst even opslaan?","Save first?"), T.S("Een groep opschonen gebruikt de volgorde zoals die NU staat, dus wat je aan het verplaatsen bent gaat dan verloren. Eerst ergens kiezen om op te slaan, of eerst de mods toepassen?","Cleaning a group uses the order as it is NOW, so what you are moving would be lost. First pick somewhere to save, or apply the mods first?"), T.S("Eerst opslaan...","Save first...")) != MessageBoxResult.Yes) return; new CleanWindow(this, members.Select(m => m.name).ToList()).ShowDialog();
                                            Dispatcher.BeginInvoke(new Action(Render), System.Windows.Threading.DispatcherPriority.ApplicationIdle); }, compact ? 26 : 50));
                // The group switch shows on when at least one member is on. canUp and canDown come
                // from the caller, so the first and last groups can leave out the arrow that has
                // nowhere to go.
                acts.Children.Add(RowSwitch(members.Any(m => m.on)));
                if (canUp) acts.Children.Add(RowButton("\uE70E", T.S("De hele groep gaat een plek hoger: wie lager staat, wint straks het botsen", "The whole group moves up one place: whoever is lower down wins the clash"),
                                 false, delegate { SwapOwnMods(0, false); }, compact ? 26 : 50));
                if (canDown) acts.Children.Add(RowButton("\uE70D", T.S("De hele groep gaat een plek lager: deze wint straks het botsen", "The whole group moves down one place: it wins the clash"),
                                 false, delegate { SwapOwnMods(0, true); }, compact ? 26 : 50));
                return acts;
            }
        }

        // Een mod in een groep schuift iets naar rechts: compact binnen de regel, anders de hele kaart.
        static void Indent(UIElement row, bool compact)
        {
            // Only Border rows are shifted and other elements are left as they are. The shift adds
            // to the current value, so a row indented twice moves twice as far.
            var box = row as Border;
            if (box == null) return;
            if (compact)
                box.Padding = new Thickness(box.Padding.Left + 26, box.Padding.Top, box.Padding.Right, box.Padding.Bottom);
            else
                box.Margin = new Thickness(box.Margin.Left + 30, box.Margin.Top, box.Margin.Right, box.Margin.Bottom);
        }

        // De groepskaart op de startpagina: teken of logo links, pijl rechts, klik klapt open of dicht.
        Border HomeGroupCard(string key, List<(string name, string full, bool on, bool locked)> members)
        {
            bool open = openGroups.Contains(key);
            int onCount = members.Count(m => m.on);

            // DockPanel needs docked children added before the last child: the chevron on the
            // right and the badge on the left come first, and the text stack, added last, fills
            // the space between them.
            var dock = new DockPanel();
            var chev = Glyphs(open ? "\uE70D" : "\uE76C", 12, Soft);
            chev.VerticalAlignment = VerticalAlignment.Center;
            chev.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(chev, Dock.Right);
            dock.Children.Add(chev);

            var pic = members.Select(m => Meta(m.full)?.Icon).FirstOrDefault(i => i != null);
            FrameworkElement badge;
            if (key.StartsWith(PackageGroupPrefix, StringComparison.Ordinal) && pic != null)
            {
                badge = ModIcon(pic, 36);
            }
            else
            {
                var glyph = Glyphs(key == StadiumGroup ? "\uE80F"
                           : key == TestGroup ? "\uE90F"
                           : key.StartsWith(OwnGroupPrefix, StringComparison.Ordinal) ? "\uE8B7"
                           : "\uE7B8",
                    15, OrangeText);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                badge = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = Raised, Child = glyph };
            }
            badge.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(badge, Dock.Left);
            dock.Children.Add(badge);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = GroupTitle(key), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // This subtitle always says "mods", even for a single member, unlike the mods page
            // header.
            stack.Children.Add(new TextBlock { Text = T.S(members.Count + " mods · " + onCount + " aan", members.Count + " mods · " + onCount + " on"),
                                               FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 2, 0, 0) });
            dock.Children.Add(stack);

            var card = new Border { Child = dock, Background = Panel, CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 9, 14, 9), Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand };
            card.ToolTip = string.Join("\n", members.Select(m => (m.on ? "● " : "○ ") + (Meta(m.full)?.Title ?? Path.GetFileNameWithoutExtension(m.name))));
            card.MouseLeftButtonUp += delegate
            {
                // Both toggle orders are the same in effect. The mods page is rendered again only
                // when it is visible, so both views reflect the new open state.
                if (!openGroups.Remove(key)) openGroups.Add(key);
                RenderOwnMods();
                if (modsShown) RenderModsPage();
            };
            return card;
        }

        // De eigen mods uit de Mod Manager: vergrendelde mods en alles wat in een groep meegaat.
        List<(string name, string full, bool on, bool locked)> CollectOwnMods()
        {
            // GroupKey is handed to KeepGroupsTogether so the load order is grouped by the same
            // rules as the display; a log line is written only when that call returns true.
            RefreshOverrides();
            if (env?.FmmDir != null && Setup.KeepGroupsTogether(env, GroupKey))
                LogFile.Write("• " + T.S("Mod Manager: de mods van een groep achter elkaar gezet in de laadvolgorde", "Mod Manager: a group's mods put together in the load order"));
            // Without a Mod Manager folder the result is an empty list, not null, so callers can
            // iterate it directly.
            if (env?.FmmDir == null) return new List<(string name, string full, bool on, bool locked)>();
            // Only locked mods (Item4) and mods for which StandsInFor finds something are kept.
            return Setup.GetConfiguredMods(env).Where(x => x.Item4 || StandsInFor(x.Item1) != null).ToList();
        }

        void InitMods()
        {
            SmoothScroll.Attach(ModsScroll);
            ModsTop.Click += delegate { ShowMods(!modsShown); };
            ModsBack.Click += delegate { ShowMods(false); };
            OwnModsBtn.Click += delegate { ShowMods(true); };
            ModsAddBtn.Click += async delegate { await PickOwnMods(); };
            ModsActionBtn.Click += async delegate { await Work(PrimaryBtn, primary, primaryDoing, ModsActionBtn); };
            // A click on the drop area is ignored while busy is set. Drag and hover both light the
            // area, and leaving or dropping turns it off.
            ModsDrop.MouseLeftButtonUp += async delegate { if (!busy) await PickOwnMods(); };
            ModsDrop.DragEnter += delegate { DropLit(true); };
            ModsDrop.DragLeave += delegate { DropLit(false); };
            ModsDrop.Drop += delegate { DropLit(false); };
            ModsDrop.MouseEnter += delegate { DropLit(true); };
            ModsDrop.MouseLeave += delegate { DropLit(false); };
            // A width of 0, as when the page is collapsed, is skipped so the layout is not fitted
            // to nothing.
            ModsScroll.SizeChanged += (s, e) => { if (e.NewSize.Width > 0) FitWide(e.NewSize.Width); };
            KeyDown += (s, e) => { if (e.Key == Key.Escape && modsShown) ShowMods(false); };
            ModsViewFull.Click += delegate { CompactOrder(false, true); };
            ModsViewCompact.Click += delegate { CompactOrder(true, true); };
            // Applies the stored view without saving, since the value came from the stored option
            // in the first place.
            CompactOrder(BrinemexOptions.ModsCompact, false);
        }

        /// <summary>
        /// The setting is written only when it actually changes. The active view button gets Tag
        /// "on" and the other null, and the compact view hides the order explanation and shrinks
        /// the drop area's padding.
        /// </summary>
        void CompactOrder(bool on, bool save = true)
        {
            compactOrder = on;
            if (save && BrinemexOptions.ModsCompact != on) BrinemexOptions.ModsCompact = on;
            ModsViewFull.Tag = on ? null : "on";
            ModsViewCompact.Tag = on ? "on" : null;
            ModsOrderAbout.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            ModsDropBody.Margin = on ? new Thickness(20, 12, 20, 12) : new Thickness(20, 26, 20, 26);
            // Before the page is shown and the window loaded, only the controls are updated;
            // setting modsFresh makes the next render rebuild the list.
            if (!modsShown || !IsLoaded) return;
            modsFresh = true;
            RenderModsPage();
        }

        void ModsTexts()
        {
            // These two titles are set the same in every language; the other texts each come in a
            // Dutch and an English version.
            ModsTopText.Text = "Mod Manager";
            ModsTitle.Text = "MOD MANAGER";
            ModsTop.ToolTip = T.S("Je mods: aan of uit, de volgorde en wat er botst", "Your mods: on or off, their order and what clashes");
            ModsBack.Content = T.S("← Terug", "← Back");
            ModsAddText.Text = T.S("Mod toevoegen", "Add mod");
            ModsAbout.Text = T.S("ZENDETIA en je eigen mods, in de volgorde waarin de launcher ze laadt. Zet ze aan of uit, verander de volgorde en zie welke mods elkaar overschrijven.",
                                 "ZENDETIA and your own mods, in the order the launcher loads them. Switch them on or off, change the order and see which mods overwrite each other.");
            ModsOrderTitle.Text = T.S("LAADVOLGORDE", "LOAD ORDER");
            ModsOrderHint.Text = T.S("Lager in de lijst = telt zwaarder", "Lower in the list = counts more");
            ModsOrderAbout.Text = T.S("Eerst je eigen mods van boven naar beneden, dan ZENDETIA. Veranderen twee mods hetzelfde bestand, dan wint de mod die lager staat: ZENDETIA wint dus altijd. De database, competities en een paar tabellen voegt de launcher samen: daar wint niemand, dat telt niet als botsing.",
                                      "Your own mods first, from top to bottom, then ZENDETIA. When two mods change the same file, the one lower down wins: so ZENDETIA always wins. The launcher merges the database, competitions and a few tables: nobody wins there, that is no clash.");
            ModsViewFullText.Text = T.S("Uitgebreid", "Detailed");
            ModsViewCompactText.Text = T.S("Compact", "Compact");
            ModsViewFull.ToolTip = T.S("Elke mod als kaart, met zijn beschrijving en wat hij overschrijft", "Each mod as a card, with its description and what it overwrites");
            ModsViewCompact.ToolTip = T.S("Elke mod op één regel: de hele volgorde in één oogopslag", "Each mod on one line: the whole order at a glance");
            ModsDropSub.Text = T.S("of klik om ze op je pc te kiezen", "or click to pick them on your PC");
            OwnModsBtn.Content = T.S("Beheren →", "Manage →");
        }

        void ShowMods(bool on)
        {
            // Asking for the current state does nothing, so the page is not rebuilt and the fade
            // is not repeated. Opening closes settings first, and the main Scroll and ModsScroll
            // are never visible together.
            if (modsShown == on) return;
            if (on) ShowSettings(false);
            modsShown = on;
            ModsTop.Tag = on ? "on" : null;
            Scroll.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            ModsScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            modsFresh = true;
            // Own mods are collected and the page rendered only after the window has loaded;
            // before that, the page is only made visible, scrolled to the top and faded in.
            if (IsLoaded)
            {
                ownMods = CollectOwnMods();
                RenderModsPage();
            }
            ModsScroll.ScrollToTop();
            FadeIn(ModsPage, 0, 14, 0, 0.5, true);
        }
    }
}
