/*
 * Receives notify and state requests over a small HTTP listener on the loopback port, turns them
 * into cards and shows them one at a time in a topmost, click-through window placed over the game.
 * Start must run first with the UI dispatcher: it opens the port or keeps retrying, starts the
 * accept loop and a heartbeat file, and stores the dispatcher that Serve later uses to hand each
 * request to the UI thread. Enqueue, SetMatch and SetMenu feed a shared queue and flags, and Next
 * is the one gate that pulls a card when nothing is showing and no match or menu blocks it.
 * OverlayWindow calls back when a card is gone, which calls Next again, so cards chain until the
 * queue is empty. Render builds the same card offscreen and saves it as an image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxdeTor
{
    // Pop-up messages for the BRINEMEX-mods, received on a local port. First ZENDETIA card:
    // a black rounded box with an orange stripe, shown at the top right of
    // the game window, on top of it.
    public static class Overlay
    {
        /// <summary>
        /// Fixed loopback port, also written into the heartbeat file; a second instance finds it
        /// taken and falls into the retry path in Start.
        /// </summary>
        public const int Port = 47326;
        /// <summary>
        /// Defaults to a no-op, so every Log call below works before a caller assigns a sink.
        /// </summary>
        public static Action<string> Log = s => { };
        /// <summary>
        /// Cards waiting to be shown, in arrival order; Next takes one at a time and clears it all
        /// when the game is not found.
        /// </summary>
        private static readonly Queue<(string Title, string Text, string Kind)> queue = new Queue<(string, string, string)>();
        private static Dispatcher ui;
        private static OverlayWindow window;
        /// <summary>
        /// The flags Next checks before showing anything: a match or an open menu holds cards back,
        /// and showing keeps two cards from overlapping.
        /// </summary>
        private static bool inMatch, showing, menuOpen;
        /// <summary>
        /// The card now on screen, kept so SetMenu can put it back at the head of the queue.
        /// </summary>
        private static (string, string, string) current;
        /// <summary>
        /// Non-null only while the port is taken; Start uses it both to avoid stacking timers and
        /// to let the timer's own calls past the early return.
        /// </summary>
        private static DispatcherTimer retry;

        // Returns true if this launcher is the one listening.
        public static bool Start(Dispatcher dispatcher)
        {
            // After a successful start, with retry cleared, later calls return at once instead of
            // binding again; while retrying, the timer's calls fall through and try the bind anew.
            if (ui != null && retry == null) return true;
            ui = dispatcher;
            TcpListener listener;
            // Binding to loopback keeps the listener off the network; Start throws SocketException
            // when the port is already in use.
            try { listener = new TcpListener(IPAddress.Loopback, Port); listener.Start(); }
            catch (SocketException e)
            {
                // another launcher holds the port: keep retrying so this one
                // takes over once the port is free.
                if (retry == null) { Log($"overlay: port {Port} not free ({e.Message}): another BRINEMEX Launcher runs; trying again every 5 s");
                    retry = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(5) };
                    retry.Tick += (s, e2) => Start(dispatcher); retry.Start(); }
                return false;
            }
            // The bind worked, so the retry timer that led here is stopped and dropped.
            if (retry != null) { retry.Stop(); retry = null; }
            // Accept loop on the thread pool; each client gets its own task so a slow sender does
            // not hold up the next, and the loop ends only when accepting throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); } catch { break; }
                    Task.Run(() => Serve(client));
                }
            });
            Log($"overlay: listening on 127.0.0.1:{Port}");
            // Writes the file once right away and then every 10 s, so its time field stays fresh
            // while the process lives.
            Heartbeat();
            var beat = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(10) };
            beat.Tick += (s, e) => Heartbeat();
            beat.Start();
            // Removing the file lets others know this process is gone.
            if (Application.Current != null)
                Application.Current.Exit += (s, e) => { try { File.Delete(HeartbeatFile); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { File.Delete(HeartbeatFile); } catch { } };
            return true;
        }

        public static string HeartbeatFile => Path.Combine(Backend.AppData, "overlay.json");

        /// <summary>
        /// Records the port and the current UTC time in Unix seconds; failures are only logged so
        /// the listener keeps running.
        /// </summary>
        private static void Heartbeat()
        {
            try {
                Directory.CreateDirectory(Backend.AppData);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                File.WriteAllText(HeartbeatFile, $"{{\"port\": {Port}, \"time\": {now}}}");
            } catch (Exception e) { Log("overlay: heartbeat " + e.Message); }
        }

        /// <summary>
        /// Handles one connection on a pool thread: reads one request, writes one reply, then the
        /// using closes the socket.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Synchronous reads give up after 2 s, so a client that connects and sends
                    // nothing ends in the catch below instead of holding the thread.
                    client.ReceiveTimeout = 2000;
                    var stream = client.GetStream();
                    var (method, path, body) = ReadRequest(stream);
                    // Any method or path other than POST /notify or /state keeps this 404.
                    int status = 404;
                    if (method == "POST" && (path == "/notify" || path == "/state"))
                    {
                        JObject message = null;
                        // A body that fails to parse, or parses to something other than an object,
                        // leaves message null and gives 400.
                        try { message = Json.Parse(body) as JObject; } catch { }
                        if (message != null)
                        {
                            status = 200;
                            // The work is posted to the UI dispatcher because the queue, flags and
                            // window are used there; a missing title or text becomes an empty
                            // string and a missing kind becomes "info".
                            if (path == "/notify") ui.BeginInvoke(new Action(() => Enqueue(message["title"] as string ?? "", message["text"] as string ?? "", message["kind"] as string ?? "info")));
                            else ui.BeginInvoke(new Action(() => SetMatch((message["state"] as string) == "match")));   // /state
                        }
                        else status = 400;
                    }
                    // Both "ok" and "no" are two bytes, so Content-Length is 2 either way;
                    // Connection: close matches the using that closes the socket.
                    var reply = Encoding.UTF8.GetBytes(status == 200 ? "ok" : "no");
                    string head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\n" +
                                  $"Content-Type: text/plain\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n";
                    var headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(reply, 0, reply.Length);
                }
                catch (Exception e) { Log("overlay: " + e.Message); }
            }
        }

        /// <summary>
        /// Minimal HTTP parse: reads the header byte by byte up to the blank line, then as many
        /// body bytes as Content-Length gives.
        /// </summary>
        private static (string Method, string Path, string Body) ReadRequest(Stream s)
        {
            var head = new StringBuilder();
            int b, length = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                // Each byte becomes one char, so header bytes above 0x7F are taken as Latin-1 code
                // points; only the body is decoded as UTF-8.
                head.Append((char)b);
                // Caps the header at 16384 chars; the IOException lands in Serve's catch and the
                // client gets no reply.
                if (head.Length > 16384) throw new IOException("header too long");
                // Stops at the first CRLF CRLF, leaving the stream at the start of the body.
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            foreach (string line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(15).Trim(), out length);
            // Bodies are cut at 64 KiB: a Content-Length of 100000 reads only 65536 bytes.
            length = Math.Min(length, 65536);
            var buffer = new byte[length];
            int read = 0;
            // A read can return fewer bytes than asked, so the loop repeats until the count is met
            // or the peer closes, and the body is then whatever arrived.
            while (read < length) { int r = s.Read(buffer, read, length - read); if (r <= 0) break; read += r; }
            // A request line without a space yields "/" as path, which matches neither route.
            return (requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", Encoding.UTF8.GetString(buffer, 0, read));
        }

        /// <summary>
        /// Maps the title through Zendetia and logs every message, but queues it only when a card
        /// applies and the option allows it.
        /// </summary>
        public static void Enqueue(string title, string text, string kind)
        {
            var (card, t) = Zendetia(title, text);
            if (card == null) { Log($"overlay: {kind} {title} - {text} (not shown)"); return; }
            title = card; text = t;
            Log($"overlay: {kind} {title} - {text}");
            if (!BrinemexOptions.OverlayShown) return;           // log only when the user turned the ZENDETIA card off
            queue.Enqueue((title, text, kind));
            Next();
        }

        // Known runtime messages get a short card title and text; career
        // messages are not shown; all other titles are shown as they are.
        internal static (string Card, string Text) Zendetia(string title, string text)
        {
            // Exact matches on four known titles replace both title and text with the fixed
            // strings below.
            switch (title)
            {
                case "BRINEMEX Runtime actief":
                    return (T.S("Runtime actief", "Runtime active"),
                            T.S("De mods en de competitielimieten zijn geladen.", "The mods and the competition limits are loaded."));
                case "BRINEMEX-mod ingeladen":
                    return (T.S("Mods ingeladen", "Mods loaded"),
                            T.S("De clubs en competities van de mods staan klaar. Veel plezier!", "The clubs and competitions of the mods are ready. Have fun!"));
                case "BRINEMEX-data niet gevonden":
                    return (T.S("Mods niet geladen", "Mods not loaded"),
                            T.S("Sluit FC 27 en klik opnieuw op Spelen in de ZENDETIA Launcher.", "Close FC 27 and click Play again in ZENDETIA Launcher."));
                case "BRINEMEX Runtime niet actief":
                    return (T.S("Runtime niet actief", "Runtime not active"),
                            T.S("De mods werken in Kick-off, maar niet in de carrière. Verstuur je logs (Logs versturen) en meld het in Discord.",
                                "The mods work in Kick-off, but not in career mode. Send your logs (Send logs) and report it in Discord."));
            }
            // Titles with this prefix return a null card, which Enqueue treats as log-only.
            if (title.StartsWith("BRINEMEX Carri"))
                return (null, text);     // never shown
            // Any other title and its text pass through unchanged.
            return (title, text);
        }

        private static void SetMatch(bool match)
        {
            inMatch = match;
            Log("overlay: " + (match ? "match, messages wait" : "menu"));
            // Entering a match hides the card through HideNow; its callback runs Next, which
            // returns at once because inMatch is set, and that card is not put back in the queue.
            if (match) window?.HideNow(); else Next();
        }

        // While the F9 menu is open, messages wait; a message that is showing
        // goes back to the front of the queue.
        public static void SetMenu(bool open)
        {
            // Repeated reports of the same state do nothing, so a card is not pushed back twice.
            if (open == menuOpen) return;
            menuOpen = open;
            Log("overlay: " + (open ? "F9 menu open, messages wait" : "F9 menu closed"));
            if (!open) { Next(); return; }
            if (showing && window != null)
            {
                // Queue cannot push at the front, so it is rebuilt: current C with waiting [A, B]
                // becomes [C, A, B].
                var rest = queue.ToArray();
                queue.Clear();
                queue.Enqueue(current);
                foreach (var q in rest) queue.Enqueue(q);
                // HideNow's callback clears showing and calls Next, which stops because menuOpen
                // is already true.
                window.HideNow();
            }
        }

        // BRINEMEX_OVERLAY_ALWAYS=1 shows messages even when the game does not run.
        private static bool GameShown =>
            Environment.GetEnvironmentVariable("BRINEMEX_OVERLAY_ALWAYS") == "1" || Env.RunningGame();

        private static void Next()
        {
            // One card at a time, and none during a match, an open menu or with nothing queued.
            if (showing || inMatch || menuOpen || queue.Count == 0) return;
            // When the game is not running, every waiting card is dropped rather than kept for
            // later.
            if (!GameShown) { queue.Clear(); return; }     // no game: drop the messages
            var next = queue.Dequeue();
            current = next;
            // The window is created on first use and then reused for every card.
            if (window == null) window = new OverlayWindow();
            showing = true;
            // The callback runs after the card fades out or is hidden, clearing showing and
            // pulling the next card; a card that runs its course stays about 6 s plus a 0.4 s
            // fade-out.
            window.Display(next.Title, next.Text, next.Kind, () => { showing = false; Next(); });
        }

        // Renders a card to a PNG file.
        public static void Render(string title, string text, string kind, string png)
        {
            // Unlike Enqueue, a title that Zendetia hides still renders, with its original title
            // and text.
            var (card, t) = Zendetia(title, text);
            if (card != null) { title = card; text = t; }
            var element = OverlayWindow.Card(title, text, kind);
            // The card is not in a window, so it is measured without limit and arranged at its own
            // desired size before rendering.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
            // Twice the size at 192 DPI keeps one DIP at two pixels: a 400 x 100 card gives an 800
            // x 200 image.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.DesiredSize.Width * 2),
                                                (int)Math.Ceiling(element.DesiredSize.Height * 2),
                                                192, 192, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any file already at that path.
            using (var f = File.Create(png)) encoder.Save(f);
        }
    }

    // One click-through window for all messages, that does not take keyboard
    // focus from the game (ShowActivated=false, WS_EX_NOACTIVATE) and is kept
    // above the game window (TOPMOST, re-applied while a message shows).
    internal sealed class OverlayWindow : Window
    {
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// TRANSPARENT lets clicks pass through, TOOLWINDOW keeps the window out of Alt+Tab,
        /// LAYERED allows per-pixel transparency, and NOACTIVATE keeps focus with the game.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// Passed as the insert-after handle, it puts the window in the topmost band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

        private readonly ContentControl host = new ContentControl();
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Re-asserts topmost every 150 ms while a card shows, since another topmost window can
        /// come in front meanwhile.
        /// </summary>
        private readonly DispatcherTimer topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        private Action done;
        private const double Margin_ = 28, Seconds = 6;

        public OverlayWindow()
        {
            // AllowsTransparency must be set before the window is first shown; with the
            // transparent background only the card is visible.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            Topmost = true; ShowInTaskbar = false; ShowActivated = false; Focusable = false;
            IsHitTestVisible = false;
            // The window size follows the card, which Place relies on through ActualWidth.
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = host;
            // Extended styles need the native handle, which exists from SourceInitialized on,
            // before the window first appears.
            SourceInitialized += (s, e) =>
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                // The flags are ORed onto the existing ones so the styles WPF already set stay in
                // place.
                SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE);
                SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            };
            // Fires once per card: it stops itself and the topmost timer, then starts the
            // fade-out.
            timer.Tick += (s, e) => { timer.Stop(); topmostTimer.Stop(); FadeOut(); };
            topmostTimer.Tick += (s, e) =>
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                // NOSIZE and NOMOVE make this change only the z-order; NOACTIVATE keeps focus in
                // the game.
                if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            };
        }

        // The game window in screen coordinates (inside its border), null when
        // FC 27 does not run, its window is too small, or it still shows the
        // 800x450 startup window.
        internal static Rect? GameArea()
        {
            // Takes the first matching process with a usable window; the result is in physical
            // pixels, which Place converts to DIPs.
            foreach (var p in Process.GetProcessesByName("FC27"))
            {
                IntPtr hwnd = p.MainWindowHandle;
                // Skips processes without a main window and client areas under 200 px wide.
                if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out RECT r) || r.R - r.L < 200) continue;
                if (r.R - r.L == 800 && r.B - r.T == 450) continue;    // startup window, no fullscreen yet
                var top = new POINT { X = 0, Y = 0 };
                // Maps the client origin to the screen: a client area starting at (100, 50) and
                // 1600 x 900 in size gives Rect(100, 50, 1600, 900).
                ClientToScreen(hwnd, ref top);
                return new Rect(top.X, top.Y, r.R - r.L, r.B - r.T);
            }
            return null;
        }

        // Top right of the game window, so the message shows on the same
        // screen as the game; the primary work area when the game is not found.
        private void Place()
        {
            // Lays out first so ActualWidth is that of the new card, not the previous one.
            UpdateLayout();
            // The source exists only after Show; TransformFromDevice turns pixels into DIPs, so at
            // 150 % scaling 1920 px becomes 1280 DIP, and without a source pixels are used as they
            // are.
            Matrix dip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var game = GameArea();
            Rect area = game.HasValue
                ? new Rect(dip.Transform(game.Value.TopLeft), dip.Transform(game.Value.BottomRight))
                : SystemParameters.WorkArea;
            // Right edge at 97.5 % of the area width, top at 3.5 % of its height: in a 1280 x 720
            // area at the origin a 300-wide card gets Left 948 and Top 25.2.
            Left = area.Left + area.Width * 0.975 - ActualWidth;
            Top = area.Top + area.Height * 0.035;
        }

        /// <summary>
        /// Called by Next only when no card is showing; whenDone is stored and run once when this
        /// card leaves.
        /// </summary>
        public void Display(string title, string text, string kind, Action whenDone)
        {
            done = whenDone;
            host.Content = Card(title, text, kind);
            // Opacity 0 before Show so the window does not flash at full strength ahead of the
            // fade-in.
            Opacity = 0;
            // Show comes before Place because Place needs the presentation source that Show
            // creates.
            if (!IsVisible) Show();
            Place();
            IntPtr h = new WindowInteropHelper(this).Handle;
            // Puts the window on top at once instead of waiting for the first topmost tick.
            if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            // Restarting the timer gives each card its full display time.
            timer.Interval = TimeSpan.FromSeconds(Seconds);
            timer.Start();
            topmostTimer.Start();
        }

        private void FadeOut()
        {
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            anim.Completed += (s, e) =>
            {
                topmostTimer.Stop();
                Hide();
                // done is cleared before it runs because the callback calls Next, which may call
                // Display and store a new done; clearing it afterwards would wipe that one.
                var cb = done; done = null; cb?.Invoke();
            };
            BeginAnimation(OpacityProperty, anim);
        }

        public void HideNow()
        {
            timer.Stop(); topmostTimer.Stop();
            // Passing null removes any running fade from the opacity.
            BeginAnimation(OpacityProperty, null);
            Hide();
            // Same once-only hand-off as in FadeOut; SetMatch and SetMenu rely on it to clear
            // showing.
            var cb = done; done = null; cb?.Invoke();
        }

        // The patched EA fonts in the fonts folder, when present, with the
        // family name each file holds; otherwise the bundled body font.
        internal static FontFamily Font(string ea)
        {
            string folder = Path.Combine(Backend.AppData, "fonts");
            if (File.Exists(Path.Combine(folder, ea + ".ttf")) && Families.TryGetValue(ea, out string family))
                return new FontFamily(new Uri(folder + Path.DirectorySeparatorChar), "./" + ea + ".ttf#" + family);
            return new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Barlow");
        }

        /// <summary>
        /// Maps each font file name to the family name stored in that file; only these names load
        /// from the folder.
        /// </summary>
        private static readonly Dictionary<string, string> Families = new Dictionary<string, string>
        {
            ["EABold"] = "Cruyff Sans_020323",
            ["EAMedium"] = "Cruyff Sans_020323",
            ["EACondBold"] = "Cruyff Sans Condensed_020323",
            ["EAExpandedHeavy"] = "Cruyff Sans Expanded",
        };
        // The bundled typefaces for the card header and the body text.
        private static readonly FontFamily ZendetiaDisplay = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#ZENDETIA Display");
        private static readonly FontFamily ZendetiaBody = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Barlow");

        // The ZENDETIA card: black rounded box, coloured stripe, the title in the
        // ZENDETIA display font.
        public static FrameworkElement Card(string title, string text, string kind)
        {
            // "warn" and "ok" get their own stripe colour; any other kind, "info" included, uses
            // the colour of the header word.
            var accent = kind == "warn" ? Color.FromRgb(0xFF, 0xC3, 0x4D)
                : kind == "ok" ? Color.FromRgb(0x4C, 0xE0, 0xA0)
                : Color.FromRgb(0xFF, 0x7A, 0x1A);
            // MaxWidth 380 caps the card, so long body text wraps and a long title is trimmed.
            var stack = new StackPanel { Margin = new Thickness(14, 8, 18, 10), MaxWidth = 380 };
            var head = new DockPanel();
            head.Children.Add(new TextBlock { Text = "ZENDETIA", FontFamily = ZendetiaDisplay, FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.ExtraBold, FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A)),
                Margin = new Thickness(0, 0, 7, 0) });
            // Titles are shown in upper case whatever the sender sends.
            head.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontFamily = ZendetiaDisplay, FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.ExtraBold, FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xF0, 0xF2)),
                // cut at one line when narrow
                TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(head);
            // No text gives a header-only card; body text wraps and MaxHeight 36 at size 13 keeps
            // it to about two lines before the word ellipsis.
            if (!string.IsNullOrEmpty(text))
                stack.Children.Add(new TextBlock { Text = text, FontFamily = ZendetiaBody, FontSize = 13,
                    FontWeight = FontWeights.Medium, Margin = new Thickness(0, 1, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xCE, 0xD4)),
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 36, TextTrimming = TextTrimming.WordEllipsis });
            var grid = new Grid();
            // A fixed 4-px first column holds the stripe; the second column takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Left corners of 9 sit just inside the box's radius of 10 and its 1-px border, so the
            // stripe follows the rounded edge.
            grid.Children.Add(new Border { Background = new SolidColorBrush(accent), CornerRadius = new CornerRadius(9, 0, 0, 9) });
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);
            var box = new Border
            {
                Child = grid, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(0xF5, 0x1A, 0x1D, 0x21)),   // #1a1d21 at 96%
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2E, 0x34)), BorderThickness = new Thickness(1),
            };
            // The outer margin of 6 gives the drop shadow some room inside the window and the
            // rendered image.
            return new Border
            {
                Child = box, Margin = new Thickness(6),
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.55 },
            };
        }
    }
}
