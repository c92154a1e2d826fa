/*
 * Draws a full-window overlay menu on top of the game and drives it from keys passed in through
 * Key, because the window never takes keyboard focus itself. Open loads the script list and logs,
 * places the window over the game area and starts three timers: one keeps the window on top and
 * watches whether the game is still in front, one tails the runtime and launcher logs, and one
 * blinks the console caret. Script runs and console lines are sent to the game through
 * ScriptMenu.Run. Each run gets a RunWatch, which picks that run's lines out of the runtime log as
 * ReadLogs feeds them in. The runtime log also drives the status dot, the live strip under the
 * pages and the runtime card on the Game tab. Close_ stops the timers and hides the window, and a
 * later Open rebuilds the state shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace IxdeTor
{
    /// <summary>
    /// Menu in het spel (F9): scripts uitvoeren, wat Lua ervan meldt, een Lua-console,
    /// de logs en een paar spelinstellingen. Logs en statusregel lezen brinemex_runtime.log.
    /// </summary>
    internal sealed class ScriptMenuWindow : Window
    {
        /// <summary>
        /// Win32 values for the extended window style and SetWindowPos flags used by the
        /// constructor and OnTop: a tool window with no activation, made topmost without moving,
        /// resizing or activating it.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x080;
        const int WS_EX_NOACTIVATE = 0x08000000;
        const uint SWP_NOSIZE = 0x01, SWP_NOMOVE = 0x02, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Raw user32 calls; the style pair is applied once the handle exists, and SetWindowPos
        /// runs on every tick.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        /// <summary>
        /// Unpacks a 0xAARRGGBB value into a frozen SolidColorBrush; for example 0x80FF0000 gives
        /// alpha 128, red 255, green 0, blue 0. Freezing makes the brush immutable, so one static
        /// instance can be shared by every element.
        /// </summary>
        static Brush B(uint argb)
        {
            var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Shared palette; RunWatch reads Red, Amber, Green and Muted through the outer class, so
        /// those names must stay static.
        /// </summary>
        static readonly Brush Backdrop = B(0xF0101215), Panel = B(0xF21A1D21), Raised = B(0xFF22262B), Line = B(0xFF2A2E34);
        static readonly Brush TextB = B(0xFFEEF0F2), Soft = B(0xFFC9CED4), Muted = B(0xFF9AA1AA), Dim = B(0xFF5D646C);
        static readonly Brush Orange = B(0xFFFF7A1A), OrangeText = B(0xFFFF8A33), OrangeSoft = B(0x33FF7A1A), OrangeHover = B(0x1FFF7A1A);
        static readonly Brush Green = B(0xFF4CE0A0), Red = B(0xFFFF6B6B), Amber = B(0xFFFFC34D), Comment = B(0xFF6A9955), Prompt = B(0xFFFF8A33);

        /// <summary>
        /// The display and body fonts are resolved from the application's own pack resources; the
        /// monospace family lists fallbacks in order of preference.
        /// </summary>
        static readonly FontFamily Display = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#ZENDETIA Display");
        static readonly FontFamily Body = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Barlow");
        static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas, Courier New");

        /// <summary>
        /// Name of the file each console line is written into inside the scripts folder; every
        /// submitted line overwrites it, and its RunWatch looks for this path in the log.
        /// </summary>
        internal const string ConsoleFile = "_zendetia_console.lua";

        /// <summary>
        /// Callback supplied by the owner to close the menu; Escape, the close button and the focus
        /// watchdog all go through it rather than calling Close_ directly.
        /// </summary>
        readonly Action close;
        /// <summary>
        /// Housekeeping timer: topmost, input hold, a re-placement every 7th tick (about once a
        /// second) and the focus watchdog.
        /// </summary>
        readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Log polling interval; each tick calls ReadLogs.
        /// </summary>
        readonly DispatcherTimer tailTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Caret blink; each tick flips caretOn and redraws the console input.
        /// </summary>
        readonly DispatcherTimer blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
        /// <summary>
        /// ticks counts housekeeping ticks for the placement cadence; awayTicks counts consecutive
        /// ticks with neither the game nor the menu in front.
        /// </summary>
        int ticks, awayTicks;
        /// <summary>
        /// Last area the window was placed at, in WPF units; Rect.Empty forces the next Place to
        /// apply even if the area has not changed.
        /// </summary>
        Rect placed = Rect.Empty;

        enum Tab { Scripts, Console, Logs, Game }
        /// <summary>
        /// Current page; it survives Close_ so Open reopens on the same tab.
        /// </summary>
        Tab tab;
        /// <summary>
        /// Shared by Build and Fit: scale is the layout transform on root, and Fit resizes root so
        /// that the scaled result fills the window exactly.
        /// </summary>
        ScaleTransform scale;
        Grid root;
        TextBlock hint;

        TextBlock statusText;
        Ellipse statusDot;
        Border speedChip, camChip;
        TextBlock speedChipText;
        StackPanel strip;
        Border stripBox;

        /// <summary>
        /// The path is given as a delegate, so it is computed each time the tail invokes it.
        /// </summary>
        readonly LogTail runtimeTail = new LogTail(() => Path.Combine(Backend.AppData, "brinemex_runtime.log"), true);
        /// <summary>
        /// The launcher log name contains today's date, taken from the clock whenever the delegate
        /// is invoked.
        /// </summary>
        readonly LogTail launcherTail = new LogTail(() => Path.Combine(LogFile.Dir, "launcher_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"), false);
        /// <summary>
        /// Everything read so far from each log, capped by Append; the Logs list shows a filtered
        /// copy of one of them.
        /// </summary>
        readonly List<LogLine> runtimeLines = new List<LogLine>();
        readonly List<LogLine> launcherLines = new List<LogLine>();

        // ---- Tabs ----
        readonly Border[] tabButtons = new Border[4];
        /// <summary>
        /// Indexed by the Tab enum order (Scripts, Console, Logs, Game); ShowTab, Key and the
        /// header all rely on that order and on exactly four entries.
        /// </summary>
        readonly FrameworkElement[] pages = new FrameworkElement[4];

        // ---- Scripts ----
        string[] scriptNames = new string[0];
        /// <summary>
        /// Index into scriptNames; kept in range by SelectScript, which wraps it.
        /// </summary>
        int scriptSel;
        StackPanel scriptList;
        TextBlock scriptCount;
        TextBlock scriptTitle;
        TextBlock scriptAbout;
        TextBlock scriptMeta;
        TextBlock codeLines;
        TextBlock codeText;
        TextBlock runState;
        ScrollViewer codeScroll;
        StackPanel runOutput;
        ScrollViewer runScroll;
        Border runButton;
        /// <summary>
        /// Latest RunWatch per script file name, ignoring case; running a script again replaces its
        /// entry, so only the newest run's output is shown.
        /// </summary>
        readonly Dictionary<string, RunWatch> scriptRuns = new Dictionary<string, RunWatch>(StringComparer.OrdinalIgnoreCase);

        // ---- Console ----
        const int VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_ESCAPE = 0x1B;
        /// <summary>
        /// Virtual-key codes as delivered to Key; F1 plus 0 to 3 picks a tab.
        /// </summary>
        const int VK_PRIOR = 0x21, VK_NEXT = 0x22, VK_END = 0x23, VK_HOME = 0x24;
        const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28, VK_DELETE = 0x2E;
        const int VK_F1 = 0x70;

        /// <summary>
        /// The console line is edited as a plain string with a caret index, because keys arrive
        /// through Key and not as input to a text box.
        /// </summary>
        string inputText = "";
        int caret;
        bool caretOn = true;
        TextBlock inputBlock;
        /// <summary>
        /// Submitted console lines, oldest first, with consecutive duplicates dropped; historyAt is
        /// -1 while the user is not browsing history.
        /// </summary>
        readonly List<string> history = new List<string>();
        int historyAt = -1;
        // De regels die je getypt hebt, elk met wat Lua erop terugmeldt.
        readonly List<(string code, RunWatch watch, string[] sample)> console = new List<(string, RunWatch, string[])>();
        /// <summary>
        /// Rebuilt whole by ShowConsole on every change; null until ConsolePage has run, which is
        /// why ShowConsole checks it.
        /// </summary>
        StackPanel consoleList;
        ScrollViewer consoleScroll;

        // ---- Logs ----
        enum Filter { All, Lua, Problems }
        /// <summary>
        /// Logs filter: Lua keeps lines flagged Lua, Problems keeps errors and warnings.
        /// </summary>
        Filter filter;
        ListBox logList;
        ScrollViewer logScroll;
        TextBlock searchText;
        TextBlock logCount;
        TextBlock logFile;
        TextBlock followText;
        Border followButton;
        Border[] sourceButtons;
        Border[] filterButtons;
        /// <summary>
        /// Which log the Logs tab shows: true for the runtime log, false for the launcher log.
        /// </summary>
        bool logRuntime = true;
        /// <summary>
        /// Whether the Logs list stays pinned to the newest line; scrolling away clears it and End
        /// or the LIVE button sets it again.
        /// </summary>
        bool follow = true;
        string search = "";
        /// <summary>
        /// Items bound to logList; RefreshLogs replaces the whole collection, and ReadLogs appends
        /// to it in place when it can.
        /// </summary>
        ObservableCollection<LogLine> shown = new ObservableCollection<LogLine>();
        /// <summary>
        /// Depth-first search of the visual tree for the first ScrollViewer, here the one inside
        /// the ListBox template. It returns null before the template is applied, so callers use ?.
        /// or retry later.
        /// </summary>
        static ScrollViewer FindScroll(DependencyObject d)
        {
            if (d is ScrollViewer s) return s;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var found = FindScroll(VisualTreeHelper.GetChild(d, i));
                if (found != null) return found;
            }
            return null;
        }

        // De lijst blijft op MaxLines begrensd.
        const int MaxLines = 6000, KeepLines = 4500;

        // ---- Game ----
        int gameSel;
        /// <summary>
        /// Rows of the Game tab in keyboard order: speed toggle (0), speed value (1), camera toggle
        /// (2); GameKey relies on these indexes.
        /// </summary>
        Border[] gameRows;
        TextBlock speedOn, speedValue, windowNow;
        TextBlock camOn;
        StackPanel stateRows;


        /// <summary>
        /// Creates the window off-screen at a nominal 1600 by 900 and builds the whole tree once;
        /// Open and Place later move it over the game and rescale it.
        /// </summary>
        public ScriptMenuWindow(Action close)
        {
            this.close = close;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Manual;
            // Parked far off-screen until Place moves it over the game area.
            Left = Top = -20000;
            Width = 1600; Height = 900;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            // The extended style can only be set once the native handle exists. WS_EX_NOACTIVATE
            // keeps clicks from taking focus from the game, and WS_EX_TOOLWINDOW keeps the window
            // off the taskbar and window switcher.
            SourceInitialized += delegate
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            };

            // Runs every 150 ms while the menu is open.
            tick.Tick += delegate
            {
                // Reasserting topmost on every tick puts the menu back above the game if the game
                // raises its own window.
                OnTop();
                InputBlock.Hold();
                // Every 7th tick (about 1.05 s) Place re-measures the game area; it returns early
                // when nothing moved.
                if (++ticks % 7 == 0) Place();
                // Staat het spel (of dit menu) niet meer vooraan, dan sluiten, anders
                // blijft het toetsenbord geblokkeerd.
                if (!ScriptMenu.GameOrMenuInFront()) { if (++awayTicks >= 3) close(); }
                else awayTicks = 0;
            };
            // Polls both logs; ReadLogs also refreshes script runs, the console, the strip and the
            // status.
            tailTimer.Tick += delegate { ReadLogs(); };
            // Blinking rebuilds the input inlines, so the caret glyph turns transparent or orange
            // in place.
            blink.Tick += delegate
            {
                caretOn = !caretOn;
                ShowInput();
            };

            // The tree is built once here and reused across Open and Close_; only its contents are
            // refreshed later.
            Content = Build(null, 1600, 900);
        }

        /// <summary>
        /// Re-inserts the window at the top of the topmost band without moving, sizing or
        /// activating it. Before the handle exists it does nothing.
        /// </summary>
        void OnTop()
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero)
                SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        /// <summary>
        /// Order matters: data is loaded and the tab is shown while still invisible, then Place
        /// sizes the window before the fade-in starts from opacity 0.
        /// </summary>
        public void Open()
        {
            // Reloads the script list from disk each time the menu opens, keeping the selected
            // script if it still exists.
            LoadScripts(LuaScripts.Scripts());
            ReadLogs();
            ShowTab(tab);
            awayTicks = 0;
            Overlay.SetMenu(true);
            // Opacity is 0 before Show so the window never flashes at its old size or place before
            // Place runs.
            Opacity = 0;
            if (!IsVisible) Show();
            // Het spel kan van maat, scherm en positie wisselen sinds vorige keer.
            placed = Rect.Empty;
            Place();
            OnTop();
            InputBlock.Hold();
            // Timers run only while the menu is open; Close_ stops all three.
            tick.Start();
            tailTimer.Start();
            blink.Start();
            // 140 ms fade-in; Close_ removes this animation so the next Open starts clean.
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        }

        /// <summary>
        /// Undoes Open in reverse: stop timers, release the input hold, drop the opacity animation,
        /// hide, then tell the overlay the menu is gone.
        /// </summary>
        public void Close_()
        {
            tick.Stop();
            tailTimer.Stop();
            blink.Stop();
            // Pairs with the Hold calls in Open and on every tick.
            InputBlock.Release();
            // Clearing the animation restores the local Opacity value, which Open resets to 0
            // before the next fade.
            BeginAnimation(OpacityProperty, null);
            Hide();
            Overlay.SetMenu(false);
        }

        /// <summary>Over het spelvenster heen, zoals OverlayWindow.GameArea het meet; zonder spel het werkgebied.</summary>
        void Place()
        {
            // Converts device pixels into WPF units; without a presentation source (not yet shown)
            // the identity matrix is used. At 150% scaling, for example, a 1920-pixel-wide game
            // area becomes 1280 units.
            var src = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var r = OverlayWindow.GameArea();
            var area = r.HasValue
                ? new Rect(src.Transform(r.Value.TopLeft), src.Transform(r.Value.BottomRight))
                : SystemParameters.WorkArea;
            // Skips relayout when the area is unchanged, which keeps the once-a-second call from
            // Place cheap.
            if (area == placed) return;
            placed = area;
            Left = area.Left; Top = area.Top; Width = area.Width; Height = area.Height;
            // Rescales the content to the new size; Left, Top, Width and Height are already in WPF
            // units here.
            Fit(area.Width, area.Height);
        }

        /// <summary>Pas schalen rond de huidige breedte en hoogte, zodat het altijd past.</summary>
        void Fit(double width, double height)
        {
            // The scale follows the height against a 900-unit design, clamped to 0.6 to 1.6. A
            // 1080-high area gives 1.2; a 400-high area would give 0.44 and is clamped to 0.6.
            double s = Math.Max(0.6, Math.Min(1.6, height / 900.0));
            scale.ScaleX = scale.ScaleY = s;
            // root is sized in unscaled units so that, after the transform, it fills the window
            // exactly: 1920 by 1080 at scale 1.2 gives a 1600 by 900 root.
            root.Width = width / s;
            root.Height = height / s;
        }

        // Het menu los van dit venster, om er een afbeelding van te maken.
        internal FrameworkElement BuildForRender(string[] scripts, string tabName, double width, double height)
        {
            // Detaches the built tree from this window so the caller can host it elsewhere; the
            // window is left with no content.
            var built = (FrameworkElement)Content;
            Content = null;
            LoadScripts(scripts ?? LuaScripts.Scripts());
            ReadLogs();
            // Maps the tab name to the Tab enum by position; an unknown name gives -1, which
            // Math.Max below turns into Scripts.
            int ti = Array.IndexOf(new[] { "scripts", "console", "logs", "game" }, tabName);
            // Een lege console krijgt voor de afbeelding een paar voorbeeldregels.
            if (ti == (int)Tab.Console && console.Count == 0)
            {
                inputText = "GetCurrentDate()"; caret = inputText.Length;
                AddConsoleEntry("IsInCM(), GetUserTeamID()", null, new[] { "true\t1915" });
                AddConsoleEntry("GetWindowSize()", null, new[] { "1920\t1080" });
            }
            // Runs after the sample console entries are added so the Console page shows them.
            ShowTab((Tab)Math.Max(0, ti));
            Fit(width, height);
            // Sizes the outer border to the requested image size; Fit has already sized root to
            // match.
            built.Width = width; built.Height = height;
            return built;
        }

        /// <summary>Alle lijsten naar het eind scrollen.</summary>
        internal void ScrollToEnds()
        {
            // The log ListBox has no field for its inner ScrollViewer until Loaded, so it is
            // looked up in the tree here.
            FindScroll(logList)?.ScrollToEnd();
            consoleScroll.ScrollToEnd();
            runScroll.ScrollToEnd();
        }

        // ================= layout =================

        FrameworkElement Build(string[] scripts, double width, double height)
        {
            // Five rows: a 3-unit accent bar, the 68-unit header, the pages, the live strip (auto
            // height, hidden on Logs) and a 40-unit footer.
            scale = new ScaleTransform(1, 1);
            root = new Grid
            {
                LayoutTransform = scale,
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The styles must be in root's resources before LogsPage runs, because it reads the
            // LogLine template from root.Resources.
            root.Resources = Styles();
            TextElement.SetFontFamily(root, Body);
            TextElement.SetFontSize(root, 15);
            TextElement.SetForeground(root, TextB);

            // Row order is relied on by the Grid.SetRow calls below.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            // With no row set, the bar falls into row 0, the thin accent line.
            root.Children.Add(new Border { Background = Orange });
            var header = Header();
            Grid.SetRow(header, 1);
            root.Children.Add(header);

            var body = new Grid { Margin = new Thickness(28, 6, 28, 0) };
            pages[0] = ScriptsPage();
            pages[1] = ConsolePage();
            pages[2] = LogsPage();
            pages[3] = GamePage();
            // All four pages share one cell; ShowTab collapses all but the active one.
            foreach (var p in pages) body.Children.Add(p);
            Grid.SetRow(body, 2);
            root.Children.Add(body);

            strip = new StackPanel();
            stripBox = new Border
            {
                Margin = new Thickness(28, 14, 28, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Background = Panel, CornerRadius = new CornerRadius(8),
                BorderBrush = Line, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = strip
            };
            // Clicking the live strip jumps to the full Logs tab.
            stripBox.MouseLeftButtonUp += delegate { ShowTab(Tab.Logs); };
            Grid.SetRow(stripBox, 3);
            root.Children.Add(stripBox);

            var foot = new DockPanel { Margin = new Thickness(28, 0, 28, 0), LastChildFill = true };
            var ver = new TextBlock { Text = "ZENDETIA Launcher " + Launcher.Version.ToString(3), Foreground = Dim, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(ver, Dock.Right);
            foot.Children.Add(ver);
            hint = new TextBlock { Foreground = Muted, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            foot.Children.Add(hint);
            Grid.SetRow(foot, 4);
            root.Children.Add(foot);

            // ClipToBounds keeps scaled content from drawing outside the window when the scale is
            // clamped.
            return new Border { Background = Backdrop, Child = root, ClipToBounds = true };
        }

        FrameworkElement Header()
        {
            // LastChildFill is off so the tab buttons stay packed to the left and do not stretch.
            var dock = new DockPanel { Margin = new Thickness(28, 0, 20, 0), LastChildFill = false };

            var wordmark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 34, 0) };
            wordmark.Children.Add(DisplayText("ZENDETIA", 34, Orange, default(Thickness)));
            wordmark.Children.Add(DisplayText("MENU", 34, TextB, new Thickness(8, 0, 0, 0)));
            dock.Children.Add(wordmark);

            // Display names come in Dutch and English pairs through T.S; the F-key hint is the
            // tab's index plus one.
            var names = new[] { T.S("Scripts", "Scripts"), T.S("Console", "Console"), T.S("Logs", "Logs"), T.S("Spel", "Game") };
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop variable so each handler captures its own index.
                int idx = i;
                var label = DisplayText(names[i].ToUpperInvariant(), 22, Muted, default(Thickness));
                var key = new TextBlock { Text = "F" + (i + 1), FontSize = 11, Foreground = Dim, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(label);
                inner.Children.Add(key);
                var tabBox = new Border
                {
                    Child = inner,
                    Padding = new Thickness(16, 0, 16, 0),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0, 0, 0, 3),
                    BorderBrush = Brushes.Transparent
                };
                // The label colour only changes on hover when the tab is not active, so the active
                // tab keeps its highlight.
                tabBox.MouseLeftButtonUp += delegate { ShowTab((Tab)idx); };
                tabBox.MouseEnter += delegate { if (tab != (Tab)idx) label.Foreground = Soft; };
                tabBox.MouseLeave += delegate { if (tab != (Tab)idx) label.Foreground = Muted; };
                // ShowTab reads the label back as the first child of the inner StackPanel, so this
                // structure must stay.
                tabButtons[i] = tabBox;
                dock.Children.Add(tabBox);
            }

            // Sluiten, met zijn sneltoets.
            var closeIcon = new StackPanel { Orientation = Orientation.Horizontal };
            closeIcon.Children.Add(new TextBlock { Text = "✕", FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 13, Foreground = Soft, VerticalAlignment = VerticalAlignment.Center });
            closeIcon.Children.Add(new TextBlock { Text = T.S("Sluiten  ·  F9", "Close  ·  F9"), FontSize = 13, Foreground = Soft, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var closeBox = new Border { Child = closeIcon, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, Background = Raised, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            closeBox.MouseLeftButtonUp += delegate { close(); };
            // Right-docked items are placed from the right edge in the order they are added: close
            // button rightmost, then the speed chip, the camera chip and the status.
            DockPanel.SetDock(closeBox, Dock.Right);
            dock.Children.Add(closeBox);

            speedChipText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = OrangeText, VerticalAlignment = VerticalAlignment.Center };
            speedChip = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Background = OrangeSoft, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), Child = speedChipText };
            speedChip.MouseLeftButtonUp += delegate { ShowTab(Tab.Game); };
            DockPanel.SetDock(speedChip, Dock.Right);
            dock.Children.Add(speedChip);

            camChip = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Background = OrangeSoft, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), Child = new TextBlock { Text = T.S("CAMERA IN BEELD", "CAMERA ON SCREEN"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = OrangeText, VerticalAlignment = VerticalAlignment.Center } };
            camChip.MouseLeftButtonUp += delegate { ShowTab(Tab.Game); };
            DockPanel.SetDock(camChip, Dock.Right);
            dock.Children.Add(camChip);

            // A transparent background makes the whole panel take clicks, not just the dot and the
            // text.
            var state = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            statusDot = new Ellipse { Width = 9, Height = 9, Fill = Dim, VerticalAlignment = VerticalAlignment.Center };
            statusText = new TextBlock { FontSize = 13, Foreground = Soft, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            state.Children.Add(statusDot);
            state.Children.Add(statusText);
            state.MouseLeftButtonUp += delegate { ShowTab(Tab.Game); };
            DockPanel.SetDock(state, Dock.Right);
            dock.Children.Add(state);

            return dock;
        }

        /// <summary>
        /// Switches pages, restyles the tab buttons and footer hint, and refreshes the views that
        /// depend on the active tab plus the header chips and status.
        /// </summary>
        void ShowTab(Tab t)
        {
            tab = t;
            for (int i = 0; i < 4; i++)
            {
                bool on = i == (int)t;
                pages[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                tabButtons[i].BorderBrush = on ? (Brush)Orange : Brushes.Transparent;
                // Depends on the header building each tab as Border, then StackPanel, with the
                // label at index 0.
                var tb = (TextBlock)((StackPanel)tabButtons[i].Child).Children[0];
                tb.Foreground = on ? TextB : Muted;
            }
            // The strip is hidden on the Logs tab, where the full log is already on screen.
            stripBox.Visibility = t == Tab.Logs ? Visibility.Collapsed : Visibility.Visible;
            hint.Text = t == Tab.Logs
                ? T.S("Typ om te zoeken   ·   ◀ ▶: runtime / launcher   ·   ↑ ↓ PgUp PgDn: scrollen   ·   End: live volgen   ·   Ctrl+C: kopiëren", "Type to search   ·   ◀ ▶: runtime / launcher   ·   ↑ ↓ PgUp PgDn: scroll   ·   End: follow live   ·   Ctrl+C: copy")
                : t == Tab.Console
                ? T.S("Typ Lua   ·   Enter: uitvoeren in het spel   ·   Shift+Enter: nieuwe regel   ·   ↑ ↓: eerdere regels   ·   Ctrl+V: plakken   ·   Ctrl+L: leeg", "Type Lua   ·   Enter: run in the game   ·   Shift+Enter: new line   ·   ↑ ↓: earlier lines   ·   Ctrl+V: paste   ·   Ctrl+L: clear")
                : t == Tab.Scripts
                ? T.S("↑ ↓: script kiezen   ·   Enter: uitvoeren   ·   PgUp PgDn: code   ·   Tab: volgende pagina   ·   Esc / F9: sluiten", "↑ ↓: pick a script   ·   Enter: run   ·   PgUp PgDn: code   ·   Tab: next page   ·   Esc / F9: close")
                : T.S("↑ ↓: kiezen   ·   ◀ ▶: snelheid   ·   Enter: aan / uit   ·   Tab: volgende pagina   ·   Esc / F9: sluiten", "↑ ↓: pick   ·   ◀ ▶: speed   ·   Enter: on / off   ·   Tab: next page   ·   Esc / F9: close");
            // Only the Logs and Game pages are rebuilt on entry; the other pages are updated as
            // their data changes.
            if (t == Tab.Logs) RefreshLogs();
            if (t == Tab.Game) ShowGame();
            // Speed, camera and status are refreshed on every tab switch because options may have
            // changed from outside the menu.
            ShowSpeed();
            ShowCamera();
            ShowStatus();
        }

        /// <summary>
        /// Een toets voor het menu. Tab en F1–F4 wisselen van pagina; Esc is altijd het
        /// menu zelf, ook in een tekstvak, anders kom je er niet uit.
        /// </summary>
        public void Key(int vk, char ch, bool ctrl, bool shift)
        {
            // Escape steps back one level: it clears console input, then it clears the log search,
            // and only then closes the menu.
            if (vk == VK_ESCAPE)
            {
                if (tab == Tab.Console && inputText.Length > 0) SetInput("", 0);
                else if (tab == Tab.Logs && search.Length > 0) { search = ""; ShowSearch(); RefreshLogs(); }
                else close();
                return;
            }
            // Shift+Tab adds 3 modulo 4, which steps one tab back: from Scripts (0) it goes to
            // Game (3).
            if (vk == VK_TAB) { ShowTab((Tab)(((int)tab + (shift ? 3 : 1)) % 4)); return; }
            // F1 to F4 pick a tab directly from the key's offset from F1.
            if (vk >= VK_F1 && vk < VK_F1 + 4) { ShowTab((Tab)(vk - VK_F1)); return; }
            // Any other key goes to the active page's handler.
            switch (tab)
            {
                case Tab.Scripts: ScriptsKey(vk); break;
                case Tab.Console: ConsoleKey(vk, ch, ctrl, shift); break;
                case Tab.Logs: LogsKey(vk, ch, ctrl); break;
                case Tab.Game: GameKey(vk); break;
            }
        }

        // ================= Scripts =================

        FrameworkElement ScriptsPage()
        {
            // Two fixed columns (a 330-unit list and an 18-unit gap) and the rest for the detail
            // pane.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(330) },
                    new ColumnDefinition { Width = new GridLength(18) },
                    new ColumnDefinition()
                }
            };

            var left = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(16, 14, 16, 8) };
            scriptCount = new TextBlock { Foreground = Dim, FontSize = 13, VerticalAlignment = VerticalAlignment.Bottom };
            DockPanel.SetDock(scriptCount, Dock.Right);
            head.Children.Add(scriptCount);
            head.Children.Add(Kicker("LUA-SCRIPTS"));
            DockPanel.SetDock(head, Dock.Top);
            left.Children.Add(head);

            // Opens the scripts folder in Explorer and creates it first if it is missing.
            var open = SmallButton(T.S("Map openen", "Open folder"), delegate { OpenFolder(LuaScripts.ScriptsDir); });
            open.Margin = new Thickness(12, 8, 12, 12);
            open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            DockPanel.SetDock(open, Dock.Bottom);
            left.Children.Add(open);

            scriptList = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
            // Focusable is off so the scroll viewer never takes keyboard focus from the game.
            left.Children.Add(new ScrollViewer { Content = scriptList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            grid.Children.Add(Card(left));

            var pane = new Grid();
            pane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The code view and the output card share the remaining height 3 to 2, with a 16-unit
            // gap between them.
            pane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            pane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
            pane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            var info = new DockPanel { Margin = new Thickness(2, 4, 0, 14) };
            // Same action as Enter on the Scripts tab or clicking an already selected script.
            runButton = PrimaryButton("▶  " + T.S("UITVOEREN", "RUN"), delegate { RunSelected(); });
            runButton.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(runButton, Dock.Right);
            info.Children.Add(runButton);

            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            scriptTitle = DisplayText("", 32, TextB, default(Thickness));
            scriptTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            // The description is limited to about two lines and cut at a word boundary.
            scriptAbout = new TextBlock { Foreground = Soft, FontSize = 15, TextWrapping = TextWrapping.Wrap, MaxHeight = 44, TextTrimming = TextTrimming.WordEllipsis, Margin = new Thickness(0, 2, 0, 0) };
            scriptMeta = new TextBlock { Foreground = Dim, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            namePanel.Children.Add(scriptTitle);
            namePanel.Children.Add(scriptAbout);
            namePanel.Children.Add(scriptMeta);
            info.Children.Add(namePanel);
            pane.Children.Add(info);

            var codePanel = new Grid { Margin = new Thickness(0, 12, 0, 12) };
            codePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codePanel.ColumnDefinitions.Add(new ColumnDefinition());
            // Line numbers sit in their own right-aligned column so they line up with the code
            // text beside them.
            codeLines = new TextBlock { FontFamily = Mono, FontSize = 13, Foreground = Dim, TextAlignment = TextAlignment.Right, Margin = new Thickness(14, 0, 14, 0) };
            codeText = new TextBlock { FontFamily = Mono, FontSize = 13, Foreground = Soft, Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(codeText, 1);
            codePanel.Children.Add(codeLines);
            codePanel.Children.Add(codeText);
            // The code scrolls in both directions because long lines are not wrapped.
            codeScroll = new ScrollViewer { Content = codePanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            var code = Card(codeScroll);
            Grid.SetRow(code, 1);
            pane.Children.Add(code);

            var outer = new DockPanel();
            var headRow = new DockPanel { Margin = new Thickness(16, 12, 16, 6) };
            runState = new TextBlock { FontSize = 13, Foreground = Muted, VerticalAlignment = VerticalAlignment.Bottom };
            DockPanel.SetDock(runState, Dock.Right);
            headRow.Children.Add(runState);
            headRow.Children.Add(Kicker(T.S("UITVOER", "OUTPUT")));
            DockPanel.SetDock(headRow, Dock.Top);
            outer.Children.Add(headRow);

            runOutput = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };
            // ShowRun scrolls this to the end so the newest output stays visible.
            runScroll = new ScrollViewer { Content = runOutput, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            outer.Children.Add(runScroll);
            var output = Card(outer);
            Grid.SetRow(output, 3);
            pane.Children.Add(output);

            Grid.SetColumn(pane, 2);
            grid.Children.Add(pane);
            return grid;
        }

        /// <summary>
        /// Rebuilds the script rows from a list of file names and tries to keep the previously
        /// selected script selected, matching by name without regard to case.
        /// </summary>
        void LoadScripts(string[] names)
        {
            // Remembers the old selection by name, since its index may move in the new list.
            string was = scriptNames.Length > 0 && scriptSel < scriptNames.Length ? scriptNames[scriptSel] : null;
            scriptNames = names ?? new string[0];
            // FindIndex returns -1 when the old script is gone; Math.Max turns that into 0, the
            // first script.
            scriptSel = Math.Max(0, was == null ? 0 : Array.FindIndex(scriptNames, n => n.Equals(was, StringComparison.OrdinalIgnoreCase)));

            // The old rows, including the empty-folder message, are removed before the new list is
            // built.
            scriptList.Children.Clear();
            for (int i = 0; i < scriptNames.Length; i++)
            {
                int idx = i;
                var name = new TextBlock { Text = Path.GetFileNameWithoutExtension(scriptNames[i]), FontSize = 16, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
                var row = new Border
                {
                    Child = name,
                    Padding = new Thickness(12, 9, 12, 9),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    BorderBrush = Brushes.Transparent,
                    Margin = new Thickness(0, 1, 0, 1)
                };
                // Clicking the selected row runs it; clicking any other row only selects it.
                row.MouseLeftButtonUp += delegate { if (scriptSel == idx) RunSelected(); else SelectScript(idx); };
                row.MouseEnter += delegate { if (scriptSel != idx) row.Background = OrangeHover; };
                row.MouseLeave += delegate { if (scriptSel != idx) row.Background = Brushes.Transparent; };
                scriptList.Children.Add(row);
            }
            // With no scripts, a message row is added; SelectScript limits itself to
            // scriptNames.Length, so it never casts this TextBlock to a Border.
            if (scriptNames.Length == 0)
                scriptList.Children.Add(new TextBlock { Text = T.S("Nog geen scripts. Zet .lua-bestanden in ", "No scripts yet. Put .lua files in ") + LuaScripts.ScriptsDir, Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) });

            scriptCount.Text = scriptNames.Length.ToString();
            // Reapplies highlighting and fills the detail pane.
            SelectScript(scriptSel);
        }

        /// <summary>
        /// Selects a script with wrap-around and restyles every row.
        /// </summary>
        void SelectScript(int i)
        {
            // Wraps the index: with 5 scripts, -1 becomes 4 and 5 becomes 0. An empty list keeps
            // 0.
            scriptSel = scriptNames.Length == 0 ? 0 : (i + scriptNames.Length) % scriptNames.Length;
            // The extra bound on scriptNames.Length skips the message row shown when there are no
            // scripts.
            for (int n = 0; n < scriptList.Children.Count && n < scriptNames.Length; n++)
            {
                var row = (Border)scriptList.Children[n];
                bool on = n == scriptSel;
                row.Background = on ? (Brush)OrangeSoft : Brushes.Transparent;
                row.BorderBrush = on ? (Brush)Orange : Brushes.Transparent;
                ((TextBlock)row.Child).Foreground = on ? TextB : Soft;
                // De gekozen rij in beeld houden.
                if (on) row.BringIntoView();
            }
            // Refreshes title, code, metadata and the run output for the new selection.
            ShowScript();
        }

        /// <summary>
        /// Fills the detail pane for the selected script: title, description, metadata, numbered
        /// code with comment colouring, and the run output.
        /// </summary>
        void ShowScript()
        {
            codeText.Inlines.Clear();
            // Without scripts there is nothing to run, so the run button is collapsed.
            runButton.Visibility = scriptNames.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (scriptNames.Length == 0)
            {
                scriptTitle.Text = T.S("Geen scripts", "No scripts");
                scriptAbout.Text = T.S("Scripts in deze map staan hier, en je start ze in het spel. Mods zetten hun scripts er ook in.", "Scripts in this folder show here, and you start them in the game. Mods put their scripts there too.");
                scriptMeta.Text = LuaScripts.ScriptsDir;
                codeLines.Text = "";
                ShowRun();
                return;
            }

            string name = scriptNames[scriptSel];
            string path = Path.Combine(LuaScripts.ScriptsDir, name);
            scriptTitle.Text = Path.GetFileNameWithoutExtension(name);

            string text = "";
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists)
                {
                    // Files over 512 KB are not read; a Lua comment is shown in their place, and
                    // it also passes through About and the colouring below.
                    text = fi.Length > 512 * 1024 ? T.S("-- (te groot om hier te tonen)", "-- (too big to show here)") : File.ReadAllText(path);
                    scriptMeta.Text = name + "   ·   " + Size(fi.Length) + "   ·   " + T.S("gewijzigd", "changed") + " " + fi.LastWriteTime.ToString("dd-MM-yyyy HH:mm");
                }
                else scriptMeta.Text = name;
            }
            catch (Exception ex)
            {
                // A read error is shown as a Lua comment line, so it appears coloured in the code
                // view.
                text = "-- " + ex.Message;
                scriptMeta.Text = name;
            }

            // The description is taken from the leading comment lines of the same text.
            scriptAbout.Text = About(text);
            // Normalises CRLF so line numbers match; a trailing newline gives one last empty
            // numbered line.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            var numbers = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                // Code lines and numbers get their breaks at the same point, so the two columns
                // stay aligned.
                if (i > 0) { codeText.Inlines.Add(new LineBreak()); numbers.Append('\n'); }
                numbers.Append(i + 1);
                // Tabs become four spaces so indentation looks the same in the monospace view.
                AddCodeLine(codeText.Inlines, lines[i].Replace("\t", "    "));
            }
            codeLines.Text = numbers.ToString();
            codeScroll.ScrollToHome();
            ShowRun();
        }

        /// <summary>
        /// Kleurt een -- opmerking; een -- binnen een tekst telt niet.
        /// </summary>
        static void AddCodeLine(InlineCollection inlines, string line)
        {
            // Finds where a -- comment starts outside single- or double-quoted strings; a
            // backslash inside a string skips the next character.
            int cut = -1;
            char quote = '\0';
            // The loop stops one short of the end so line[i + 1] stays in range; a line whose last
            // character is a lone - can never start a comment here.
            for (int i = 0; i < line.Length - 1; i++)
            {
                char c = line[i];
                // Inside a string, a backslash skips the escaped character, so \" does not end the
                // string.
                if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '-' && line[i + 1] == '-') { cut = i; break; }
            }
            if (cut < 0)
            {
                inlines.Add(new Run(line));
                return;
            }
            // The code before the comment stays in the default colour; a line that is all comment
            // gets just the coloured run.
            if (cut > 0) inlines.Add(new Run(line.Substring(0, cut)));
            inlines.Add(new Run(line.Substring(cut)) { Foreground = Comment });
        }

        /// <summary>De eerste opmerkingsregels van een script, samen een korte omschrijving.</summary>
        static string About(string text)
        {
            // Collects up to three comment lines from the top of the script. Blank comment lines
            // before the first text are skipped, and a blank one after text ends the search. For
            // example "-- Adds funds", "--", "-- more" gives "Adds funds".
            var first = new List<string>();
            foreach (string row in text.Replace("\r\n", "\n").Split('\n'))
            {
                string t = row.Trim();
                // Block-comment open and close lines are skipped rather than ending the search.
                if (t.StartsWith("--[[") || t.StartsWith("--]]")) continue; // blokopmerking: sla over
                if (!t.StartsWith("--")) break;
                t = t.TrimStart('-').Trim();
                // All leading dashes are removed first, so "----" counts as a blank comment line.
                if (t.Length == 0) { if (first.Count > 0) break; continue; }
                first.Add(t);
                if (first.Count == 3) break;
            }
            return string.Join(" ", first);
        }

        /// <summary>
        /// Formats a byte count: 800 gives "800 B", 1536 gives "1.5 KB", 2097152 gives "2 MB".
        /// </summary>
        static string Size(long bytes) { return bytes >= 1024 ? (bytes >= 1048576 ? (bytes / 1048576.0).ToString("0.#") + " MB" : (bytes / 1024.0).ToString("0.#") + " KB") : bytes + " B"; }

        /// <summary>
        /// Starts the selected script in the game and registers a RunWatch for it before the call,
        /// so no log line from the run can arrive before its watcher exists.
        /// </summary>
        void RunSelected()
        {
            if (scriptNames.Length == 0) return;
            string name = scriptNames[scriptSel];
            // The watch matches on the full script path, since the runtime logs "running" followed
            // by that path.
            var watch = new RunWatch(Path.Combine(LuaScripts.ScriptsDir, name));
            // Replaces any earlier watch for this script, so older output is dropped from view.
            scriptRuns[name] = watch;
            // When the game cannot be asked to run it, the watch is marked failed and shows "not
            // started".
            if (!ScriptMenu.Run(name)) watch.Failed = true;
            ShowRun();
        }

        /// <summary>
        /// Shows the selected script's latest run: its state text and colour, then its lines, or a
        /// hint if it has not been run since the launcher started.
        /// </summary>
        void ShowRun()
        {
            runOutput.Children.Clear();
            RunWatch watch = null;
            // TryGetValue leaves watch null when the script has not been run in this session.
            if (scriptNames.Length > 0) scriptRuns.TryGetValue(scriptNames[scriptSel], out watch);
            if (watch == null)
            {
                runState.Text = "";
                runOutput.Children.Add(new TextBlock { Text = T.S("Nog niet uitgevoerd sinds de launcher draait. Enter of ▶ start het in het spel; wat het schrijft (print, Log, fouten) komt hier.", "Not run since the launcher started. Enter or ▶ starts it in the game; what it writes (print, Log, errors) shows here."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap });
                return;
            }
            runState.Text = watch.StateText;
            runState.Foreground = watch.StateBrush;
            foreach (var line in watch.Lines) runOutput.Children.Add(OutputLine(line, false));
            // A run that was seen starting but wrote no lines gets an explicit "wrote nothing"
            // message.
            if (watch.Lines.Count == 0 && watch.Seen) runOutput.Children.Add(new TextBlock { Text = T.S("(het script schreef niets)", "(the script wrote nothing)"), Foreground = Dim, FontSize = 14 });
            runScroll.ScrollToEnd();
        }

        /// <summary>
        /// Keys on the Scripts tab: up and down wrap through the list, Home and End jump, Enter
        /// runs, and Page Up and Page Down scroll the code.
        /// </summary>
        void ScriptsKey(int vk)
        {
            if (vk == VK_UP) { SelectScript(scriptSel - 1); return; }
            if (vk == VK_DOWN) { SelectScript(scriptSel + 1); return; }
            if (vk == VK_HOME) { SelectScript(0); return; }
            if (vk == VK_END) { SelectScript(scriptNames.Length - 1); return; }
            if (vk == VK_RETURN) { RunSelected(); return; }
            // Scrolls by 90% of a screen so one line stays visible from the previous page.
            if (vk == VK_PRIOR) { codeScroll.ScrollToVerticalOffset(codeScroll.VerticalOffset - codeScroll.ViewportHeight * 0.9); return; }
            if (vk == VK_NEXT) { codeScroll.ScrollToVerticalOffset(codeScroll.VerticalOffset + codeScroll.ViewportHeight * 0.9); }
        }

        /// <summary>
        /// Meldingen van Lua beginnen met het volle pad van het script; dat pad valt hier weg.
        /// </summary>
        FrameworkElement OutputLine(LogLine l, bool console)
        {
            // Turns a log line into a wrapped monospace text block coloured by kind; console
            // output uses brighter text than script output.
            string text = l.Text;
            int i = text.IndexOf(".lua: ", StringComparison.OrdinalIgnoreCase);
            // The prefix is removed only if it holds a backslash, so a script name without a
            // folder stays. For example "C:\s\a.lua: 3: boom" becomes "3: boom".
            if (i > 0 && text.Substring(0, i).Contains("\\")) text = text.Substring(i + 6);
            // Continuation lines (More) are indented four spaces under the line they belong to.
            return new TextBlock
            {
                Text = (l.More ? "    " : "") + text,
                FontFamily = Mono, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = l.Kind == LogKind.Error ? Red : l.Kind == LogKind.Warn ? Amber : (console ? TextB : Soft),
                Margin = new Thickness(0, 1, 0, 1)
            };
        }

        // ================= Console =================

        FrameworkElement ConsolePage()
        {
            // A wide log column with the input box below it, an 18-unit gap and a 340-unit column
            // of examples.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

            var log = new Grid();
            log.RowDefinitions.Add(new RowDefinition());
            log.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            log.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var panel = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(16, 14, 16, 8) };
            var clear = SmallButton(T.S("Leegmaken", "Clear"), ClearConsole);
            DockPanel.SetDock(clear, Dock.Right);
            head.Children.Add(clear);
            head.Children.Add(Kicker("LUA-CONSOLE"));
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);

            // Filled by ShowConsole; each entry is a heading line with the code followed by its
            // output lines.
            consoleList = new StackPanel { Margin = new Thickness(16, 0, 16, 14) };
            consoleScroll = new ScrollViewer { Content = consoleList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            panel.Children.Add(consoleScroll);
            log.Children.Add(Card(panel));

            var prompt = new DockPanel();
            // Negative top margin lifts the larger prompt glyph into line with the 16-point input
            // text.
            var mark = new TextBlock { Text = "›", FontFamily = Mono, FontSize = 20, Foreground = Prompt, Margin = new Thickness(0, -3, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(mark, Dock.Left);
            prompt.Children.Add(mark);
            // Not a text box: ShowInput rebuilds its inlines with a caret glyph at the caret
            // position.
            inputBlock = new TextBlock { FontFamily = Mono, FontSize = 16, Foreground = TextB, TextWrapping = TextWrapping.Wrap, MinHeight = 22 };
            prompt.Children.Add(inputBlock);
            var inputBox = new Border
            {
                Child = prompt,
                Background = Raised, CornerRadius = new CornerRadius(8),
                BorderBrush = Orange, BorderThickness = new Thickness(1.5),
                Padding = new Thickness(16, 12, 16, 12),
                Cursor = Cursors.IBeam
            };
            Grid.SetRow(inputBox, 2);
            log.Children.Add(inputBox);
            grid.Children.Add(log);

            var help = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            help.Children.Add(Kicker(T.S("PROBEER", "TRY")));
            help.Children.Add(new TextBlock { Text = T.S("Een klik zet het in de regel. Wat een regel teruggeeft, zie je hier; print(...) en Log(...) ook.", "A click puts it in the line. What a line returns shows here; print(...) and Log(...) too."), Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) });
            // Each example is a code and note pair; clicking one replaces the input line with the
            // code and puts the caret at its end.
            foreach (var (code, note) in new[]
            {
                ("IsInCM()", T.S("in een carrière?", "in a career?")),
                ("GetUserTeamID()", T.S("de club van de speler", "the player's club")),
                ("GetCurrentDate()", T.S("de datum in de carrière", "the date in the career")),
                ("GetWindowSize()", T.S("grootte van het spelvenster", "size of the game window")),
                ("SetWindowSize(1920, 1080)", T.S("spelvenster op 1920 × 1080", "game window to 1920 × 1080")),
                ("LE_VERSION, _VERSION", T.S("runtime en Lua", "runtime and Lua"))
            })
            {
                var box = new StackPanel();
                box.Children.Add(new TextBlock { Text = code, FontFamily = Mono, FontSize = 14, Foreground = OrangeText });
                box.Children.Add(new TextBlock { Text = note, FontSize = 13, Foreground = Muted, Margin = new Thickness(0, 1, 0, 0) });
                var row = new Border
                {
                    Child = box,
                    Padding = new Thickness(10, 7, 10, 7),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(-10, 0, -10, 0)
                };
                row.MouseEnter += delegate { row.Background = OrangeHover; };
                row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
                // Only fills the input line; the user still presses Enter to run it.
                row.MouseLeftButtonUp += delegate { SetInput(code, code.Length); };
                help.Children.Add(row);
            }
            var helpBox = Card(new ScrollViewer { Content = help, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            Grid.SetColumn(helpBox, 2);
            grid.Children.Add(helpBox);

            // Draws the placeholder and the empty-console help text once at build time.
            ShowInput();
            ShowConsole();
            return grid;
        }

        /// <summary>
        /// Central setter for the input line: it clamps the caret to the text, shows the caret at
        /// once and redraws.
        /// </summary>
        void SetInput(string text, int at) { inputText = text; caret = Math.Max(0, Math.Min(at, text.Length)); caretOn = true; ShowInput(); }

        /// <summary>
        /// Draws the input as text before the caret, a caret glyph and text after it; blinking only
        /// changes the caret's colour, so the text never shifts.
        /// </summary>
        void ShowInput()
        {
            if (inputBlock == null) return;
            inputBlock.Inlines.Clear();
            // While empty and in the caret's off phase, only the placeholder shows.
            if (inputText.Length == 0 && !caretOn) { inputBlock.Inlines.Add(new Run(T.S("Typ een regel Lua…", "Type a line of Lua…")) { Foreground = Dim }); return; }
            inputBlock.Inlines.Add(new Run(inputText.Substring(0, caret)));
            inputBlock.Inlines.Add(new Run("▏") { Foreground = caretOn ? Orange : Brushes.Transparent });
            inputBlock.Inlines.Add(new Run(inputText.Substring(caret)));
            // While empty and in the on phase, the caret is followed by the placeholder.
            if (inputText.Length == 0) inputBlock.Inlines.Add(new Run(T.S("Typ een regel Lua…", "Type a line of Lua…")) { Foreground = Dim });
        }

        /// <summary>
        /// Line editing for the console with Ctrl shortcuts for paste, clear, word delete and word
        /// jumps; plain keys edit, submit or browse history.
        /// </summary>
        void ConsoleKey(int vk, char ch, bool ctrl, bool shift)
        {
            if (ctrl)
            {
                // Paste inserts at the caret with line endings normalised to \n; clipboard errors
                // are ignored and leave the input unchanged.
                if (vk == 0x56) // V
                {
                    string pasted = "";
                    try { pasted = Clipboard.ContainsText() ? Clipboard.GetText().Replace("\r\n", "\n").Replace('\r', '\n') : ""; } catch (Exception) { }
                    if (pasted.Length > 0) SetInput(inputText.Insert(caret, pasted), caret + pasted.Length);
                }
                else if (vk == 0x4C) ClearConsole(); // L
                else if (vk == VK_BACK)
                {
                    // Ctrl+Backspace deletes back to the start of the previous word.
                    int start = WordStart(caret);
                    SetInput(inputText.Remove(start, caret - start), start);
                }
                else if (vk == VK_LEFT) SetInput(inputText, WordStart(caret));
                else if (vk == VK_RIGHT) SetInput(inputText, WordEnd(caret));
                return;
            }
            switch (vk)
            {
                case VK_RETURN:
                    // Shift+Enter inserts a newline so a multi-line chunk can be typed; plain
                    // Enter submits.
                    if (shift) SetInput(inputText.Insert(caret, "\n"), caret + 1);
                    else Submit();
                    break;
                case VK_BACK:
                    if (caret > 0) SetInput(inputText.Remove(caret - 1, 1), caret - 1);
                    break;
                case VK_DELETE:
                    if (caret < inputText.Length) SetInput(inputText.Remove(caret, 1), caret);
                    break;
                case VK_LEFT: SetInput(inputText, caret - 1); break;
                case VK_RIGHT: SetInput(inputText, caret + 1); break;
                case VK_HOME: SetInput(inputText, 0); break;
                case VK_END: SetInput(inputText, inputText.Length); break;
                case VK_UP:
                    if (history.Count == 0) break;
                    // The first Up from outside history goes to the newest entry; later presses
                    // step back and stop at the oldest.
                    historyAt = historyAt < 0 ? history.Count - 1 : Math.Max(0, historyAt - 1);
                    SetInput(history[historyAt], history[historyAt].Length);
                    break;
                case VK_DOWN:
                    // Down only acts while browsing; stepping past the newest entry leaves history
                    // and clears the line.
                    if (historyAt < 0) break;
                    historyAt++;
                    if (historyAt >= history.Count) { historyAt = -1; SetInput("", 0); }
                    else SetInput(history[historyAt], history[historyAt].Length);
                    break;
                case VK_PRIOR: consoleScroll.ScrollToVerticalOffset(consoleScroll.VerticalOffset - consoleScroll.ViewportHeight * 0.9); break;
                case VK_NEXT: consoleScroll.ScrollToVerticalOffset(consoleScroll.VerticalOffset + consoleScroll.ViewportHeight * 0.9); break;
                // Any key carrying a character is inserted at the caret; keys with ch == 0 do
                // nothing.
                default: if (ch != 0) SetInput(inputText.Insert(caret, ch.ToString()), caret + 1); break;
            }
        }

        /// <summary>
        /// Moves back over non-word characters and then over letters and digits. In "foo(bar)" with
        /// the caret at 8 it skips ")" and then "bar", returning 4.
        /// </summary>
        int WordStart(int at)
        {
            int i = at;
            while (i > 0 && !char.IsLetterOrDigit(inputText[i - 1])) i--;
            while (i > 0 && char.IsLetterOrDigit(inputText[i - 1])) i--;
            return i;
        }

        /// <summary>
        /// Forward mirror of WordStart: skip non-word characters, then the word itself.
        /// </summary>
        int WordEnd(int at)
        {
            int i = at;
            while (i < inputText.Length && !char.IsLetterOrDigit(inputText[i])) i++;
            while (i < inputText.Length && char.IsLetterOrDigit(inputText[i])) i++;
            return i;
        }

        /// <summary>
        /// Sends the trimmed input to the game; blank input does nothing.
        /// </summary>
        void Submit()
        {
            string code = inputText.Trim();
            if (code.Length == 0) return;
            // Adds to history unless it repeats the last entry, so pressing Enter twice on the
            // same line stores it once.
            if (history.Count == 0 || history[history.Count - 1] != code) history.Add(code);
            historyAt = -1;
            SetInput("", 0);
            // The input is cleared before the run, so the line shows up only in the console list.
            RunLua(code);
        }

        /// <summary>
        /// Schrijft de regel als Lua-bestand in de scriptmap en laat het spel dat uitvoeren,
        /// net als een script.
        /// </summary>
        void RunLua(string code)
        {
            // Like a script run, this watch waits for "running" plus the full path of the console
            // file.
            var watch = new RunWatch(Path.Combine(LuaScripts.ScriptsDir, ConsoleFile));
            try
            {
                Directory.CreateDirectory(LuaScripts.ScriptsDir);
                // The chunk is written as UTF-8 without a byte-order mark; the folder is created
                // first in case it does not exist yet.
                File.WriteAllText(Path.Combine(LuaScripts.ScriptsDir, ConsoleFile), ConsoleChunk(code), new UTF8Encoding(false));
                // Any write or start failure marks the entry "not started" instead of throwing.
                if (!ScriptMenu.Run(ConsoleFile)) watch.Failed = true;
            }
            catch (Exception) { watch.Failed = true; }
            // Added even when starting failed, so the entry shows its state.
            AddConsoleEntry(code, watch);
        }

        /// <summary>
        /// return f() wanneer het een uitdrukking is (dan komt de waarde terug), anders
        /// het script zelf. Een fout loopt via error() terug, zodat hij rood in het log staat.
        /// </summary>
        internal static string ConsoleChunk(string code)
        {
            // Picks a long-bracket level whose closing bracket is not in the code. It starts at
            // one "="; if the code contains "]=]" it tries "]==]", and so on.
            string eq = "=";
            while (code.Contains("]" + eq + "]")) eq += "=";
            // The chunk first tries "return " plus the code so expressions give values, then falls
            // back to running it as statements. error(err, 0) reports the compile error without a
            // position prefix. table.pack keeps nils in the count, and show prints tables one
            // level deep with at most 30 entries.
            return "-- ZENDETIA Launcher, F9 > Console: the line typed there (written again for every line)\n" +
"local src = [" + eq + "[" + code + "]" + eq + "]\n" +
"local function show(v, depth)\n" +
"    if type(v) ~= \"table\" or depth > 1 then return tostring(v) end\n" +
"    local parts, n = {}, 0\n" +
"    for k, x in pairs(v) do\n" +
"        n = n + 1\n" +
"        if n > 30 then parts[#parts + 1] = \"...\" break end\n" +
"        parts[#parts + 1] = tostring(k) .. \" = \" .. show(x, depth + 1)\n" +
"    end\n" +
"    return \"{ \" .. table.concat(parts, \", \") .. \" }\"\n" +
"end\n" +
"local f, err = load(\"return \" .. src, \"=console\")\n" +
"if not f then f, err = load(src, \"=console\") end\n" +
"if not f then error(err, 0) end\n" +
"local r = table.pack(f())\n" +
"if r.n > 0 then\n" +
"    local t = {}\n" +
"    for i = 1, r.n do t[i] = show(r[i], 0) end\n" +
"    print(table.concat(t, \"\\t\"))\n" +
"end\n";
        }

        /// <summary>
        /// Adds a console entry; sample, when given, is shown in place of watched log output, and
        /// watch is then normally null.
        /// </summary>
        void AddConsoleEntry(string code, RunWatch watch = null, string[] sample = null)
        {
            // The console keeps at most the newest 100 entries; older ones are removed from the
            // front.
            console.Add((code, watch, sample));
            while (console.Count > 100) console.RemoveAt(0);
            ShowConsole();
        }

        /// <summary>
        /// Clears only the displayed entries; history stays.
        /// </summary>
        void ClearConsole() { console.Clear(); ShowConsole(); }

        /// <summary>
        /// Rebuilds the console list: a help text when empty, otherwise each entry's code followed
        /// by its output or state.
        /// </summary>
        void ShowConsole()
        {
            // Called from ConsolePage before the list exists in some paths, and from ReadLogs at
            // any time.
            if (consoleList == null) return;
            consoleList.Children.Clear();
            if (console.Count == 0)
                consoleList.Children.Add(new TextBlock { Text = T.S("Typ hieronder een regel Lua en druk op Enter: hij loopt meteen in het spel, met dezelfde functies als de scripts (Live Editor's API). Wat hij teruggeeft of print, staat hier.", "Type a line of Lua below and press Enter: it runs in the game at once, with the same functions as the scripts (Live Editor's API). What it returns or prints shows here."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left });
            foreach (var entry in console)
            {
                var heading = new TextBlock { FontFamily = Mono, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 3) };
                heading.Inlines.Add(new Run("› ") { Foreground = Prompt });
                heading.Inlines.Add(new Run(entry.code) { Foreground = TextB });
                consoleList.Children.Add(heading);

                // Continuation lines of errors and "stack traceback" lines are dropped, so an
                // error shows as a single line.
                var lines = entry.sample != null
                    ? entry.sample.Select(s => new LogLine { Text = s, Lua = true }).ToList()
                    : entry.watch.Lines.Where(l => !(l.Kind == LogKind.Error && l.More) && !l.Text.StartsWith("stack traceback")).ToList();
                foreach (var line in lines)
                {
                    var view = (TextBlock)OutputLine(line, true);
                    view.Margin = new Thickness(18, 1, 0, 1);
                    // Plain results (info kind) are shown in green to set them apart from warnings
                    // and errors.
                    if (line.Kind == LogKind.Info) view.Foreground = Green; // een gewone uitkomst
                    consoleList.Children.Add(view);
                }
                // A status line is added while the run is not yet seen, or when it was seen but
                // produced no lines.
                if (entry.watch != null && (lines.Count == 0 || !entry.watch.Seen))
                    consoleList.Children.Add(new TextBlock { Text = entry.watch.Seen ? T.S("(niets teruggegeven)", "(returned nothing)") : entry.watch.StateText, Foreground = entry.watch.Seen ? Dim : entry.watch.StateBrush, FontSize = 13, Margin = new Thickness(18, 1, 0, 1) });
            }
            // Keeps the newest entry in view after each rebuild.
            consoleScroll.ScrollToEnd();
        }

        // ================= Logs =================

        FrameworkElement LogsPage()
        {
            // A top row of source chips, filter chips, search and actions, a footer with the file
            // name and count, and the log list filling the rest.
            var page = new DockPanel();

            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 12), LastChildFill = true };
            var sources = new StackPanel { Orientation = Orientation.Horizontal };
            // Switching source turns following back on so the new log opens at its end.
            sourceButtons = new[]
            {
                Chip("Runtime (FC 27)", delegate { logRuntime = true; follow = true; RefreshLogs(); }),
                Chip("Launcher", delegate { logRuntime = false; follow = true; RefreshLogs(); })
            };
            foreach (var c in sourceButtons) sources.Children.Add(c);
            DockPanel.SetDock(sources, Dock.Left);
            row.Children.Add(sources);

            var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 0, 0) };
            filterButtons = new[]
            {
                Chip(T.S("Alles", "All"), delegate { filter = Filter.All; RefreshLogs(); }),
                Chip("Lua", delegate { filter = Filter.Lua; RefreshLogs(); }),
                Chip(T.S("Problemen", "Problems"), delegate { filter = Filter.Problems; RefreshLogs(); })
            };
            foreach (var c in filterButtons) filters.Children.Add(c);
            DockPanel.SetDock(filters, Dock.Left);
            row.Children.Add(filters);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            followText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            followButton = new Border { Child = followText, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0) };
            // Toggling LIVE back on jumps straight to the newest line.
            followButton.MouseLeftButtonUp += delegate { follow = !follow; ShowFollow(); if (follow) logScroll?.ScrollToEnd(); };
            actions.Children.Add(followButton);
            var copy = SmallButton(T.S("Kopiëren", "Copy"), CopyLogs);
            copy.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(copy);
            // Opens the folder of whichever log is currently selected.
            var openf = SmallButton(T.S("Map openen", "Open folder"), delegate { OpenFolder(logRuntime ? Backend.AppData : LogFile.Dir); });
            openf.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(openf);
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);

            var search = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            search.Children.Add(new TextBlock { Text = "⌕", FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 15, Foreground = Muted, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            searchText = new TextBlock { FontFamily = Mono, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            search.Children.Add(searchText);
            var searchBox = new Border { Child = search, Background = Raised, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(18, 0, 10, 0), MinWidth = 220 };
            row.Children.Add(searchBox);
            DockPanel.SetDock(row, Dock.Top);
            page.Children.Add(row);

            var foot = new DockPanel { Margin = new Thickness(2, 10, 2, 0) };
            logCount = new TextBlock { FontSize = 12, Foreground = Dim };
            DockPanel.SetDock(logCount, Dock.Right);
            foot.Children.Add(logCount);
            logFile = new TextBlock { FontSize = 12, Foreground = Dim, TextTrimming = TextTrimming.CharacterEllipsis };
            foot.Children.Add(logFile);
            DockPanel.SetDock(foot, Dock.Bottom);
            page.Children.Add(foot);

            // Virtualised list (see Styles) so thousands of lines stay cheap; each item uses the
            // LogLine template.
            logList = new ListBox
            {
                ItemsSource = shown,
                ItemTemplate = (DataTemplate)root.Resources["LogLine"],
                FontFamily = Mono,
                FontSize = 13,
                Margin = new Thickness(12, 10, 4, 10)
            };
            // The inner ScrollViewer only exists after the template is applied, so it is found and
            // wired on Loaded.
            logList.Loaded += delegate
            {
                logScroll = FindScroll(logList);
                if (logScroll == null) return;
                // Keeps follow in step with the scroll position: content or viewport growth keeps
                // the view pinned while following, and a manual scroll sets follow from whether
                // the view ended up at the bottom.
                logScroll.ScrollChanged += delegate(object _, ScrollChangedEventArgs a)
                {
                    // Extent changes come from new lines and viewport changes from resizing;
                    // neither is a user scroll, so follow is left as it is.
                    if (a.ExtentHeightChange != 0 || a.ViewportHeightChange != 0)
                    {
                        if (follow) logScroll.ScrollToEnd();
                        return;
                    }
                    // A 2-unit tolerance counts "nearly at the bottom" as at the end.
                    bool atEnd = logScroll.VerticalOffset >= logScroll.ScrollableHeight - 2;
                    if (atEnd != follow) { follow = atEnd; ShowFollow(); }
                };
                if (follow) logScroll.ScrollToEnd();
            };
            page.Children.Add(Card(logList));
            ShowSearch();
            return page;
        }

        /// <summary>
        /// Filter check plus a case-insensitive substring search; both must pass, and an empty
        /// search matches everything.
        /// </summary>
        bool Accept(LogLine l)
        {
            // Problems accepts errors and warnings only; Lua accepts only lines flagged as Lua.
            if (filter != Filter.All && !(filter == Filter.Lua ? l.Lua : (l.Kind == LogKind.Error || l.Kind == LogKind.Warn))) return false;
            return search.Length == 0 || l.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rebuilds the shown list from the selected source and restyles chips, follow state and
        /// counts; ReadLogs uses it when lines were cleared or trimmed.
        /// </summary>
        void RefreshLogs()
        {
            if (logList == null) return;
            var all = logRuntime ? runtimeLines : launcherLines;
            // A new collection is built and rebound instead of clearing the old one, which avoids
            // one change notification per line.
            shown = new ObservableCollection<LogLine>(all.Where(Accept));
            logList.ItemsSource = shown;
            // The first source chip is runtime, so it is lit when logRuntime is true.
            for (int i = 0; i < sourceButtons.Length; i++) ChipOn(sourceButtons[i], (i == 0) == logRuntime);
            for (int i = 0; i < filterButtons.Length; i++) ChipOn(filterButtons[i], i == (int)filter);
            ShowFollow();
            ShowLogInfo();
            // Scrolls at background priority, after the list has laid out its new items; scrolling
            // at once would stop short of the true end.
            if (follow) Dispatcher.BeginInvoke(new Action(() => logScroll?.ScrollToEnd()), DispatcherPriority.Background);
        }

        /// <summary>
        /// Footer shows the current file path and either the total or "shown of total" while a
        /// filter or search hides lines.
        /// </summary>
        void ShowLogInfo()
        {
            var tail = logRuntime ? runtimeTail : launcherTail;
            int total = (logRuntime ? runtimeLines : launcherLines).Count;
            logFile.Text = tail.File ?? "";
            logCount.Text = shown.Count == total
                ? T.S(total + " regels", total + " lines")
                : T.S(shown.Count + " van " + total + " regels", shown.Count + " of " + total + " lines");
        }

        /// <summary>
        /// Safe to call before LogsPage has built the follow button.
        /// </summary>
        void ShowFollow()
        {
            if (followText == null) return;
            followText.Text = follow ? "●  LIVE" : "❚❚  " + T.S("GEPAUZEERD", "PAUSED");
            followText.Foreground = follow ? Green : Amber;
            followButton.Background = follow ? (Brush)B(0x264CE0A0) : (Brush)B(0x26FFC34D);
        }

        /// <summary>
        /// Empty search shows a placeholder in the body font; otherwise the text is followed by a
        /// caret glyph.
        /// </summary>
        void ShowSearch()
        {
            searchText.Inlines.Clear();
            if (search.Length == 0)
            {
                searchText.Inlines.Add(new Run(T.S("typ om te zoeken", "type to search")) { Foreground = Dim, FontFamily = Body });
                return;
            }
            searchText.Inlines.Add(new Run(search) { Foreground = TextB });
            searchText.Inlines.Add(new Run("▏") { Foreground = Orange });
        }

        /// <summary>
        /// The Logs tab has no text box: printable keys add to the search, Backspace removes from
        /// it, and navigation keys scroll.
        /// </summary>
        void LogsKey(int vk, char ch, bool ctrl)
        {
            if (ctrl)
            {
                // Ctrl+C copies the lines now shown (after filter and search), not the whole log.
                if (vk == 0x43) { CopyLogs(); return; } // C
                if (vk == 0x56) // V
                {
                    try
                    {
                        if (Clipboard.ContainsText())
                        {
                            // Pasted text is flattened to one line: carriage returns are removed
                            // and newlines become spaces.
                            search += Clipboard.GetText().Replace("\r", "").Replace("\n", " ");
                            ShowSearch();
                            RefreshLogs();
                        }
                    }
                    catch (Exception) { }
                }
                return;
            }
            // Retries the lookup in case Loaded has not yet found the ScrollViewer.
            if (logScroll == null) logScroll = FindScroll(logList);
            switch (vk)
            {
                // Either arrow toggles between the two logs, since there are only two.
                case VK_LEFT: case VK_RIGHT:
                    logRuntime = !logRuntime; follow = true; RefreshLogs();
                    break;
                // Up and Down move three lines per press.
                case VK_UP: logScroll?.LineUp(); logScroll?.LineUp(); logScroll?.LineUp(); break;
                case VK_DOWN: logScroll?.LineDown(); logScroll?.LineDown(); logScroll?.LineDown(); break;
                case VK_PRIOR: logScroll?.PageUp(); break;
                case VK_NEXT: logScroll?.PageDown(); break;
                case VK_HOME: logScroll?.ScrollToHome(); break;
                // End turns following back on and jumps to the newest line.
                case VK_END: follow = true; ShowFollow(); logScroll?.ScrollToEnd(); break;
                case VK_BACK:
                    if (search.Length > 0) { search = search.Substring(0, search.Length - 1); ShowSearch(); RefreshLogs(); }
                    break;
                // Enter is swallowed so it is not treated as a search character.
                case VK_RETURN: break;
                default:
                    if (ch != 0) { search += ch.ToString(); ShowSearch(); RefreshLogs(); }
                    break;
            }
        }

        /// <summary>
        /// Copies the shown lines with their time (or ten spaces when there is none) and a "lua: "
        /// tag on the first line of each Lua message; the count label confirms it.
        /// </summary>
        void CopyLogs()
        {
            // Clipboard errors are ignored and the label stays unchanged.
            try { Clipboard.SetText(string.Join(Environment.NewLine, shown.Select(l => (l.Time.Length > 0 ? l.Time + "  " : "          ") + (l.Lua && !l.More ? "lua: " : "") + l.Text))); logCount.Text = T.S(shown.Count + " regels gekopieerd", shown.Count + " lines copied"); }
            catch (Exception) { }
        }

        // ================= log op de achtergrond =================

        void ReadLogs()
        {
            // One polling step: reads new lines from both logs, feeds runtime lines to every
            // script and console watch, updates the stored lines and the visible list, and redraws
            // only what changed.
            bool runsChanged = false, consoleChanged = false;
            // Returns only the lines added since the last read.
            var fresh = runtimeTail.Read();
            // When the runtime log starts over, the stored lines are cleared before the new ones
            // are appended.
            if (runtimeTail.Restarted) runtimeLines.Clear();
            foreach (var line in fresh)
            {
                // Every new runtime line goes to every watch; a watch that has finished or failed
                // ignores it.
                foreach (var w in scriptRuns.Values) runsChanged |= w.Feed(line);
                foreach (var c in console) if (c.watch != null) consoleChanged |= c.watch.Feed(line);
            }
            var freshLauncher = launcherTail.Read();
            if (launcherTail.Restarted) launcherLines.Clear();
            // Append also trims; the flags say whether lines were dropped from the front.
            bool rolled = Append(runtimeLines, fresh);
            bool rolledLauncher = Append(launcherLines, freshLauncher);

            if (logList != null)
            {
                // Only the log currently shown updates the list.
                var fillsList = logRuntime ? fresh : freshLauncher;
                // A restart or a trim leaves shown out of step with the stored list, and more than
                // 400 new lines are cheaper to rebind at once, so these cases rebuild; otherwise
                // matching lines are appended in place.
                if ((logRuntime ? runtimeTail.Restarted | rolled : launcherTail.Restarted | rolledLauncher) || fillsList.Count > 400)
                    RefreshLogs();
                else if (fillsList.Count > 0)
                {
                    // Incremental path: only lines passing the current filter and search are
                    // added.
                    foreach (var line in fillsList) if (Accept(line)) shown.Add(line);
                    ShowLogInfo();
                }
            }

            // Een run die het spel niet oppakt, krijgt ook zonder nieuwe regels zijn melding.
            runsChanged |= scriptRuns.Values.Count(FirstNotPickedUp) > 0;
            // Same for console entries, so their "not picked up" state appears after three seconds
            // even if the log stays silent.
            consoleChanged |= console.Count(c => FirstNotPickedUp(c.watch)) > 0;
            if (runsChanged) ShowRun();
            if (consoleChanged) ShowConsole();

            // The strip, status and runtime card depend only on the runtime log; the empty strip
            // check makes the first call draw them even when no lines arrived.
            if (fresh.Count > 0 || strip.Children.Count == 0)
            {
                ShowStrip();
                ShowStatus();
                if (tab == Tab.Game) ShowGame();
            }
        }

        /// <summary>
        /// True only on the first call after a watch has gone three seconds without being picked
        /// up, so that state is drawn once.
        /// </summary>
        private static bool FirstNotPickedUp(RunWatch w)
        {
            if (w == null || w.Reported || w.Failed || !w.NotPickedUp) return false;
            w.Reported = true;
            return true;
        }

        /// <summary>
        /// Appends and caps the list: past MaxLines it trims to the newest KeepLines. With 6001
        /// lines, 1501 are removed and 4500 remain. Returns true when it trimmed.
        /// </summary>
        static bool Append(List<LogLine> list, List<LogLine> fresh)
        {
            list.AddRange(fresh);
            if (list.Count <= MaxLines) return false;
            // Trimming to 4500 rather than 6000 leaves room for 1500 more lines before the next
            // trim and rebuild.
            list.RemoveRange(0, list.Count - KeepLines);
            return true;
        }

        // ================= statusregel, speed-chip en Game-tab =================

        void ShowStrip()
        {
            // Rebuilt from scratch: a header row, then the last five runtime lines or a note that
            // none exist yet.
            strip.Children.Clear();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var more = new TextBlock { Text = T.S("alle logs (F3) ›", "all logs (F3) ›"), FontSize = 12, Foreground = OrangeText };
            DockPanel.SetDock(more, Dock.Right);
            head.Children.Add(more);
            var kicker = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Muted };
            kicker.Inlines.Add(new Run("● ") { Foreground = Green });
            kicker.Inlines.Add(new Run("LIVE  ·  BRINEMEX_RUNTIME.LOG"));
            head.Children.Add(kicker);
            strip.Children.Add(head);

            // Takes the newest five lines or fewer.
            var lines = runtimeLines.Skip(Math.Max(0, runtimeLines.Count - 5)).ToList();
            if (lines.Count == 0)
                strip.Children.Add(new TextBlock { Text = T.S("Nog niets: de runtime schrijft hier zodra FC 27 start.", "Nothing yet: the runtime writes here once FC 27 starts."), FontSize = 13, Foreground = Dim });
            foreach (var l in lines)
            {
                var t = new TextBlock { FontFamily = Mono, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) };
                // Lines without a time get blank padding so the text column stays aligned.
                t.Inlines.Add(new Run((l.Time.Length > 0 ? l.Time : "        ") + "  ") { Foreground = Dim });
                if (l.Lua && !l.More) t.Inlines.Add(new Run("LUA  ") { Foreground = OrangeText, FontWeight = FontWeights.Bold });
                t.Inlines.Add(new Run(l.Text) { Foreground = l.Brush });
                strip.Children.Add(t);
            }
        }

        /// <summary>
        /// Summary of the runtime since its last start, derived by State from the runtime log
        /// lines.
        /// </summary>
        sealed class RuntimeState
        {
            public string Loaded, Lua, Failed;
            public bool Hooks;
            public int Autorun, Errors, Warnings;
            public readonly List<LogLine> Recent = new List<LogLine>();
        }

        /// <summary>
        /// Scans from the last "loaded inside" line onward, so only the current game session
        /// counts; without such a line it returns null and callers show "not started".
        /// </summary>
        RuntimeState State()
        {
            // Continuation lines are never taken as the start marker.
            int start = runtimeLines.FindLastIndex(l => !l.More && l.Text.StartsWith("BRINEMEXRuntime loaded inside"));
            if (start < 0) return null;
            var s = new RuntimeState { Loaded = runtimeLines[start].Time };
            // Each recognised line sets one field; errors and warnings are counted on every
            // non-continuation line.
            for (int i = start + 1; i < runtimeLines.Count; i++)
            {
                var l = runtimeLines[i];
                // Continuation lines are skipped here, so a multi-line error counts once.
                if (l.More) continue;
                if (l.Text == "BRINEMEXRuntime hooks active") s.Hooks = true;
                else if (l.Text.StartsWith("BRINEMEXRuntime NOT active")) s.Failed = l.Text.Substring(Math.Min(l.Text.Length, 26)).TrimStart(':', ' ');
                else if (l.Lua && l.Text.Contains(" ready in ")) s.Lua = l.Text.Substring(0, l.Text.IndexOf(" ready in "));
                else if (l.Lua && l.Text.StartsWith("running ") && l.Text.IndexOf("\\autorun\\", StringComparison.OrdinalIgnoreCase) >= 0) s.Autorun++;
                // Counts every error and warning since the start marker, including those from
                // scripts.
                if (l.Kind == LogKind.Error) s.Errors++; else if (l.Kind == LogKind.Warn) s.Warnings++;
                // Keeps only the five newest problems, oldest dropped first.
                if (l.Kind == LogKind.Error || l.Kind == LogKind.Warn) { s.Recent.Add(l); if (s.Recent.Count > 5) s.Recent.RemoveAt(0); }
            }
            return s;
        }

        /// <summary>
        /// Header status: grey when the runtime has not started, red when it reported not active,
        /// amber while hooks are pending or when errors exist, and green when hooked with no
        /// errors.
        /// </summary>
        void ShowStatus()
        {
            if (statusText == null) return;
            var s = State();
            if (s == null) { statusDot.Fill = Dim; statusText.Text = T.S("Runtime: nog niet gestart", "Runtime: not started yet"); return; }
            // Failure wins over everything; errors only turn the dot amber once hooks are active.
            statusDot.Fill = s.Failed != null ? Red : (s.Hooks ? (s.Errors > 0 ? Amber : Green) : Amber);
            statusText.Text = s.Failed != null ? T.S("Runtime niet actief", "Runtime not active")
                : s.Hooks ? (s.Errors > 0 ? T.S("Runtime actief  ·  " + s.Errors + " fout(en)", "Runtime active  ·  " + s.Errors + " error(s)") : T.S("Runtime actief", "Runtime active"))
                : T.S("Runtime start…", "Runtime starting…");
        }

        /// <summary>
        /// Three equal columns with 18-unit gaps: speed and camera cards, the game window card, and
        /// the runtime card.
        /// </summary>
        FrameworkElement GamePage()
        {
            var page = new Grid();
            // Adds a gap column before every column but the first, giving column indexes 0, 2 and
            // 4.
            for (int c = 0; c < 3; c++)
            {
                if (c > 0) page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                page.ColumnDefinitions.Add(new ColumnDefinition());
            }

            var game = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            game.Children.Add(Kicker("SPEEDHACK"));
            game.Children.Add(new TextBlock { Text = T.S("Het hele spel sneller of langzamer: menu's en wedstrijden. Werkt meteen.", "The whole game faster or slower: menus and matches. Works at once."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });
            speedOn = new TextBlock { FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = 22, VerticalAlignment = VerticalAlignment.Center };
            var speedRow = GameRow(0, T.S("Speedhack", "Speedhack"), speedOn);
            // Clicking the toggle row flips the speedhack; ChangeSpeed ignores the direction for
            // row 0.
            speedRow.MouseLeftButtonUp += delegate { ChangeSpeed(0, 1); };

            speedValue = new TextBlock { FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = 26, Width = 80, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var numbers = new StackPanel { Orientation = Orientation.Horizontal };
            // The arrows use row 1 logic: the first press turns the speedhack on, later presses
            // step the speed.
            numbers.Children.Add(Arrow("◀", delegate { ChangeSpeed(1, -1); }));
            numbers.Children.Add(speedValue);
            numbers.Children.Add(Arrow("▶", delegate { ChangeSpeed(1, 1); }));
            var speedNumRow = GameRow(1, T.S("Snelheid", "Speed"), numbers);

            game.Children.Add(speedRow);
            game.Children.Add(speedNumRow);

            var presets = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (double v in new[] { 0.5, 1, 2, 4, 8 })
            {
                double value = v;
                // A preset sets the value and also turns the speedhack on if it was off.
                var b = SmallButton(BrinemexOptions.SpeedText(v), delegate { BrinemexOptions.Speed = value; if (!BrinemexOptions.Speedhack) BrinemexOptions.Speedhack = true; SpeedSet(); });
                b.Margin = new Thickness(0, 0, 8, 8);
                presets.Children.Add(b);
            }
            game.Children.Add(presets);

            var cam = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            cam.Children.Add(Kicker(T.S("CAMERA IN BEELD", "CAMERA ON SCREEN")));
            cam.Children.Add(new TextBlock { Text = T.S("Linksonder in het beeld: welke camera je ziet, uit welke set en waar hij staat. Het spel tekent het zelf, dus het staat in je screenshots en opnames. Werkt meteen.", "Bottom left in the picture: which camera you see, from which set and where it stands. The game draws it itself, so it is in your screenshots and recordings. Works at once."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });
            camOn = new TextBlock { FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = 22, VerticalAlignment = VerticalAlignment.Center };
            var camRow = GameRow(2, T.S("Camera tonen", "Show camera"), camOn);
            camRow.MouseLeftButtonUp += delegate { ToggleCamera(); };
            cam.Children.Add(camRow);
            // Order must match the indexes given to GameRow and used by GameKey.
            gameRows = new[] { speedRow, speedNumRow, camRow };

            var left = new StackPanel();
            left.Children.Add(Card(game));
            var camCard = Card(cam);
            camCard.Margin = new Thickness(0, 18, 0, 0);
            left.Children.Add(camCard);
            page.Children.Add(left);

            var win = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            win.Children.Add(Kicker(T.S("SPELVENSTER", "GAME WINDOW")));
            win.Children.Add(new TextBlock { Text = T.S("De binnenkant van het venster precies op deze maat, linksboven op het scherm. Alleen bij borderless of in een venster; FC 27 begint elke keer weer op zijn eigen maat.", "The inside of the window at exactly this size, top left on the screen. Borderless or windowed only; FC 27 starts at its own size every time."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });
            windowNow = new TextBlock { FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = 30, Margin = new Thickness(0, 0, 0, 12) };
            win.Children.Add(windowNow);
            var sizes = new WrapPanel();
            foreach (var d in new[] { new[] { 1280, 720 }, new[] { 1600, 900 }, new[] { 1920, 1080 }, new[] { 2560, 1440 } })
            {
                int w = d[0], h = d[1];
                // The resize goes through the Lua console path, so its result appears on the
                // Console tab; clearing placed makes the next Place re-apply position and scale.
                var b = SmallButton(w + " × " + h, delegate { RunLua("SetWindowSize(" + w + ", " + h + ")"); placed = Rect.Empty; });
                b.Margin = new Thickness(0, 0, 8, 8);
                sizes.Children.Add(b);
            }
            win.Children.Add(sizes);
            win.Children.Add(new TextBlock { Text = T.S("Wat het doet, staat in Console.", "What it does shows in Console."), Foreground = Dim, FontSize = 13, Margin = new Thickness(0, 6, 0, 0) });
            var winCard = Card(win);
            Grid.SetColumn(winCard, 2);
            page.Children.Add(winCard);

            var state = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            state.Children.Add(Kicker("RUNTIME"));
            state.Children.Add(new TextBlock { Text = T.S("BRINEMEXRuntime.dll in FC 27: de carrière-onderdelen, Lua en dit menu. Uit brinemex_runtime.log sinds de laatste start van het spel.", "BRINEMEXRuntime.dll in FC 27: the career parts, Lua and this menu. From brinemex_runtime.log since the game last started."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });
            stateRows = new StackPanel();
            state.Children.Add(stateRows);
            // Jumps to the runtime log with the Problems filter and no search.
            var problems = SmallButton(T.S("Problemen in de log", "Problems in the log"), delegate { logRuntime = true; filter = Filter.Problems; search = ""; ShowSearch(); ShowTab(Tab.Logs); });
            problems.Margin = new Thickness(0, 14, 0, 0);
            problems.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            state.Children.Add(problems);
            var stateCard = Card(state);
            Grid.SetColumn(stateCard, 4);
            page.Children.Add(stateCard);

            // Starts with the speed toggle highlighted.
            SelectGame(0);
            return page;
        }

        /// <summary>
        /// A selectable row with a label on the left and a control docked right; hovering selects
        /// it, so mouse and keyboard share one highlight.
        /// </summary>
        Border GameRow(int index, string label, FrameworkElement right)
        {
            var row = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(new TextBlock { Text = label, FontSize = 17, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
            // Negative side margins let the highlight extend into the card's padding.
            var box = new Border { Child = row, Padding = new Thickness(14, 10, 10, 10), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(3, 0, 0, 0), BorderBrush = Brushes.Transparent, Margin = new Thickness(-14, 1, -10, 1), MinHeight = 52 };
            box.MouseEnter += delegate { SelectGame(index); };
            return box;
        }

        /// <summary>
        /// Clickable glyph used for the speed arrows.
        /// </summary>
        TextBlock Arrow(string glyph, Action click)
        {
            var t = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 16, Padding = new Thickness(8, 4, 8, 4), Foreground = Orange, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // Marking the click handled stops it bubbling to the elements above.
            t.MouseLeftButtonUp += (s, e) => { click(); e.Handled = true; };
            return t;
        }

        /// <summary>
        /// Highlights one Game row, wrapping: from row 0, Up goes to row 2.
        /// </summary>
        void SelectGame(int i)
        {
            gameSel = (i + gameRows.Length) % gameRows.Length;
            for (int n = 0; n < gameRows.Length; n++)
            {
                gameRows[n].Background = n == gameSel ? (Brush)OrangeSoft : Brushes.Transparent;
                gameRows[n].BorderBrush = n == gameSel ? (Brush)Orange : Brushes.Transparent;
            }
        }

        /// <summary>
        /// Up and Down move between rows. On the camera row, Left, Right and Enter all toggle the
        /// camera. On the speed rows, Left and Right go to ChangeSpeed, and Enter toggles the
        /// speedhack.
        /// </summary>
        void GameKey(int vk)
        {
            if (vk == VK_UP || vk == VK_DOWN) { SelectGame(gameSel + (vk == VK_UP ? -1 : 1)); return; }
            // On the camera row any of the three keys toggles, since it has no value to step.
            if (gameSel == 2 && (vk == VK_LEFT || vk == VK_RIGHT || vk == VK_RETURN)) { ToggleCamera(); return; }
            if (gameSel == 2) return;
            // On row 0 Left and Right both toggle the speedhack, because ChangeSpeed ignores the
            // direction for that row.
            if (vk == VK_LEFT) ChangeSpeed(gameSel, -1);
            else if (vk == VK_RIGHT) ChangeSpeed(gameSel, 1);
            else if (vk == VK_RETURN) ChangeSpeed(0, 1);
        }

        /// <summary>
        /// Row 0 toggles the speedhack. For row 1, the first press only turns it on if it was off,
        /// and later presses step the speed in the given direction.
        /// </summary>
        void ChangeSpeed(int row, int dir)
        {
            // BrinemexOptions.StepSpeed decides the next value.
            if (row == 0) BrinemexOptions.Speedhack = !BrinemexOptions.Speedhack;
            else if (!BrinemexOptions.Speedhack) BrinemexOptions.Speedhack = true;
            else BrinemexOptions.Speed = BrinemexOptions.StepSpeed(BrinemexOptions.Speed, dir);
            SpeedSet();
        }

        /// <summary>
        /// Redraws the speed controls, writes the new state to the launcher log and tells
        /// ScriptMenu that the speed changed.
        /// </summary>
        void SpeedSet()
        {
            ShowSpeed();
            // Logged as, for example, "speedhack on, 2x".
            ScriptMenu.Log("script menu: speedhack " + (BrinemexOptions.Speedhack ? "on" : "off") + ", " + BrinemexOptions.Speed + "x");
            ScriptMenu.SpeedChanged();
        }

        /// <summary>
        /// Flips the camera readout option, redraws the camera controls and logs the new state.
        /// </summary>
        void ToggleCamera()
        {
            BrinemexOptions.CameraHud = !BrinemexOptions.CameraHud;
            ShowCamera();
            ScriptMenu.Log("script menu: camera on screen " + (BrinemexOptions.CameraHud ? "on" : "off"));
        }

        /// <summary>
        /// The row text and the header chip follow the option; the chip is only visible while it is
        /// on.
        /// </summary>
        void ShowCamera()
        {
            bool on = BrinemexOptions.CameraHud;
            if (camOn != null)
            {
                camOn.Text = on ? T.S("AAN", "ON") : T.S("UIT", "OFF");
                camOn.Foreground = on ? Orange : Muted;
            }
            // Null checks cover calls made before the header and Game page exist.
            if (camChip != null) camChip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both the Game tab controls and the header chip show the current speed; the chip is
        /// collapsed while the speedhack is off.
        /// </summary>
        void ShowSpeed()
        {
            bool on = BrinemexOptions.Speedhack;
            if (speedOn != null)
            {
                speedOn.Text = on ? T.S("AAN", "ON") : T.S("UIT", "OFF");
                speedOn.Foreground = on ? Orange : Muted;
                speedValue.Text = BrinemexOptions.SpeedText(BrinemexOptions.Speed);
                speedValue.Foreground = on ? TextB : Dim;
            }
            if (speedChip != null)
            {
                // The header chip appears only while the speedhack is on, showing the current
                // speed.
                speedChip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                speedChipText.Text = "SPEEDHACK  " + BrinemexOptions.SpeedText(BrinemexOptions.Speed);
            }
        }

        /// <summary>
        /// Refreshes the Game tab's window size and runtime card; ShowTab calls it on entry, and
        /// ReadLogs calls it on new runtime lines while this tab is open.
        /// </summary>
        void ShowGame()
        {
            Rect? g = OverlayWindow.GameArea();
            // Shows GameArea's width and height rounded to whole numbers, as returned and without
            // DPI conversion.
            windowNow.Text = g.HasValue ? g.Value.Width.ToString("0") + " × " + g.Value.Height.ToString("0") : T.S("geen spelvenster", "no game window");
            windowNow.Foreground = g.HasValue ? TextB : Dim;

            stateRows.Children.Clear();
            var state = State();
            // Local helper adding one dot, label and value row to the runtime card; long values
            // are cut at 230 units.
            void Row(Brush dot, string label, string value)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var v = new TextBlock { Text = value, Foreground = Soft, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230 };
                DockPanel.SetDock(v, Dock.Right);
                row.Children.Add(v);
                row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = dot, Margin = new System.Windows.Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = label, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
                stateRows.Children.Add(row);
            }
            // Without a start marker only one grey row is shown.
            if (state == null) { Row(Dim, T.S("Geladen", "Loaded"), T.S("nog niet in deze log", "not in this log yet")); return; }
            Row(Green, T.S("Geladen in FC 27", "Loaded in FC 27"), state.Loaded);
            // Hooked row: red with the failure text, green "yes", or amber "busy" while neither
            // has appeared.
            Row(state.Failed != null ? Red : state.Hooks ? Green : Amber, T.S("Ingehaakt", "Hooked"), state.Failed != null ? state.Failed : (state.Hooks ? T.S("ja", "yes") : T.S("bezig…", "busy…")));
            Row(state.Lua != null ? Green : Dim, "Lua", state.Lua ?? "—");
            Row(state.Autorun > 0 ? Green : Dim, T.S("Autorun-scripts", "Autorun scripts"), state.Autorun.ToString());
            Row(state.Errors > 0 ? Red : Green, T.S("Fouten", "Errors"), state.Errors.ToString());
            Row(state.Warnings > 0 ? Amber : Green, T.S("Waarschuwingen", "Warnings"), state.Warnings.ToString());
            // The five newest errors and warnings appear below the rows, each limited to about two
            // lines.
            if (state.Recent.Count > 0)
            {
                var head = Kicker(T.S("LAATSTE PROBLEMEN", "LATEST PROBLEMS"));
                head.Margin = new Thickness(0, 16, 0, 6);
                stateRows.Children.Add(head);
                foreach (var l in state.Recent)
                    stateRows.Children.Add(new TextBlock { Text = l.Time + "  " + l.Text, FontFamily = Mono, FontSize = 12, Foreground = l.Brush, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 2) });
            }
        }


        // ================= bouwstenen =================

        static Border Card(UIElement child)
        {
            // The rounded, bordered panel behind every section.
            return new Border { Child = child, Background = Panel, CornerRadius = new CornerRadius(10), BorderBrush = Line, BorderThickness = new Thickness(1) };
        }

        static TextBlock DisplayText(string text, double size, Brush fg, Thickness margin = default(Thickness))
        {
            return new TextBlock { Text = text, FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = size, Foreground = fg, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
        }

        static TextBlock Kicker(string text) { return new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = OrangeText }; }

        /// <summary>
        /// Small outlined button; the border turns orange on hover and the click runs on mouse
        /// button up.
        /// </summary>
        static Border SmallButton(string text, Action click)
        {
            var b = new Border { Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Soft }, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Background = Raised, Cursor = Cursors.Hand, BorderBrush = Line, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            b.MouseEnter += delegate { b.BorderBrush = Orange; };
            b.MouseLeave += delegate { b.BorderBrush = Line; };
            b.MouseLeftButtonUp += delegate { click(); };
            return b;
        }

        static Border PrimaryButton(string text, Action click)
        {
            var inner = new TextBlock { Text = text, FontFamily = Display, FontStyle = FontStyles.Italic, FontWeight = FontWeights.ExtraBold, FontSize = 22, Foreground = B(0xFF121417) };
            var b = new Border { Child = inner, Padding = new Thickness(24, 9, 24, 9), CornerRadius = new CornerRadius(12), Background = Orange, Cursor = Cursors.Hand };
            b.MouseEnter += delegate { b.Background = B(0xFFFF8F3D); };
            b.MouseLeave += delegate { b.Background = Orange; };
            b.MouseLeftButtonUp += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Toggle chip created in the off style; ChipOn switches its look, and RefreshLogs sets
        /// which chip is on.
        /// </summary>
        static Border Chip(string text, Action click)
        {
            var b = new Border { Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold }, Padding = new Thickness(13, 6, 13, 6), CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 0), BorderThickness = new Thickness(1) };
            b.MouseLeftButtonUp += delegate { click(); };
            ChipOn(b, false);
            return b;
        }

        /// <summary>
        /// Expects the chip's child to be a TextBlock, as Chip builds it.
        /// </summary>
        static void ChipOn(Border b, bool on)
        {
            b.Background = on ? (Brush)OrangeSoft : Brushes.Transparent;
            b.BorderBrush = on ? (Brush)Orange : Line;
            ((TextBlock)b.Child).Foreground = on ? TextB : Muted;
        }

        /// <summary>
        /// Creates the folder if needed so Explorer does not fail on a missing path; any error is
        /// ignored.
        /// </summary>
        static void OpenFolder(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Parses the shared styles from XAML at run time: thin scroll bars, bare non-focusable
        /// list items, a virtualised and non-focusable ListBox, and the LogLine item template.
        /// </summary>
        static ResourceDictionary Styles()
        {
            // The template binds Time, Tag, Text and Brush on LogLine; pixel scrolling with
            // recycling keeps long logs smooth.
            return (ResourceDictionary)XamlReader.Parse(@"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Style x:Key=""TrackButton"" TargetType=""RepeatButton"">
    <Setter Property=""Focusable"" Value=""False"" />
    <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""RepeatButton""><Border Background=""Transparent"" /></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key=""ThinThumb"" TargetType=""Thumb"">
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""Thumb"">
          <Border x:Name=""b"" Background=""#3A3F46"" CornerRadius=""4"" Margin=""1"" />
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""#5A616B"" /></Trigger>
            <Trigger Property=""IsDragging"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""#FF7A1A"" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""ScrollBar"">
    <Setter Property=""Background"" Value=""Transparent"" />
    <Setter Property=""Width"" Value=""10"" />
    <Setter Property=""MinWidth"" Value=""10"" />
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""ScrollBar"">
          <Grid Background=""Transparent"" Margin=""0,4,2,4"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
              <Track.DecreaseRepeatButton><RepeatButton Command=""ScrollBar.PageUpCommand"" Style=""{StaticResource TrackButton}"" /></Track.DecreaseRepeatButton>
              <Track.IncreaseRepeatButton><RepeatButton Command=""ScrollBar.PageDownCommand"" Style=""{StaticResource TrackButton}"" /></Track.IncreaseRepeatButton>
              <Track.Thumb><Thumb Style=""{StaticResource ThinThumb}"" /></Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
    <Style.Triggers>
      <Trigger Property=""Orientation"" Value=""Horizontal"">
        <Setter Property=""Width"" Value=""Auto"" />
        <Setter Property=""MinWidth"" Value=""0"" />
        <Setter Property=""Height"" Value=""10"" />
        <Setter Property=""MinHeight"" Value=""10"" />
        <Setter Property=""Template"">
          <Setter.Value>
            <ControlTemplate TargetType=""ScrollBar"">
              <Grid Background=""Transparent"" Margin=""4,0,4,2"">
                <Track x:Name=""PART_Track"">
                  <Track.DecreaseRepeatButton><RepeatButton Command=""ScrollBar.PageLeftCommand"" Style=""{StaticResource TrackButton}"" /></Track.DecreaseRepeatButton>
                  <Track.IncreaseRepeatButton><RepeatButton Command=""ScrollBar.PageRightCommand"" Style=""{StaticResource TrackButton}"" /></Track.IncreaseRepeatButton>
                  <Track.Thumb><Thumb Style=""{StaticResource ThinThumb}"" /></Track.Thumb>
                </Track>
              </Grid>
            </ControlTemplate>
          </Setter.Value>
        </Setter>
      </Trigger>
    </Style.Triggers>
  </Style>
  <Style TargetType=""ListBoxItem"">
    <Setter Property=""Focusable"" Value=""False"" />
    <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""ListBoxItem""><ContentPresenter /></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType=""ListBox"">
    <Setter Property=""Background"" Value=""Transparent"" />
    <Setter Property=""BorderThickness"" Value=""0"" />
    <Setter Property=""Focusable"" Value=""False"" />
    <Setter Property=""ScrollViewer.HorizontalScrollBarVisibility"" Value=""Disabled"" />
    <Setter Property=""ScrollViewer.CanContentScroll"" Value=""True"" />
    <Setter Property=""VirtualizingPanel.IsVirtualizing"" Value=""True"" />
    <Setter Property=""VirtualizingPanel.VirtualizationMode"" Value=""Recycling"" />
    <Setter Property=""VirtualizingPanel.ScrollUnit"" Value=""Pixel"" />
  </Style>
  <DataTemplate x:Key=""LogLine"">
    <DockPanel Margin=""0,1,8,1"">
      <TextBlock DockPanel.Dock=""Left"" Width=""72"" Text=""{Binding Time}"" Foreground=""#5D646C"" />
      <TextBlock DockPanel.Dock=""Left"" Width=""38"" Text=""{Binding Tag}"" Foreground=""#FF8A33"" FontWeight=""Bold"" />
      <TextBlock Text=""{Binding Text}"" Foreground=""{Binding Brush}"" TextWrapping=""Wrap"" />
    </DockPanel>
  </DataTemplate>
</ResourceDictionary>");
        }
        /// <summary>
        /// Volgt wat het spel in het log schrijft over één run van een script.
        /// </summary>
        sealed class RunWatch
        {
            /// <summary>
            /// The exact log text that marks this run's start: "running " followed by the full
            /// script path.
            /// </summary>
            readonly string marker;
            /// <summary>
            /// Start time used for the three-second "not picked up" check.
            /// </summary>
            readonly DateTime started = DateTime.Now;
            /// <summary>
            /// When the start marker was seen; used for the 15-second cut-off and the time in the
            /// state text.
            /// </summary>
            DateTime seenAt;
            /// <summary>
            /// Seen: the start marker arrived. Done: output collection has ended. Error: an error
            /// line was collected. Failed: the run could not be started.
            /// </summary>
            public bool Seen, Done, Error, Failed;
            /// <summary>
            /// Set once the "not picked up" state has been drawn.
            /// </summary>
            public bool Reported;
            /// <summary>
            /// Lua lines collected for this run, continuation lines included.
            /// </summary>
            public readonly List<LogLine> Lines = new List<LogLine>();

            /// <summary>
            /// The path must match what the runtime logs, compared without regard to case.
            /// </summary>
            public RunWatch(string path) { marker = "running " + path; }

            /// <summary>Eén nieuwe logregel; true als er voor deze run iets veranderde.</summary>
            public bool Feed(LogLine l)
            {
                // A finished or failed watch ignores all further lines.
                if (Done || Failed) return false;
                // Until the start marker arrives, every other line is ignored, so output from
                // earlier runs is never collected.
                if (!Seen)
                {
                    // Only a first Lua line equal to the marker counts; the change is reported so
                    // the view updates.
                    if (l.Lua && !l.More && l.Text.Equals(marker, StringComparison.OrdinalIgnoreCase)) { Seen = true; seenAt = DateTime.Now; return true; }
                    return false;
                }
                // Another script's start ends this run's output.
                if (l.Lua && !l.More && l.Text.StartsWith("running ")) { Done = true; return false; }
                // Collection also ends 15 seconds after the start, checked only when a new line
                // arrives.
                if ((DateTime.Now - seenAt).TotalSeconds > 15) { Done = true; return false; }
                // Keeps Lua lines and their continuations but skips lines starting with "event ".
                if (l.Lua && (l.More || !l.Text.StartsWith("event ")))
                {
                    Lines.Add(l);
                    if (l.Kind == LogKind.Error) Error = true;
                    return true;
                }
                return false;
            }

            /// <summary>Na drie seconden nog niet in het log: het spel pakt het niet op.</summary>
            public bool NotPickedUp { get { return !Seen && (DateTime.Now - started).TotalSeconds > 3; } }

            /// <summary>
            /// Checked in order: failed, not picked up, still waiting, then done with the time it
            /// was seen and whether an error was collected.
            /// </summary>
            public string StateText
            {
                get
                {
                    if (Failed) return T.S("niet gestart", "not started");
                    if (NotPickedUp) return T.S("het spel pakt het niet op (draait FC 27 met de ZENDETIA-runtime?)", "the game doesn't pick it up (is FC 27 running with the ZENDETIA runtime?)");
                    if (!Seen) return T.S("wacht op het spel…", "waiting for the game…");
                    return (Error ? T.S("fout", "error") : T.S("uitgevoerd", "run")) + "  ·  " + seenAt.ToString("HH:mm:ss");
                }
            }
            /// <summary>
            /// Red for failed or error, amber when not picked up, green once seen, otherwise muted
            /// while waiting.
            /// </summary>
            public Brush StateBrush { get { return Failed || Error ? ScriptMenuWindow.Red : NotPickedUp ? ScriptMenuWindow.Amber : Seen ? ScriptMenuWindow.Green : ScriptMenuWindow.Muted; } }
        }
    }
}
