/*
 * Maps catalog parts to line icons, keeps a borderless window inside the monitor's work area when
 * maximized, and builds the mod manager page. HookMaximize adds a window-procedure hook once the
 * handle exists; the hook answers WM_GETMINMAXINFO with the nearest monitor's work area, and
 * FitMaximized then pads Root by any frame overhang that remains. On the mods side, InitMods wires
 * the buttons and drop zone, ShowMods swaps the page in and collects the own mods, and
 * RenderModsPage draws the ZENDETIA row followed by each own mod. The fields modsShown, modsFresh,
 * compactOrder and ownMods carry the page state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        // Met ResizeMode=CanResize zou Maximize de hele schermruimte nemen,

        // de taakbalk weg. Dat hook haalt de borg uit het mtonitor van dit

        // venster, en maximaliseert hém, de randloze knop blijft zo.

        private const int WM_GETMINMAXINFO = 0x0024;

        /// <summary>
        /// Makes MonitorFromWindow fall back to the nearest monitor, so a window that lies off
        /// every screen still gets one.
        /// </summary>
        private const int MONITOR_DEFAULTTONEAREST = 2;

        private const int ABM_GETSTATE = 4;

        private const int ABM_GETTASKBARPOS = 5;

        /// <summary>
        /// Bit tested in the ABM_GETSTATE result to see whether the taskbar auto-hides.
        /// </summary>
        private const int ABS_AUTOHIDE = 1;



        /// <summary>
        /// Edge codes returned in APPBARDATA.uEdge and matched in MaximizeHook to pick which side
        /// of the work area to trim.
        /// </summary>
        private const int ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2, ABE_BOTTOM = 3;



        /// <summary>
        /// modsFresh tells the next RenderModsPage to fade its rows in; that call then clears it.
        /// </summary>
        private bool modsShown, modsFresh;

        /// <summary>
        /// Persisted through BrinemexOptions.ModsCompact by CompactOrder.
        /// </summary>
        private bool compactOrder;     // aan/uit: elke mod op één regel

        private Dictionary<string, List<(string file, int version, bool fixer)>> clashes;
        private string clashesFor;

        private System.Threading.Tasks.Task clashTask;

        private bool settingsShown, settingsFresh;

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

        /// <summary>
        /// busy blocks the drop zone's click from opening the file picker.
        /// </summary>
        private bool busy, running, closed;

        private string autoUpdating;

        private string group;

        private Part openPart;

        private string shownGroup, shownOpen;

        private EventHandler columnTick;

        private double barWidth;

        private Level shown;

        private bool justInstalled, justNewCareer;

        /// <summary>
        /// ModsActionBtn passes primary and primaryDoing to Work together with PrimaryBtn, so the
        /// mods page runs the same action as the main button.
        /// </summary>
        private Func<Task> primary;

        private string primaryDoing;

        const double Pace = 0.6;

        const string Discord = "https://discord.gg/example";

        bool updatesShown, queueSoon;

        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("shell32.dll")] static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);

        /// <summary>
        /// Precedence: a raw "icon" string found in IconNames wins, unless it maps to "audio" while
        /// the part has a kind icon. After that comes the kind icon, then the group fallbacks, then
        /// "onderdeel". For example, a raw icon of " audio " is trimmed to "audio", but a file kind
        /// with an entry in IconOfKind still takes over.
        /// </summary>
        static string IconKey(Part p)
        {
            // The "as string" cast treats a missing or non-string value as no icon.
            var icon = p.Raw?["icon"] as string;
            if (icon != null && IconNames.TryGetValue(icon.Trim(), out var name)
                && (name != "audio" || KindIcon(p) == null))
                return name;
            var kind = KindIcon(p);
            if (kind != null) return kind;
            if (string.Equals(p.Group, "stadions", StringComparison.OrdinalIgnoreCase)) return "stadion";
            if (string.Equals(p.Group, "sfeer", StringComparison.OrdinalIgnoreCase)) return "audio";
            return "onderdeel";
        }

        static string KindIcon(Part p)
        {
            // Uses the chosen Target version, or else the first listed one; with no versions the
            // lookup falls through to the part's Id.
            var version = p.Target ?? p.Versions.FirstOrDefault();
            var kind = version?.File?.Kind;
            if (kind != null && IconOfKind.TryGetValue(kind, out var icon)) return icon;
            var id = p.Id ?? "";
            // The Id is tried as a kind first and as an icon name second; null means no kind-based
            // icon.
            return IconOfKind.TryGetValue(id, out icon) || IconNames.TryGetValue(id, out icon) ? icon : null;
        }

        /// <summary>
        /// An explicit "image" string wins; otherwise the picture is looked up by icon key, and the
        /// result is null when that key has none.
        /// </summary>
        static string PartPicture(Part p)
        {
            var image = p.Raw?["image"] as string;
            if (!string.IsNullOrEmpty(image)) return image;
            return PictureOfIcon.TryGetValue(IconKey(p), out var picture) ? picture : null;
        }

        static FrameworkElement PartIcon(Part p, double size, Brush color) => LineIcon(IconKey(p), size, color);

        static FrameworkElement LineIcon(string key, double size, Brush color)
        {
            // A key without a path falls back to the "onderdeel" geometry, so an unknown key still
            // draws something.
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(IconPaths.TryGetValue(key, out var data) ? data : IconPaths["onderdeel"]),
                Stroke = color,
                StrokeThickness = 1.9,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // The icon paths are drawn on a 24×24 canvas; the Viewbox scales that canvas to the
            // requested size at any value.
            var canvas = new Canvas { Width = 24, Height = 24, Children = { path } };
            return new Viewbox
            {
                Width = size, Height = size, Child = canvas,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        void HookMaximize()
        {
            // The hook can only be added in SourceInitialized, because the window handle does not
            // exist before then.
            SourceInitialized += (s, e) =>
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(MaximizeHook);
            // Both StateChanged and SizeChanged rerun FitMaximized, so the margin is reset on
            // restore and recomputed while maximized.
            StateChanged += (s, e) => FitMaximized();
            SizeChanged += (s, e) =>
            {
                if (WindowState == WindowState.Maximized) FitMaximized();
            };
        }

        IntPtr MaximizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // All other messages pass through with handled left false, so normal processing
            // continues.
            if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            // If the monitor info cannot be read, the default maximize size stays in place.
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            RECT work = info.rcWork, screen = info.rcMonitor;
            // When the work area equals the whole monitor, no taskbar space is reserved, so the
            // window leaves a one-pixel strip on the edge where an auto-hidden taskbar sits.
            if (work.Equals(screen))
            {
                var edge = AutoHiddenTaskbarEdge(screen);
                if (edge == ABE_BOTTOM) work.Bottom--;
                else if (edge == ABE_TOP) work.Top++;
                else if (edge == ABE_LEFT) work.Left++;
                else if (edge == ABE_RIGHT) work.Right--;
            }
            // ptMaxPosition is relative to the monitor's origin. Example: monitor 1920..3840 by
            // 0..1080 with a 40-pixel bottom taskbar gives a position of (0,0) and a size of
            // 1920×1040.
            mmi.ptMaxPosition.X = work.Left - screen.Left;
            mmi.ptMaxPosition.Y = work.Top - screen.Top;
            mmi.ptMaxSize.X = work.Right - work.Left;
            mmi.ptMaxSize.Y = work.Bottom - work.Top;
            // Writes the struct back into the buffer lParam points to; handled = true keeps the
            // default handler from overwriting it.
            Marshal.StructureToPtr(mmi, lParam, true);
            handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Insets Root by however far the maximized window extends past the work area, converted
        /// from pixels to device-independent units.
        /// </summary>
        void FitMaximized()
        {
            // A window that is not maximized needs no inset.
            if (WindowState != WindowState.Maximized)
            {
                Root.Margin = new Thickness(0);
                return;
            }
            var hwnd = new WindowInteropHelper(this).Handle;
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            // If the handle or the rectangles cannot be read, a uniform 7-unit margin is used
            // instead.
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT window) || !GetMonitorInfo(monitor, ref info))
            {
                Root.Margin = new Thickness(7);
                return;
            }
            var dpi = VisualTreeHelper.GetDpi(this);
            var work = info.rcWork;
            // Example: window left edge at -8 and work area at 0 gives 8 pixels; at 150% scale
            // that is a margin of 8 / 1.5 ≈ 5.33.
            Root.Margin = new Thickness(
                Math.Max(0, work.Left - window.Left) / dpi.DpiScaleX,
                Math.Max(0, work.Top - window.Top) / dpi.DpiScaleY,
                Math.Max(0, window.Right - work.Right) / dpi.DpiScaleX,
                Math.Max(0, window.Bottom - work.Bottom) / dpi.DpiScaleY);
        }

        /// <summary>
        /// Returns an edge only when the taskbar auto-hides and its rectangle overlaps this
        /// monitor; if the position query fails, bottom is assumed.
        /// </summary>
        static int? AutoHiddenTaskbarEdge(RECT screen)
        {
            var bar = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            if (((int)SHAppBarMessage(ABM_GETSTATE, ref bar) & ABS_AUTOHIDE) == 0) return null;
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref bar) == IntPtr.Zero) return ABE_BOTTOM;
            var rc = bar.rc;
            bool onScreen = rc.Left < screen.Right && rc.Right > screen.Left
                && rc.Top < screen.Bottom && rc.Bottom > screen.Top;
            return onScreen ? bar.uEdge : (int?)null;
        }

        /// <summary>
        /// After RefreshOverrides, keeps the configured mods whose fourth flag is set or for which
        /// StandsInFor returns something; the list is empty while FmmDir is unknown.
        /// </summary>
        List<(string, string, bool, bool)> CollectOwnMods()
        {
            RefreshOverrides();
            if (env?.FmmDir == null) return new List<(string, string, bool, bool)>();
            return Setup.GetConfiguredMods(env)
                .Where(x => x.Item4 || StandsInFor(x.Item1) != null)
                .ToList();
        }

        void InitMods()
        {
            SmoothScroll.Attach(ModsScroll);
            ModsTop.Click += (s, e) => ShowMods(!modsShown);
            ModsBack.Click += (s, e) => ShowMods(false);
            OwnModsBtn.Click += (s, e) => ShowMods(true);
            ModsAddBtn.Click += async (s, e) => await PickOwnMods();
            // Delegates to Work with PrimaryBtn, primary and primaryDoing, so both buttons trigger
            // the same task.
            ModsActionBtn.Click += async (s, e) => await Work(PrimaryBtn, primary, primaryDoing, ModsActionBtn);
            ModsDrop.MouseLeftButtonUp += async (s, e) =>
            {
                if (!busy) await PickOwnMods();
            };
            ModsDrop.DragEnter += (s, e) => DropLit(true);
            ModsDrop.DragLeave += (s, e) => DropLit(false);
            // In these handlers, Drop only clears the highlight.
            ModsDrop.Drop += (s, e) => DropLit(false);
            ModsDrop.MouseEnter += (s, e) => DropLit(true);
            ModsDrop.MouseLeave += (s, e) => DropLit(false);
            ModsScroll.SizeChanged += (s, e) =>
            {
                // Zero widths from collapsed layout passes are skipped.
                if (e.NewSize.Width > 0) FitWide(e.NewSize.Width);
            };
            KeyDown += (s, e) =>
            {
                // Escape only closes the page while it is open.
                if (e.Key == Key.Escape && modsShown) ShowMods(false);
            };
            ModsViewFull.Click += (s, e) => CompactOrder(false, true);
            ModsViewCompact.Click += (s, e) => CompactOrder(true, true);
            // Applies the stored preference with save false, so startup never writes the option
            // back.
            CompactOrder(BrinemexOptions.ModsCompact, false);
        }

        /// <summary>
        /// A Tag of "on" marks the active toggle button. The option is written only when it
        /// changes, and the list is redrawn with a fade only while the page is visible and loaded.
        /// </summary>
        void CompactOrder(bool on, bool save = true)
        {
            compactOrder = on;
            if (save && BrinemexOptions.ModsCompact != on) BrinemexOptions.ModsCompact = on;
            ModsViewFull.Tag = on ? null : "on";
            ModsViewCompact.Tag = on ? "on" : null;
            ModsOrderAbout.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            ModsDropBody.Margin = on ? new Thickness(20, 12, 20, 12) : new Thickness(20, 26, 20, 26);
            if (!modsShown || !IsLoaded) return;
            modsFresh = true;
            RenderModsPage();
        }

        void ModsTexts()
        {
            ModsTopText.Text = "Mod Manager";
            ModsTitle.Text = "MOD MANAGER";
            ModsTop.ToolTip = T.S("Je mods: aan of uit, de volgorde en wat er botst",
                "Your mods: on or off, their order and what clashes");
            ModsBack.Content = T.S("← Terug", "← Back");
            ModsAddText.Text = T.S("Mod toevoegen", "Add mod");
            ModsAbout.Text = T.S(
                "ZENDETIA en je eigen mods, in de volgorde waarin de launcher ze laadt. Zet ze aan of uit, verander de volgorde en zie welke mods elkaar overschrijven.",
                "ZENDETIA and your own mods, in the order the launcher loads them. Switch them on or off, change the order and see which mods overwrite each other.");
            ModsOrderTitle.Text = T.S("LAADVOLGORDE", "LOAD ORDER");
            ModsOrderHint.Text = T.S("Lager in de lijst = telt zwaarder", "Lower in the list = counts more");
            ModsOrderAbout.Text = T.S(
                "Eerst ZENDETIA, dan je eigen mods van boven naar beneden. Veranderen twee mods hetzelfde bestand, dan wint de mod die lager staat. De database, competities en een paar tabellen voegt de launcher samen: daar wint niemand, dat telt niet als botsing.",
                "ZENDETIA first, then your own mods from top to bottom. When two mods change the same file, the one lower down wins. The launcher merges the database, competitions and a few tables: nobody wins there, that is no clash.");
            ModsViewFullText.Text = T.S("Uitgebreid", "Detailed");
            ModsViewCompactText.Text = T.S("Compact", "Compact");
            ModsViewFull.ToolTip = T.S("Elke mod als kaart, met zijn beschrijving en wat hij overschrijft",
                "Each mod as a card, with its description and what it overwrites");
            ModsViewCompact.ToolTip = T.S("Elke mod op één regel: de hele volgorde in één oogopslag",
                "Each mod on one line: the whole order at a glance");
            ModsDropSub.Text = T.S("of klik om ze op je pc te kiezen", "or click to pick them on your PC");
            OwnModsBtn.Content = T.S("Beheren →", "Manage →");
        }

        void ShowMods(bool on)
        {
            // Repeated calls with the same state do nothing; opening the page closes the settings
            // page first.
            if (modsShown == on) return;
            if (on) ShowSettings(false);
            modsShown = on;
            ModsTop.Tag = on ? "on" : null;
            Scroll.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            ModsScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            modsFresh = true;
            // Before load, nothing is collected or rendered, but the scroll reset and fade still
            // run.
            if (IsLoaded)
            {
                ownMods = CollectOwnMods();
                RenderModsPage();
            }
            ModsScroll.ScrollToTop();
            FadeIn(ModsPage, 0, 14, 0, 0.5, true);
        }

        void RenderModsTop()

        {

            // Counts mods with the third flag set; the badge is hidden at zero. Example: 1 gives
            // "1 own mod on", 3 gives "3 own mods on".
            int onUnits = ownMods.Count(m => m.Item3);

            ModsTopCount.Visibility = onUnits > 0 ? Visibility.Visible : Visibility.Collapsed;

            ModsTopCountText.Text = onUnits.ToString();

            ModsTopCount.ToolTip = T.S($"{onUnits} eigen mod{(onUnits == 1 ? "" : "s")} aan",

                $"{onUnits} own mod{(onUnits == 1 ? "" : "s")} on");

        }

        void DropLit(bool lit)

        {

            ModsDropEdge.Stroke = lit ? Orange : Edge;

            ModsDropGlyph.Foreground = lit ? OrangeText : Muted;

        }

        void RenderModsPage()

        {

            // ModsSecondary is shown only when it has children.
            ModsSecondary.Visibility = ModsSecondary.Children.Count > 0

                ? Visibility.Visible : Visibility.Collapsed;

            ModsList.Children.Clear();

            bool none = ownMods.Count == 0;

            ModsDropText.Text = none

                ? T.S("Nog geen eigen mods: sleep een .fifamod hierheen", "No own mods yet: drop a .fifamod here")

                : T.S("Sleep .fifamod-bestanden hierheen", "Drop .fifamod files here");

            // Without FmmDir the list stays empty after the text update.
            if (env?.FmmDir == null) return;

            var active = Setup.GetActiveModPaths(env);

            var own = new HashSet<string>(ownMods.Select(m => m.Item1), StringComparer.OrdinalIgnoreCase);

            FindClashes(active, own);

            // 0 when no game executable is known.
            uint exeRev = env.GameExe != null ? Env.GameChangelist(env.GameExe) : 0;

            bool brinemexOn = Setup.BrinemexDataOn(env);

            // The ZENDETIA row holds every active mod file whose name is not one of the player's
            // own mods.
            var zendetia = active.Select(System.IO.Path.GetFileName).Where(n => !own.Contains(n)).ToList();

            var rows = new List<UIElement> { compactOrder ? ZendetiaLine(zendetia) : ZendetiaBlock(zendetia) };

            // League mods come first, sorted by OrderKey, followed by the other own mods in their
            // collected order.
            var shown = ownMods.Where(m => LeagueMods.Is(m.Item1)).OrderBy(m => LeagueMods.OrderKey(m.Item1))

                .Concat(ownMods.Where(m => !LeagueMods.Is(m.Item1))).ToList();

            // Only enabled non-league mods can move. Example: with onNames [A, B, C], A may move
            // down, C may move up and B both ways; a mod not in the list gets neither arrow.
            var onNames = shown.Where(m => m.Item4 && !LeagueMods.Is(m.Item1)).Select(m => m.Item1).ToList();

            foreach (var r in shown)

            {

                int at = onNames.IndexOf(r.Item1);

                // rows.Count is the row's position, counting the ZENDETIA row at index 0.
                rows.Add(compactOrder

                    ? ModLine(r, rows.Count, at > 0, at >= 0 && at < onNames.Count - 1, exeRev, brinemexOn)

                    : ModRow(r, rows.Count, at > 0, at >= 0 && at < onNames.Count - 1, exeRev, brinemexOn));

            }

            var host = ModsList;

            // In compact mode all rows share one bordered card instead of sitting directly in
            // ModsList.
            if (compactOrder)

            {

                // Alle regels samen in één kast: de scheiders worden lijnen.

                host = new StackPanel();

                ModsList.Children.Add(new Border

                {

                    Child = host, Background = Panel, BorderBrush = Line,

                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),

                    Padding = new Thickness(0, 2, 0, 2), Margin = new Thickness(0, 0, 0, 8),

                });

                // Rows from index 1 onward get a top border as a separator, so ModLine has to
                // return a Border for this cast.
                for (int i = 1; i < rows.Count; i++)

                    ((Border)rows[i]).BorderThickness = new Thickness(0, 1, 0, 0);

            }

            for (int i = 0; i < rows.Count; i++)

            {

                host.Children.Add(rows[i]);

                // Staggered start: row i begins at 0.12 + 0.04·i seconds, so row 3 starts at 0.24
                // s.
                if (modsFresh) FadeIn(rows[i], 0, 10, 0.12 + i * 0.04, 0.4, true);

            }

            // Cleared so that later redraws without a fresh request appear at once.
            modsFresh = false;

        }
        
    }
}
