/*
 * The window's running jobs and its messages, written from their callers. Work runs a job from a
 * button: the button takes the working look (Look: a spinner and the job's text, its edge filling
 * with the progress that ShowWork passes on), Busy runs the job, and EndWork gives each button back
 * what it showed. Report writes a message to the log and shows it under the action card until the
 * next action (NewAction); Reporter hands the same to work on another thread. Parts clicked while
 * a job runs wait in the queue (Enqueue, QueueSet), and RunQueueSoon installs them after the job.
 * Below them: the own mods on the start page, test builds, the view-as menu, the remote verbs
 * served on the UI thread and the screenshot that the BRINEMEX_SCREENSHOT runs take.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxdeTor;

public partial class ZendetiaWindow
{
    static string Downloading => T.S("Downloaden…", "Downloading…");
    static string Starting => T.S("Starten…", "Starting…");
    static string Connecting => T.S("Verbinden…", "Connecting…");
    static string LoggingIn => T.S("Inloggen…", "Logging in…");
    static string SettingUp => T.S("Klaarzetten…", "Setting up…");

    /// <summary>Runs work as a job of button b (and of also, the same action elsewhere).</summary>
    async Task Work(Button b, Func<Task> work, string doing, Button? also = null)
    {
        if (work == null) return;
        if (busy) { StillBusy(); return; }
        Look(b, doing);
        if (also != null) Look(also, doing, true);
        await Busy(work);
    }

    /// <summary>Gives button b the working look until EndWork; small takes the smaller spinner.</summary>
    void Look(Button b, string what, bool small = false)
    {
        if (b == null || working.Exists(w => w.Button == b)) return;
        var w = new Working
        {
            Button = b, Content = b.Content,
            Label = new TextBlock { Text = what, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) },
            Edge1 = new GradientStop(((SolidColorBrush)Orange).Color, 0), Edge2 = new GradientStop(((SolidColorBrush)Edge).Color, 0),
        };
        b.BorderBrush = new LinearGradientBrush(new GradientStopCollection { w.Edge1, w.Edge2 }, 0);
        b.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { Spinner(b.Foreground, small ? 12 : 16), w.Label } };
        working.Add(w);
    }

    /// <summary>What the running jobs do now: f is the part done (0..1, below 0 while unknown);
    /// full fills the edge, as after a download while the install runs.</summary>
    void ShowWork(string what, double f, string? detail, bool full)
    {
        var edge = full ? 1 : Math.Clamp(f, 0, 1);
        foreach (var w in working)
        {
            w.Label.Text = f >= 0 ? what + "  " + (int)(f * 100) + "%" : what;
            w.Button.ToolTip = detail;
            w.Edge1.Offset = w.Edge2.Offset = edge;
        }
    }

    /// <summary>Every working button shows again what it showed before its job.</summary>
    void EndWork()
    {
        foreach (var w in working)
        {
            w.Button.Content = w.Content;
            w.Button.ToolTip = null;
            w.Button.ClearValue(BorderBrushProperty);
        }
        working.Clear();
        Progress.Visibility = Visibility.Collapsed;
    }

    /// <summary>A part's button while the part waits in the queue.</summary>
    void LookQueued(Button b)
    {
        if (b == null) return;
        b.Content = T.S("In de wachtrij…", "Queued…");
        b.IsEnabled = false;
    }

    void Enqueue(Button b, Part part, bool add = false)
    {
        if (!queue.Exists(q => q.Part.Id == part.Id)) queue.Add((part, add));
        LookQueued(b);
    }

    /// <summary>Queues the part's install, to be switched on when its turn comes, and starts the
    /// queue when no job runs.</summary>
    void QueueSet(Part part) => QueueAll([(part, true)]);

    /// <summary>Queues the part; done runs once it stands in the queue.</summary>
    void EnqueueAndRun(Part p, Action done)
    {
        QueueSet(p);
        done();
    }

    /// <summary>After the current job, installs the first queued part (switched on first when it
    /// was queued to be added); Busy calls this again while entries are left.</summary>
    void RunQueueSoon() => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
    {
        if (busy || queue.Count == 0) return;
        var (part, add) = queue[0];
        queue.RemoveAt(0);
        if (add) Catalog.Choices.SetPart(part, true);
        await Work(partButtons.GetValueOrDefault(part.Id) ?? PrimaryBtn, () => Install(), Downloading);
    }));

    /// <summary>Installs the chosen parts (hold: the file kinds that keep their version); then plays
    /// when play is set. An automatic update leaves the messages of the action before it standing.</summary>
    async Task Install(bool play = false, ICollection<string>? hold = null, bool auto = false)
    {
        if (catalog == null) return;
        if (!auto) NewAction();
        env = launcher.Env();
        var newCareer = env.FmmDir != null && Catalog.NewCareer(catalog.Changes(env));
        var install = new InstallScope { window = this, report = Reporter(), hold = hold };
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        bool ok;
        try { ok = await new InstallReleaseScope { release = catalog.AsRelease(), install = install }.Run(); }
        finally
        {
            Progress.Visibility = Visibility.Collapsed;
            Progress.IsIndeterminate = false;
        }
        env = launcher.Env();
        justInstalled = ok;
        justNewCareer = ok && newCareer;
        if (ok && play) await Play();
    }

    /// <summary>A new action starts: the messages of the one before go.</summary>
    void NewAction()
    {
        shown = Level.None;
        Message("", null);
    }

    /// <summary>Logs the message and shows it; alone replaces what the action showed so far,
    /// otherwise it comes under it.</summary>
    void Report(Level level, string text, bool alone = false)
    {
        log.Add((level, text));
        LogFile.Write(level + ": " + text);
        if (!alone && shown != Level.None && MessageText.Text.Length > 0) text = MessageText.Text + "\n" + text;
        shown = level;
        Message(text, level switch { Level.Ok => Green, Level.Warn => Amber, Level.Error => Red, _ => Soft });
    }

    /// <summary>Report for work on another thread.</summary>
    Action<Level, string> Reporter() => (level, text) => Dispatcher.BeginInvoke(new Action(() => Report(level, text)));

    void Message(string text, Brush? color)
    {
        MessageText.Text = text;
        MessageText.Foreground = color ?? Soft;
        MessageText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A small glyph button on a row, with its tooltip also while it is off.</summary>
    Button RowButton(string glyph, string tip, bool enabled, Action click, double size = 32)
    {
        var b = new Button
        {
            Style = (Style)FindResource("Ghost"), Width = size, Height = size, Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0), ToolTip = tip, IsEnabled = enabled, Content = Glyphs(glyph, size * 0.42, Soft),
        };
        ToolTipService.SetShowOnDisabled(b, true);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A row's switch that shows whether the row is on.</summary>
    CheckBox RowSwitch(bool on) => new() { Style = (Style)FindResource("Switch"), IsChecked = on, IsHitTestVisible = false, Margin = new Thickness(8, 0, 4, 0) };

    void ToggleMaximized() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>A build tells the working buttons and the bar how far it is, and what it does.</summary>
    void HookBuildProgress() => ModExecutor.Progress = f => Dispatcher.BeginInvoke(new Action(() =>
    {
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = f * 1000;
        ShowWork(ModExecutor.ProgressNote ?? SettingUp, f, null, false);
    }));

    /// <summary>The own mods on the start page: each group as its card (open: its mods under it), then the loose mods.</summary>
    void RenderOwnMods()
    {
        OwnModsList.Children.Clear();
        foreach (var g in ownMods.GroupBy(m => GroupKey(m.name, m.path)))
        {
            if (g.Key != null && g.Count() > 1)
            {
                OwnModsList.Children.Add(HomeGroupCard(g.Key, g.Select(m => (m.name, m.path, m.on, m.locked)).ToList()));
                if (!openGroups.Contains(g.Key)) continue;
            }
            foreach (var m in g)
                OwnModsList.Children.Add(new TextBlock
                {
                    Text = (m.on ? "● " : "○ ") + (Meta(m.path)?.Title ?? Path.GetFileNameWithoutExtension(m.name)),
                    Foreground = m.on ? Text : Muted, Margin = new Thickness(g.Key != null && g.Count() > 1 ? 30 : 4, 2, 0, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
        }
    }

    /// <summary>A joined test with an id can be left.</summary>
    static bool CanLeave(CodePreview p) => p.Joined && !string.IsNullOrEmpty(p.TestId);

    /// <summary>Stops taking part in the test: its parts go back to their regular versions at the next update.</summary>
    async Task LeaveTest(string id)
    {
        codeNote = launcher.StopTest(id) ?? T.S("Je doet niet meer mee met deze test. Bijwerken geeft je weer de gewone versies.",
                                                "You left this test. Update gives you the regular versions again.");
        codeNoteColor = Green;
        CloseCodePreview();
        await RefreshAll();
        Render();
    }

    /// <summary>Runs act and shows what it says, or done when it says nothing.</summary>
    void RunNotify(Func<string?> act, string done)
    {
        var said = act() ?? done;
        if (said.Length > 0) Report(Level.Info, said, true);
        Render();
    }

    void ShowTest(TestBuild t) => new TestPreview { test = t, window = this }.ShowPreview();

    /// <summary>The tiers the creator can view the launcher as, the current one ticked.</summary>
    void ViewAsChoices()
    {
        if (catalog == null) return;
        var b = new ViewAsMenuBuilder { now = Catalog.ViewAs, window = this, menu = new ContextMenu { PlacementTarget = AccountBtn } };
        b.AddTierItem(T.S("Maker (jezelf)", "Creator (yourself)"), null);
        foreach (var tier in catalog.Tiers.Select(t => t.Id).Append("free").Append("none").Distinct())
            b.AddTierItem(catalog.ViewAsText(tier), tier);
        b.menu.IsOpen = true;
    }

    /// <summary>A remote verb, run here as a job of the window (Remote.Serve hands them over).</summary>
    async Task<JObject> RemoteCommand(string verb, List<string> items)
    {
        var scope = new RemoteScope { window = this, verb = verb, items = items, currentEnv = launcher.Env(), report = Reporter() };
        await Busy(scope.RunAsync);
        return scope.answer;
    }

    /// <summary>The window as it stands, as a PNG, once layout has settled.</summary>
    async Task Screenshot(string path)
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var dpi = VisualTreeHelper.GetDpi(this);
        var bitmap = new RenderTargetBitmap((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
                                            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        png.Save(file);
    }

    /// <summary>A yes-or-no question; yes names what the Yes answer does.</summary>
    MessageBoxResult Ask(string title, string text, string yes) =>
        MessageBox.Show(this, text + "\n\n" + T.S("Ja: ", "Yes: ") + yes, title, MessageBoxButton.YesNo, MessageBoxImage.Question);

    /// <summary>Moves the own mod at this place one place down (or up) in the load order.</summary>
    void SwapOwnMods(int at, bool down)
    {
        if (env?.FmmDir == null || at < 0 || at >= ownMods.Count) return;
        Setup.MoveCustomMod(env, ownMods[at].name, down ? 1 : -1);
        Render();
    }

    /// <summary>The account menu under the account button; a creator also gets View as.</summary>
    void AccountMenu()
    {
        var actions = new AccountMenuActions { window = this };
        var s = new MenuScope { window = this, menu = new ContextMenu { PlacementTarget = AccountBtn } };
        if (catalog?.Account?.Access == "creator") s.menu.Items.Add(ViewAsMenu());
        s.auto = actions.auto = new MenuItem { Header = T.S("Mods automatisch bijwerken", "Update mods automatically"), IsCheckable = true, IsChecked = BrinemexOptions.AutoUpdate };
        actions.auto.Click += actions.OnAutoUpdateClick;
        s.menu.Items.Add(actions.auto);
        s.AddItem(T.S("Vernieuwen", "Refresh"), actions.OnRefresh);
        s.AddItem(T.S("Savegames openen", "Open save games"), actions.OnOpenSaves);
        s.AddItem(T.S("Logs versturen", "Send logs"), actions.OnSendLogs);
        s.AddItem(T.S("Instellingen", "Settings"), s.OpenSettings);
        s.AddItem(T.S("Uitloggen", "Log out"), actions.OnLogout);
        s.menu.IsOpen = true;
    }

    /// <summary>On a wide window the pages grow with it: pageScale is the width over 1280, at least 1.</summary>
    void FitWide(double width)
    {
        pageScale = Math.Max(1, width / 1280);
        foreach (var page in new[] { (FrameworkElement)Scroll.Content, ModsPage, SettingsPage })
            page.LayoutTransform = pageScale == 1 ? Transform.Identity : new ScaleTransform(pageScale, pageScale);
    }

    /// <summary>Picks mods or packages on the PC and adds them, as a drop on the window does.</summary>
    async Task PickOwnMods()
    {
        var pick = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true, Title = T.S("Mods kiezen", "Pick mods"),
            Filter = T.S("Mods en pakketten", "Mods and packages") + "|*.fifamod;*.zip;*.rar;*.7z|" + T.S("Alle bestanden", "All files") + "|*.*",
        };
        if (pick.ShowDialog(this) == true) await AddFiles(pick.FileNames);
    }

    /// <summary>
    /// Adds dropped or picked files: .fifamod files as own mods, then packages (IsPackagePath) in a
    /// job of their own; other files are ignored. The two lists never overlap.
    /// </summary>
    async Task AddFiles(string[] files)
    {
        var mods = files.Where(p => p.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase)).ToArray();
        var packages = files.Where(p => !p.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) && IsPackagePath(p)).ToArray();
        if (mods.Length == 0 && packages.Length == 0) return;
        ShowMods(true);
        if (mods.Length != 0) await Busy(() => AddOwnMods(mods));
        if (packages.Length != 0) await Busy(() => AddPackages(packages));
    }

    /// <summary>Every update of the catalog, in a window of its own.</summary>
    void ShowAllUpdates()
    {
        if (catalog == null) return;
        var list = new StackPanel { Margin = new Thickness(24) };
        foreach (var u in catalog.Updates()) list.Children.Add(UpdateRow(u));
        new Window
        {
            Owner = this, Title = T.S("Alle updates", "All updates"), Width = 760, Height = 720, Background = Background,
            Foreground = Foreground, FontFamily = FontFamily, Resources = Resources, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        }.ShowDialog();
    }
}
