/*
 * Runs a loopback-only HTTP listener that lets another local process push notifications and a
 * match/menu state, and shows each notification as a click-through, topmost card over the game
 * window. Start binds the port, retrying every 5 s on a DispatcherTimer while it is taken, writes
 * a heartbeat file every 10 s that advertises the port, and hands each accepted connection to its
 * own task. Serve parses a request on a thread-pool thread and then marshals the work to the UI
 * dispatcher, so network input reaches the queue and the inMatch and showing flags only on that
 * thread. Next shows one queued card at a time through a single reused OverlayWindow, whose
 * completion callback pulls the next item, while the match state holds the queue back. Card builds
 * the visual, which Render also writes to a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxdeTor
{
    public static class Overlay
    {
        /// <summary>
        /// The heartbeat file also carries this number, so a client can find the listener there.
        /// </summary>
        public const int Port = 47326;
        private static Dispatcher ui;
        private static OverlayWindow window;
        /// <summary>
        /// While true, cards stay queued and any card on screen is hidden at once.
        /// </summary>
        private static bool inMatch;
        /// <summary>
        /// True from Display until the window's completion callback runs, so at most one card is on
        /// screen.
        /// </summary>
        private static bool showing;
        /// <summary>
        /// Pending cards in arrival order; Next empties it all at once when no game is shown.
        /// </summary>
        private static readonly Queue<(string title, string text, string kind)> queue
            = new Queue<(string, string, string)>();

        /// <summary>
        /// Does nothing by default; assign a delegate to receive the overlay's diagnostic lines.
        /// </summary>
        public static Action<string> Log = _ => { };

        /// <summary>
        /// Non-null only while a bind has failed and retries are pending, which lets Start tell a
        /// retry tick from a repeated call.
        /// </summary>
        static System.Windows.Threading.DispatcherTimer retry;

        public static bool Start(Dispatcher dispatcher)
        {
            // Once bound (ui set and no retry pending), further calls return true without binding
            // again.
            if (ui != null && retry == null) return true;
            ui = dispatcher;
            TcpListener listener;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            catch (SocketException ex)
            {
                // Only the first failure creates the timer, so a single 5 s timer keeps calling
                // Start until the bind succeeds.
                if (retry == null)
                {
                    Log("overlay: port " + Port + " not free (" + ex.Message + "): another BRINEMEX Launcher runs; trying again every 5 s");
                    retry = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
                    {
                        Interval = TimeSpan.FromSeconds(5)
                    };
                    retry.Tick += (s, e) => Start(dispatcher);
                    retry.Start();
                }
                return false;
            }
            // Clearing retry makes later calls take the early return above.
            if (retry != null) { retry.Stop(); retry = null; }
            // The accept loop ends only when AcceptTcpClientAsync throws.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { break; }
                    // One connection per task: a half-sent request must not stall the rest.
                    _ = Task.Run(() => Serve(client));
                }
            });
            Log("overlay: listening on 127.0.0.1:" + Port);
            // Written at once so a fresh file exists before the first 10 s tick.
            Heartbeat();
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            timer.Tick += (s, e) => Heartbeat();
            timer.Start();
            // A clean shutdown would otherwise leave a fresh heartbeat for ten more seconds.
            if (System.Windows.Application.Current != null)
                System.Windows.Application.Current.Exit += (s, e) =>
                {
                    try { File.Delete(HeartbeatFile); } catch (Exception) { }
                };
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { File.Delete(HeartbeatFile); } catch (Exception) { }
            };
            return true;
        }

        /// <summary>
        /// Path of the heartbeat file that Start refreshes and deletes on exit.
        /// </summary>
        public static string HeartbeatFile => Path.Combine(Backend.AppData, "overlay.json");

        /// <summary>
        /// Writes for example {"port": 47326, "time": 1700000000}, with time in UTC Unix seconds.
        /// Errors are logged and not thrown because this runs from a timer tick.
        /// </summary>
        private static void Heartbeat()
        {
            try
            {
                Directory.CreateDirectory(Backend.AppData);
                var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                File.WriteAllText(HeartbeatFile,
                    "{\"port\": " + Port + ", \"time\": " + t + "}");
            }
            catch (Exception ex) { Log("overlay: heartbeat " + ex.Message); }
        }

        /// <summary>
        /// Handles one request per connection and closes it. Example: POST /state with
        /// {"state":"match"} calls SetMatch(true), and any other or missing state value calls
        /// SetMatch(false). Other methods or paths get 404, and a body that is not a JSON object
        /// gets 400.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            try
            {
                // Blocking reads throw after 2 s of silence; the exception is logged below and the
                // client disposed, so a stalled sender does not hold the task.
                client.ReceiveTimeout = 2000;
                var stream = client.GetStream();
                var (method, path, body) = ReadRequest(stream);
                int status = 404;
                if (method == "POST" && (path == "/notify" || path == "/state"))
                {
                    JObject data = null;
                    // A parse error leaves data null, which becomes a 400.
                    try { data = Json.Parse(body) as JObject; } catch (Exception) { }
                    // Missing fields default to an empty title and text and to kind "info".
                    if (data != null)
                    {
                        status = 200;
                        if (path == "/notify")
                            // Rendering happens on the UI thread; the game is not allowed to wait.
                            ui.BeginInvoke(new Action(() =>
                                Enqueue(data["title"] as string ?? "",
                                        data["text"] as string ?? "",
                                        data["kind"] as string ?? "info")));
                        else
                            ui.BeginInvoke(new Action(() =>
                                SetMatch(data["state"] as string == "match")));
                    }
                    else status = 400;
                }
                // Body is "ok" or "no"; Content-Length counts the UTF-8 bytes, and Connection:
                // close matches the client being disposed after one reply.
                var resp = Encoding.UTF8.GetBytes(status == 200 ? "ok" : "no");
                var head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\n"
                         + "Content-Type: text/plain\r\nContent-Length: " + resp.Length + "\r\n"
                         + "Connection: close\r\n\r\n";
                var hb = Encoding.ASCII.GetBytes(head);
                stream.Write(hb, 0, hb.Length);
                stream.Write(resp, 0, resp.Length);
            }
            catch (Exception ex) { Log("overlay: " + ex.Message); }
        }

        /// <summary>
        /// Reads the header one byte at a time until CRLF CRLF so that no body bytes are consumed
        /// early; each byte is cast to char, so the header is read as single-byte text. End of
        /// stream also ends the loop.
        /// </summary>
        private static (string method, string path, string body) ReadRequest(Stream s)
        {
            var head = new StringBuilder();
            int b, contentLength = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                head.Append((char)b);
                // Caps the header at 16384 characters; the IOException is logged by Serve.
                if (head.Length > 16384) throw new IOException("header too long");
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            // "POST /notify HTTP/1.1" gives method "POST" and path "/notify"; without a path, "/"
            // is used. A query string stays in the path, so "/notify?x" gets 404.
            var first = lines[0].Split(' ');
            foreach (var line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(15).Trim(), out contentLength);
            // Caps the body at 65536 bytes; anything beyond is left unread.
            contentLength = Math.Min(contentLength, 65536);
            var body = new byte[contentLength];
            var got = 0;
            // Stops early at end of stream and returns only the bytes that arrived.
            while (got < contentLength)
            {
                var r = s.Read(body, got, contentLength - got);
                if (r <= 0) break;
                got += r;
            }
            return (first[0], first.Length > 1 ? first[1] : "/",
                    Encoding.UTF8.GetString(body, 0, got));
        }

        /// <summary>
        /// Logs every message, even when the overlay option is off. Queue is not thread-safe; Serve
        /// calls this only through the UI dispatcher.
        /// </summary>
        public static void Enqueue(string title, string text, string kind)
        {
            Log("overlay: " + kind + " " + title + " - " + text);
            if (!BrinemexOptions.OverlayShown) return; // the message is kept in the log, the overlay does not show it
            queue.Enqueue((title, text, kind));
            Next();
        }

        /// <summary>
        /// inMatch is set before HideNow, whose callback calls Next; Next then returns at once and
        /// the queued cards wait. Leaving the match calls Next to resume.
        /// </summary>
        private static void SetMatch(bool match)
        {
            inMatch = match;
            Log("overlay: " + (match ? "match, messages wait" : "menu"));
            if (match) window?.HideNow();
            else Next();
        }

        // BRINEMEX_OVERLAY_ALWAYS=1 shows them over the desktop for testing.
        static bool GameShown => Environment.GetEnvironmentVariable("BRINEMEX_OVERLAY_ALWAYS") == "1" || Env.RunningGame();

        /// <summary>
        /// Shows nothing while a card is visible, during a match, or with an empty queue. The
        /// window is created on first use and reused. Its callback clears showing and calls Next
        /// again, chaining through the queue.
        /// </summary>
        private static void Next()
        {
            if (showing || inMatch || queue.Count == 0) return;
            if (!GameShown)
            {
                // A notification is only ever useful inside the game; discard instead of
                // letting a connect message from yesterday pop up over the unlock screen.
                queue.Clear();
                return;
            }
            var it = queue.Dequeue();
            if (window == null) window = new OverlayWindow();
            showing = true;
            window.Display(it.title, it.text, it.kind, () => { showing = false; Next(); });
        }

        // Same card, rendered to a PNG with this machine's own fonts.
        public static void Render(string title, string text, string kind, string png)
        {
            // An unbounded measure gives the card its natural size, with width held by the panel's
            // MaxWidth of 390.
            var el = OverlayWindow.Card(title, text, kind);
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            el.Arrange(new Rect(el.DesiredSize));
            // Twice the pixels at 192 DPI keeps the logical size at double resolution: a 300x60
            // card becomes a 600x120 PNG.
            var target = new RenderTargetBitmap(
                (int)Math.Ceiling(el.DesiredSize.Width * 2),
                (int)Math.Ceiling(el.DesiredSize.Height * 2),
                192, 192, PixelFormats.Pbgra32);
            target.Render(el);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(target));
            using (var f = File.Create(png)) enc.Save(f);
        }
    }

    /// <summary>
    /// Borderless, transparent, topmost window that neither takes focus nor receives clicks. It
    /// shows one card for Seconds, then fades out and reports completion through done.
    /// </summary>
    internal sealed class OverlayWindow : Window
    {
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Standard extended styles: TRANSPARENT passes mouse input through, TOOLWINDOW keeps the
        /// window off the Alt+Tab list, LAYERED supports per-pixel alpha, and NOACTIVATE keeps
        /// focus with the game.
        /// </summary>
        const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
                  WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
        /// <summary>
        /// Seconds is how long a card stays before the fade starts.
        /// </summary>
        const double Margin_ = 28, Seconds = 6;

        /// <summary>
        /// Maps a font file's base name to the family name inside that file; Font builds a
        /// "file#family" reference from it, and names not listed fall back to the bundled font.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> Families
            = new System.Collections.Generic.Dictionary<string, string>
            {
                ["EABold"] = "Cruyff Sans_020323",
                ["EAMedium"] = "Cruyff Sans_020323",
                ["EACondBold"] = "Cruyff Sans Condensed_020323",
                ["EAExpandedHeavy"] = "Cruyff Sans Expanded",
            };

        readonly ContentControl host = new ContentControl();
        readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// While a card is up, topmost is re-asserted every 150 ms.
        /// </summary>
        readonly DispatcherTimer topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Cleared before it is invoked, so each card's callback runs at most once across FadeOut
        /// and HideNow.
        /// </summary>
        Action done;

        public OverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            Content = host;
            // The native handle exists only from SourceInitialized, and WPF properties cannot make
            // a window click-through, so the styles are added here.
            SourceInitialized += (s, e) =>
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE)
                    | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE);
                SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            };
            // After Seconds, both timers stop and the fade begins.
            timer.Tick += (s, e) => { timer.Stop(); topmostTimer.Stop(); FadeOut(); };
            // FC is borderless and maximized, so a popup that was behind it stays behind
            // it. Topmost has to be re-asserted, or the pop-up only appears once the game
            // has been alt-tabbed out and back.
            topmostTimer.Tick += (s, e) =>
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero)
                    SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            };
        }

        // Returns the client area of the running game in Win32 pixels.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        struct POINT { public int X, Y; }
        struct RECT { public int L, T, R, B; }

        /// <summary>
        /// Returns the client area, in screen pixels, of the first process named FC27 with a usable
        /// main window. It skips a missing handle, a failed GetClientRect, a width under 200, and
        /// exactly 800x450; with no match it returns null and Place uses the work area.
        /// </summary>
        internal static System.Windows.Rect? GameArea()
        {
            foreach (var p in Process.GetProcessesByName("FC27"))
            {
                var h = p.MainWindowHandle;
                // 800x450 on a 1920x1080 screen is the game's own one-time splash before
                // it switches to the full native resolution, which is what we anchor to.
                if (h == IntPtr.Zero || !GetClientRect(h, out var r) || r.R - r.L < 200 || (r.R - r.L) == 800 && (r.B - r.T) == 450) continue;
                // ClientToScreen turns the client origin (0,0) into the screen position of the
                // area's top-left corner.
                var o = new POINT(); ClientToScreen(h, ref o);
                return new Rect(o.X, o.Y, r.R - r.L, r.B - r.T);
            }
            return null;
        }
        /// <summary>
        /// UpdateLayout first so ActualWidth reflects the new card under SizeToContent.
        /// TransformFromDevice turns device pixels into DIPs. Example: a 1920x1080 game at 0,0 at
        /// 100% scale with a 300-wide card gives Left 1920·0.975−300 = 1572 and Top 1080·0.035 =
        /// 37.8.
        /// </summary>
        private void Place()
        {
            UpdateLayout();
            var area = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var game = GameArea();
            var screen = game.HasValue
                ? new Rect(area.Transform(game.Value.TopLeft), area.Transform(game.Value.BottomRight))
                : SystemParameters.WorkArea;
            Left = screen.Left + screen.Width * 0.975 - ActualWidth;
            Top = screen.Top + screen.Height * 0.035;
        }

        /// <summary>
        /// Show comes before Place because the PresentationSource and handle exist only once the
        /// window is shown; Opacity 0 hides the card until Place has moved it and the 250 ms
        /// fade-in starts.
        /// </summary>
        public void Display(string title, string text, string kind, Action whenDone)
        {
            done = whenDone;
            host.Content = Card(title, text, kind);
            Opacity = 0;
            if (!IsVisible) Show();
            Place();
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            timer.Interval = TimeSpan.FromSeconds(Seconds);
            timer.Start();
            topmostTimer.Start();
        }

        /// <summary>
        /// When the 400 ms fade finishes, the window stops re-asserting topmost, hides, and runs
        /// the callback.
        /// </summary>
        private void FadeOut()
        {
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (s, e) => { topmostTimer.Stop(); Hide(); var d = done; done = null; d?.Invoke(); };
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Stopping both timers keeps a pending tick from starting a fade after the window is
        /// hidden. Passing null clears any running opacity animation. The callback runs
        /// synchronously, so Next runs before this returns.
        /// </summary>
        public void HideNow()
        {
            timer.Stop(); topmostTimer.Stop();
            BeginAnimation(OpacityProperty, null);
            Hide();
            var d = done; done = null; d?.Invoke();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        // The font is the kit the game renders with, from the installer's backend dir,
        // or the copy inside the launcher. The family name differs between the EA fonts.
        internal static FontFamily Font(string ea)
        {
            var dir = Path.Combine(Backend.AppData, "fonts");
            string family;
            // A known name whose file exists loads from the fonts folder; otherwise the bundled
            // Outfit family in the application resources is used. The trailing separator makes
            // "./file" resolve inside that folder rather than next to it.
            if (File.Exists(Path.Combine(dir, ea + ".ttf")) && Families.TryGetValue(ea, out family))
                return new FontFamily(new Uri(dir + Path.DirectorySeparatorChar),
                    "./" + ea + ".ttf#" + family);
            return new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Outfit");
        }

        /// <summary>
        /// Kind "warn" gives an amber accent, "ok" green, and anything else, "info" included, red.
        /// The title is upper-cased and cut with an ellipsis.
        /// </summary>
        public static FrameworkElement Card(string title, string text, string kind)
        {
            var accent = kind == "warn" ? Color.FromRgb(255, 176, 46)
                       : kind == "ok"   ? Color.FromRgb(46, 229, 154)
                       : Color.FromRgb(226, 27, 42);
            var panel = new StackPanel { Margin = new Thickness(13, 8, 15, 9), MaxWidth = 390 };
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(new TextBlock
            {
                Text = "BRINEMEX", FontFamily = Font("EAExpandedHeavy"), FontSize = 12.5,
                Foreground = new SolidColorBrush(accent),
                Margin = new Thickness(0, 0, 8, 0),
            });
            head.Children.Add(new TextBlock
            {
                Text = title.ToUpperInvariant(), FontFamily = Font("EAExpandedHeavy"), FontSize = 12.5,
                Foreground = System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            panel.Children.Add(head);
            // The body line is left out for empty text; otherwise it wraps and is clipped at 34
            // DIPs with a word ellipsis.
            if (!string.IsNullOrEmpty(text))
                panel.Children.Add(new TextBlock
                {
                    Text = text, FontFamily = Font("EAMedium"), FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(212, 212, 218)),
                    TextWrapping = TextWrapping.Wrap, MaxHeight = 34,
                    TextTrimming = TextTrimming.WordEllipsis,
                });
            // Row 0 is a 2-DIP accent stripe, filled by the Border, which lands there by default;
            // row 1 takes the text panel.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.Children.Add(new Border { Background = new SolidColorBrush(accent) });
            Grid.SetRow(panel, 1);
            grid.Children.Add(panel);
            // Near-opaque (alpha 240) vertical gradient, lighter at the top, darker at the bottom.
            var bg = new LinearGradientBrush(Color.FromArgb(240, 30, 31, 38),
                                             Color.FromArgb(240, 12, 12, 16), 90);
            return new Border
            {
                Child = grid, Background = bg, ClipToBounds = true,
                // Margin leaves room for the shadow, which DWM would otherwise cut off
                // at the window edge as a hard rectangle.
                Margin = new Thickness(4),
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .5 },
            };
        }
    }
}
