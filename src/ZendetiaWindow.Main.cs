/*
 * Main window code-behind for the launcher. The constructor wires startup setup, the language
 * buttons, drag-and-drop of mod files, a two-second poll of whether the game runs, and a re-read
 * of the environment whenever the window is activated. Busy wraps async work: it sets the shared
 * busy flag, reports any exception, then re-renders and restarts the queue. The test-build overlay
 * is built in code and laid over the root grid until CloseCodePreview removes it. Section,
 * SettingRow and the switch and button helpers compose the settings pages, and small helpers look
 * up which set sits in each file group.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxdeTor;

public partial class ZendetiaWindow : Window
{
    /// <summary>
    /// The one Launcher instance this window uses for the environment, the settings, the backend
    /// and analytics.
    /// </summary>
    readonly Launcher launcher = new();
    readonly List<(Level Level, string Text)> log = [];
    /// <summary>
    /// Its Tick handler checks off the UI thread whether the game is running.
    /// </summary>
    readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// RefreshOverrides replaces this map as a whole. It is empty while env or catalog is missing.
    /// </summary>
    Dictionary<string, string> overrides = new(StringComparer.OrdinalIgnoreCase);   // bestandsgroep → welke set er nu in zit
    readonly Dictionary<string, double> stars = [];
    /// <summary>
    /// Caches of rendered tiles and cards. The constructor clears both when pictures arrive, so
    /// RenderGroups builds them again with the images.
    /// </summary>
    readonly Dictionary<string, (string key, Border view)> tiles = [];
    readonly Dictionary<string, (string key, Border card)> cards = [];
    readonly Dictionary<string, List<PartGroup>> landGroups = [];
    string stadFilter = "all", stadQuery = "";
    double pageScale = 1;
    readonly Dictionary<string, string> openVersion = [];
    readonly HashSet<string> openGroups = new(StringComparer.OrdinalIgnoreCase);               // vouw-sectie → wel of niet open
    List<(string name, string path, bool on, bool locked)> ownMods = [];                     // de eigen mods: naam, pad, aan, vast
    HashSet<string> unread = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Working> working = [];                     // de klussen die nu draaien, elk met zijn eigen knop
    readonly Dictionary<string, Button> partButtons = [];     // per onderdeel zijn eigen knop
    /// <summary>
    /// Busy calls RunQueueSoon when it finishes with entries left, so queued parts carry on after
    /// each job.
    /// </summary>
    readonly List<(Part Part, bool As)> queue = [];           // wat er nog achter elkaar moet lopen, en als wat

    public ZendetiaWindow()
    {
        InitializeComponent();
        UiTrace.Start(Dispatcher);
        Setup.MarkUiThread();
        SmoothScroll.Attach(Scroll);
        InitMods();
        InitSettings();
        InitSaves();
        InitLands();
        HookMaximize();

        // The handler is kept in a variable so that Closed removes exactly this delegate from
        // PicturesArrived. A new lambda would not match, and this one would stay subscribed.
        Action arrived = () =>
        {
            tiles.Clear();
            cards.Clear();
            RenderGroups();
        };
        PicturesArrived += arrived;
        Closed += (_, _) => { PicturesArrived -= arrived; };

        Texts();
        // Each language button acts only when it differs from the current language, so clicking
        // the active one does nothing.
        LangNl.Click += (_, _) => { if (!T.Dutch) SetLanguage("nl"); };
        LangEn.Click += (_, _) => { if (T.Dutch) SetLanguage("en"); };
        Title = "ZENDETIA Launcher";
        VersionText.Text = "ZENDETIA Launcher " + Launcher.Version.ToString(3);

        PrimaryBtn.Click += async (_, _) => await Work(PrimaryBtn, primary, primaryDoing, ModsActionBtn);
        HookBuildProgress();
        LoginTop.Click += async (_, _) => await Busy(Login);
        AccountBtn.Click += (_, _) => AccountMenu();
        // When mods are marked disabled, the link applies the selected mods again; otherwise it
        // disables them. The cast gives both branches the Func<Task> type.
        ModToggleLink.Click += async (_, _) =>
            await Busy(BrinemexOptions.ModDisabled ? ApplySelectedMods : (Func<Task>)DisableMod);
        EaBtn.Click += (_, _) => Backend.Open("https://www.patreon.com/kkdmod/membership");
        AllUpdatesBtn.Click += (_, _) => ShowAllUpdates();
        EarlyBtn.Click += (_, _) => Backend.Open("https://www.patreon.com/kkdmod/membership");

        // The hero image keeps 70% of the hero's width; a 1000-wide hero gives a 700-wide image.
        Hero.SizeChanged += (_, e) => HeroImage.Width = e.NewSize.Width * 0.7;
        // A zero width, as before layout, is skipped, so FitWide never receives 0.
        Scroll.SizeChanged += (_, e) => { if (e.NewSize.Width > 0) FitWide(e.NewSize.Width); };
        // The remeasure is queued at Loaded priority, so the action card measures again after the
        // window's new size has been through layout.
        SizeChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            ActionCard.InvalidateMeasure();
            ActionCard.Child?.InvalidateMeasure();
        }), DispatcherPriority.Loaded);

        // A copy is offered only when at least one path ends in .fifamod, in any case, or passes
        // IsPackagePath. Otherwise the event stays unhandled.
        PreviewDragOver += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files
                && files.Any(p => p.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) || IsPackagePath(p)))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        };
        // Drops are ignored while busy. The two lists never overlap, because .fifamod paths are
        // excluded from packages. Dropping a.fifamod, b.fifamod and one accepted package gives two
        // mods and one package. Mods run first in their own Busy, and packages start only after
        // that finishes.
        Drop += async (_, e) =>
        {
            if (busy) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            await AddFiles(files);
        };

        // Skipped while busy. Render runs only when the running state flips, not on every
        // two-second tick.
        watch.Tick += async (_, _) =>
        {
            if (busy) return;
            var now = await Task.Run(() => Env.RunningGame());
            if (now != running)
            {
                running = now;
                Render();
            }
        };
        watch.Start();

        // Skipped until the window is loaded and a catalog exists. The environment is read on a
        // pool thread, together with the configured mods when an FmmDir is found. If the read
        // fails, the old env stays in place.
        Activated += async (_, _) =>
        {
            if (busy || !IsLoaded || catalog == null) return;
            Env? fresh;
            try
            {
                fresh = await Task.Run(() =>
                {
                    var found = launcher.Env();
                    if (found != null && found.FmmDir != null) Setup.GetConfiguredMods(found);
                    return found;
                });
            }
            catch (Exception) { return; }
            // Checked again after the await, because a job may have started or the window closed
            // during the read.
            if (busy || closed) return;
            env = fresh;
            Render();
        };

        KeyDown += (_, e) => { if (e.Key == Key.F11) ToggleMaximized(); };
        MinBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        MaxBtn.Click += (_, _) => ToggleMaximized();
        CloseBtn.Click += (_, _) => Close();
        StateChanged += (_, _) => MaxBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        Overlay.Start(Dispatcher);
        // The script menu starts only when the external live editor option is off.
        if (!BrinemexOptions.ExternalLiveEditor) ScriptMenu.Start(Dispatcher);
        analytics = new Analytics(launcher);
        // The closed flag set here is what the Activated handler checks after its await.
        Closed += (_, _) =>
        {
            closed = true;
            analytics.Stop();
        };
    }

    /// <summary>
    /// Runs one job with the window marked busy. Exceptions never escape: they are shown as an
    /// error message and written to the log file.
    /// </summary>
    async Task Busy(Func<Task> work)
    {
        busy = true;
        // The primary button is disabled only if no running job in working owns it. A job started
        // from that button keeps it usable.
        if (!working.Exists(w => w.Button == PrimaryBtn)) PrimaryBtn.IsEnabled = false;
        Cursor = Cursors.AppStarting;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Report(Level.Error, T.S("Er ging iets mis: ", "Something went wrong: ") + ex.Message + LogFile.SendHint, false);
            LogFile.Write(ex);
        }
        finally
        {
            Cursor = null;
            busy = false;
            PrimaryBtn.IsEnabled = true;
            EndWork();
            if (shown == Level.None) Message("", null);
            Render();
            if (queue.Count > 0) RunQueueSoon();
        }
    }

    /// <summary>
    /// Builds a modal-like card for a test-build preview. Any open preview is closed first, so Root
    /// holds at most one overlay.
    /// </summary>
    void ShowTestOverlay(CodePreview p)
    {
        CloseCodePreview();

        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = T.S("TESTBUILD", "TEST BUILD"), Foreground = TestText,
            FontWeight = FontWeights.Bold, FontSize = 12,
        });
        inner.Children.Add(new TextBlock
        {
            Text = p.Title, Style = (Style)FindResource("D"), FontSize = 34,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10),
        });

        // Each line is trimmed, empty lines are dropped, and lines starting with - or * become
        // bullets. "  - check kits\n\n*  menus" gives "• check kits\n• menus". A null About gives
        // an empty string, and the whole section is skipped.
        var about = string.Join("\n", (p.About ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Select(l => l.StartsWith("-") || l.StartsWith("*") ? "• " + l.TrimStart('-', '*').Trim() : l));
        if (about.Length > 0)
        {
            inner.Children.Add(new TextBlock { Text = T.S("Wat moet je testen", "What to test"), FontSize = 12, FontWeight = FontWeights.Bold,
                                               Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) });
            inner.Children.Add(new Border
            {
                Background = Raised, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock
                {
                    Text = about, Foreground = Soft, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                },
            });
        }
        if (p.Contents.Count > 0)
        {
            inner.Children.Add(new TextBlock { Text = T.S("Hierin", "In it"), FontSize = 12, FontWeight = FontWeights.Bold,
                                               Foreground = Muted, Margin = new Thickness(0, 14, 0, 4) });
            // Kind and version appear only when non-empty: ("Kits", "Home", "1.2") gives "•  Kits
            // · Home v1.2", and ("", "Home", "") gives "•  Home".
            foreach (var (kind, name, ver) in p.Contents)
                inner.Children.Add(new TextBlock
                {
                    Text = "•  " + (kind.Length > 0 ? kind + " · " : "") + name + (ver.Length > 0 ? " v" + ver : ""),
                    FontSize = 14, Foreground = Soft, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 1),
                });
        }
        // Three texts are possible: not joined explains joining; joined and CanLeave explains
        // leaving; joined otherwise just confirms membership.
        inner.Children.Add(new TextBlock
        {
            Text = p.Joined
                ? (CanLeave(p) ? T.S("Je doet mee met deze test. Stop je, dan krijg je bij Bijwerken weer de gewone versies van deze onderdelen.",
                                     "You're in this test. If you stop, Update gives you the parts' regular versions again.")
                              : T.S("Je doet al mee met deze test.", "You're already in this test."))
                : T.S("Doe je mee, dan komen deze versies in de launcher en ziet het ZENDETIA-team je Patreon-naam bij deze test. Je kunt daarna gewoon Installeren of Bijwerken.",
                      "If you join, these versions come into the launcher and the ZENDETIA team sees your Patreon name with this test. Then just Install or Update."),
            Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0),
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        // Not joined offers Join, joined and leavable offers Stop, and the Close or Cancel button
        // is always added.
        if (!p.Joined)
        {
            var yes = new Button
            {
                Content = T.S("DEFINITIEF MEEDOEN", "JOIN THIS TEST"), Style = (Style)FindResource("Primary"),
                Height = 46, Padding = new Thickness(26, 0, 26, 0), Margin = new Thickness(0, 0, 10, 0),
            };
            yes.Click += async (_, _) =>
            {
                // Disabled at once so a second click cannot redeem the code twice.
                yes.IsEnabled = false;
                try
                {
                    // An exception from RefreshAll also lands in the catch, where its message
                    // replaces the success note. Render runs either way.
                    var code = await launcher.Backend.RedeemCode(p.Code, CancellationToken.None);
                    codeNote = T.S("Gelukt: je doet nu mee met " + code + ". De testbuild staat op het startscherm.",
                                   "Done: you're now in " + code + ". The test build is on the home screen.");
                    codeNoteColor = Green;
                    LogFile.Write(T.S("Meedoen met test: ", "Joined test: ") + code);
                    CloseCodePreview();
                    await RefreshAll();
                }
                catch (Exception ex)
                {
                    codeNote = ex.Message;
                    codeNoteColor = Amber;
                    CloseCodePreview();
                }
                Render();
            };
            actions.Children.Add(yes);
        }
        else if (CanLeave(p))
        {
            var leave = new Button
            {
                Content = T.S("STOPPEN MET DEZE TEST", "STOP WITH THIS TEST"), Style = (Style)FindResource("Ghost"),
                Height = 46, Padding = new Thickness(22, 0, 22, 0), Margin = new Thickness(0, 0, 10, 0),
            };
            // The button is disabled before LeaveTest runs with the preview's TestId.
            leave.Click += async (_, _) => { leave.IsEnabled = false; await LeaveTest(p.TestId); };
            actions.Children.Add(leave);
        }
        var no = new Button
        {
            Content = p.Joined ? T.S("Sluiten", "Close") : T.S("Annuleren", "Cancel"), Style = (Style)FindResource("Ghost"),
            Height = 46, Padding = new Thickness(22, 0, 22, 0)
        };
        no.Click += (_, _) => CloseCodePreview();
        actions.Children.Add(no);
        inner.Children.Add(actions);

        // A full-area backdrop holds a centred card at most 620 wide. The ScrollViewer lets long
        // previews scroll inside it.
        codeOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(179, 8, 9, 11)),
            Child = new Border
            {
                Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(30, 26, 30, 26),
                MaxWidth = 620, Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        // The z-index lifts the overlay above lower siblings. It starts at row 1 and spans the
        // rows after it: four rows give a span of 3, and Math.Max turns a span of 0 into 1 for a
        // one-row grid.
        System.Windows.Controls.Panel.SetZIndex(codeOverlay, 100);
        Grid.SetRow(codeOverlay, 1);
        Grid.SetRowSpan(codeOverlay, Math.Max(1, Root.RowDefinitions.Count - 1));
        Root.Children.Add(codeOverlay);
    }

#if OLDER_ZENDETIAWINDOW
    /// <summary>
    /// Can be called when no overlay is open; it only resets the field.
    /// </summary>
    void CloseCodePreview()
    {
        if (codeOverlay != null) Root.Children.Remove(codeOverlay);
        codeOverlay = null;
    }

    /// <summary>Een pagina-onderdeel met titel, omschrijving en de rijen daaronder.</summary>
    UIElement Section(string title, string? about, params FrameworkElement[] rows)
    {
        // The title's bottom margin is 12 without a description and 2 with one, so the description
        // sits close under it.
        var page = new StackPanel();
        page.Children.Add(new TextBlock
        {
            Text = title, Style = (Style)FindResource("D"), FontSize = 34,
            Margin = new Thickness(0, 34, 0, about == null ? 12 : 2),
        });
        if (about != null)
            page.Children.Add(new TextBlock
            {
                Text = about, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14),
            });
        var inner = new StackPanel();
        // A one-pixel separator goes between rows only, so three rows get two separators.
        for (var i = 0; i < rows.Length; i++)
        {
            if (i > 0) inner.Children.Add(new Border { Height = 1, Background = Line });
            inner.Children.Add(rows[i]);
        }
        page.Children.Add(new Border
        {
            Child = inner, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 0, 20, 0),
        });
        return page;
    }

    /// <summary>Een instelling: naam en omschrijving links, het schakelaartje of de knoppen rechts.</summary>
    FrameworkElement SettingRow(string title, string? note, UIElement? control, bool path = false,
                                Brush? noteColor = null, Brush? dot = null)
    {
        // The text column takes the remaining width and the control column sizes to its content,
        // so long notes wrap rather than push the control away.
        var row = new Grid { Margin = new Thickness(0, 16, 0, 16) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        if (dot != null)
            heading.Children.Add(new Ellipse
            {
                Width = 9, Height = 9, Fill = dot, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 10, 0),
            });
        heading.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        text.Children.Add(heading);
        // With a dot, the note is indented by 19: the dot's width of 9 plus its right margin of
        // 10, so it lines up under the title.
        var indent = new Thickness(dot != null ? 19 : 0, 4, 0, 0);
        // In path mode the note stays on one line, trimmed with an ellipsis, and the full text
        // goes in a tooltip. Otherwise it wraps.
        if (!string.IsNullOrEmpty(note))
            text.Children.Add(path
                ? new TextBlock
                {
                    Text = note, Foreground = noteColor ?? Soft, FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = note, Margin = indent,
                }
                : new TextBlock
                {
                    Text = note, Foreground = noteColor ?? Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left, Margin = indent,
                });
        row.Children.Add(text);

        // A null control leaves a row with text only.
        if (control is FrameworkElement el)
        {
            el.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(el, 1);
            row.Children.Add(el);
        }
        return row;
    }

    /// <summary>Het schakelaartje. Wat er gebeurt als je het indrukt staat in de lamdba.</summary>
    CheckBox SettingSwitch(bool on, bool enabled, Func<CheckBox, Task> click)
    {
        var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on, IsEnabled = enabled };
        // The handler receives the checkbox itself, so it can read or change IsChecked.
        sw.Click += async (_, _) => await click(sw);
        return sw;
    }

    /// <summary>Een kleine knop voor naast de schakelaar: doet het van het schakelaartje onafhankelijke werk.</summary>
    Button SettingButton(string text, Action click)
    {
        var b = new Button
        {
            Content = text, Style = (Style)FindResource("Ghost"), Height = 36, Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(8, 0, 0, 0),
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Een werk-knop: ook zo'n knop, alleen loopt zijn werk via Work. Staat hij uit terwijl het spel
    /// draait, dan zegt de tooltip waarom.</summary>
    Button WorkButton(string text, Func<Task> work, string doing, bool enabled = true)
    {
        var b = new Button
        {
            Content = text, Style = (Style)FindResource("Ghost"), Height = 36, Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(8, 0, 0, 0), IsEnabled = enabled,
        };
        // The tooltip is set only on a disabled button and only while the game runs. WPF hides
        // tooltips on disabled controls unless ShowOnDisabled is set.
        if (!enabled)
        {
            b.ToolTip = running ? T.S("Sluit eerst FC 27", "Close FC 27 first") : null;
            ToolTipService.SetShowOnDisabled(b, true);
        }
        // The button itself goes to Work, which receives it as the job's button.
        b.Click += async (_, _) => await Work(b, work, doing);
        return b;
    }

    /// <summary>
    /// Null entries are skipped so callers can pass optional buttons inline. An empty panel is
    /// still returned.
    /// </summary>
    static UIElement? Buttons(params UIElement?[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
            if (b != null) panel.Children.Add(b);
        return panel;
    }

    /// <summary>De taalkeuze als drie aan elkaar gekoppelde knopjes: Automatisch, Nederlands en English.</summary>
    UIElement LanguageChoice()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A null code stands for automatic. The button whose code equals the saved Language gets
        // Tag "on"; with Language null, Automatic is tagged.
        var current = BrinemexOptions.Language;
        foreach (var (name, code) in new (string, string?)[]
                 { (T.S("Automatisch", "Automatic"), null), ("Nederlands", "nl"), ("English", "en") })
        {
            var b = new Button
            {
                Style = (Style)FindResource("Lang"), Width = double.NaN, Height = 32,
                Tag = current == code ? "on" : null,
                Content = new TextBlock { Text = name, Margin = new Thickness(14, 0, 14, 0) },
            };
            b.Click += (_, _) => SetLanguage(code);
            panel.Children.Add(b);
        }
        return new Border
        {
            Child = panel, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(3),
        };
    }

    // ----- Kleine gedeelde dingen -----

    /// <summary>Kiest een exe als externe editor; het gekozen pad wordt opgeslagen en de omgeving opnieuw bepaald.</summary>
    bool PickLe()
    {
        // When PickLiveEditor returns false, nothing is saved and env is left as it was. On
        // success, env is rebuilt so the new path takes effect.
        if (!Env.PickLiveEditor(this, launcher.Settings)) return false;
        launcher.Settings.Save();
        env = launcher.Env();
        return true;
    }

    void OpenFolder(string dir)
    {
        // The directory is quoted so paths with spaces reach explorer as one argument. A failure
        // is reported as a warning, not thrown.
        try { System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\""); }
        catch (Exception ex)
        { Report(Level.Warn, T.S("De map openen lukte niet: ", "Opening the folder failed: ") + ex.Message, false); }
    }

    void StillBusy() => MessageBox.Show(this, T.S("De launcher is nog bezig; probeer het zo opnieuw.",
                                                  "The launcher is still busy; try again shortly."), Title);
    void CloseGameFirst() => MessageBox.Show(this, T.S("Sluit FC 27 eerst; daarna kan het.",
                                                       "Close FC 27 first; then it can be done."), Title);

    /// <summary>Leest opnieuw welke set er nu in elke bestandsgroep zit.</summary>
    void RefreshOverrides() => overrides = env != null && catalog != null
        ? catalog.OverridesOn(env)
        : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Welke set er nu in de bestandsgroep van dit onderdeel zit, of null.</summary>
    string? OwnFile(Part p) => p.Target?.File != null && overrides.TryGetValue(p.Target.File.Kind, out var f) ? f : null;

    /// <summary>De bestandsgroep waar deze set nu in zit, of null.</summary>
    string? StandsInFor(string name) => overrides.FirstOrDefault(kv => string.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase)).Key;

    /// <summary>Waar als er actieve mods zijn en het spel daar niet meer mee klopt.</summary>
    bool ModsStale()
    {
        // Returns false when the game or FmmDir is unknown, when no mods are active, or on any
        // exception. It returns true only when ModExecutor reports the game out of date.
        try
        {
            if (env?.GameDir == null || env.FmmDir == null) return false;
            var paths = Setup.GetActiveModPaths(env);
            return paths.Count > 0 && !ModExecutor.IsUpToDate(env.GameDir, paths);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, which lets it be shared between elements and threads.
    /// </summary>
    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
#endif
}
