/*
 * Builds two pieces of interface in code for the launcher window: a modal dialog that lists saved
 * careers and returns the paths the player ticked, and a settings page shown in place of the main
 * page inside the same window. AskSaves builds its whole window and blocks on ShowDialog, so its
 * caller gets the chosen set only after the dialog closes. InitSettings wires the buttons, the
 * Escape key and the resize handler, and ShowSettings swaps the main scroll area for the settings
 * scroll area before calling RenderSettings. RenderSettings rebuilds every section card from
 * current option values, the cached env and the launcher settings. Its switch handlers write an
 * option and then await AfterSwitch. The state these methods share is settingsShown,
 * settingsFresh, env and busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdeTor
{
    public partial class ZendetiaWindow
    {
        /// <summary>
        /// Vraagt welke opgeslagen carrières worden aangepast aan de competitie-mods van nu.
        /// Je kiest er zelf per save.
        /// </summary>
        private System.Collections.Generic.ISet<string> AskSaves(System.Collections.Generic.IList<SaveLimits.Candidate> all, SaveLimits.Limits want)
        {
            // Paths compare case-insensitively, so one file spelled in two letter cases is added
            // once. The set stays empty unless Adjust is pressed, so Skip, the title-bar close
            // button and the screenshot run all return an empty set.
            var chosen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Candidates that neither fit, nor can be filled, nor can be stripped get no row, so
            // they can never end up in the returned set.
            var shown = all.Where(c => c.Fits || c.CanFill || c.CanStrip).ToList();

            // The dialog is owned by and centred on this window only while this window is visible;
            // otherwise it has no owner and opens in the middle of the screen. It reuses this
            // window's resources, colours and font, and its height follows the content up to 780.
            var w = new Window
            {
                Title = "ZENDETIA Launcher · Saves",
                Owner = IsVisible ? (Window)this : null,
                Width = 640, SizeToContent = SizeToContent.Height, MaxHeight = 780,
                Background = Background, Foreground = Foreground, FontFamily = FontFamily, FontSize = FontSize,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Resources = Resources,
            };

            var root = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            root.Children.Add(new TextBlock
            {
                Text = T.S("SAVES AANPASSEN", "ADJUST SAVES"),
                Style = (Style)FindResource("D"), FontSize = 40,
            });
            root.Children.Add(new TextBlock
            {
                Text = T.S(
                    "Je competitie-mods zijn veranderd. Deze carrières laden pas weer als ze zijn aangepast.",
                    "Your league mods have changed. These careers only load again once they are adjusted."),
                Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2), FontSize = 14,
            });
            root.Children.Add(new TextBlock
            {
                Text = T.S("Van elke save komt eerst een kopie in save_backups.", "Each save is copied to save_backups first."),
                Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 16),
            });

            var list = new StackPanel();
            // Each switch is kept with its candidate, so when Adjust is pressed the ticked
            // switches map straight back to the candidate paths.
            var switches = new List<(CheckBox On, SaveLimits.Candidate S)>();
            foreach (var c in shown)
            {
                // Four columns: the crest at its own size, the text taking all remaining width,
                // then the save time and the switch at their own sizes.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var crest = new Image
                {
                    Width = 52, Height = 52, Margin = new Thickness(0, 0, 16, 0),
                    VerticalAlignment = VerticalAlignment.Center, Stretch = Stretch.Uniform, Source = c.Crest,
                };
                RenderOptions.SetBitmapScalingMode(crest, BitmapScalingMode.HighQuality);
                row.Children.Add(crest);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(text, 1);
                // An empty Title (length 0) falls back to Name, so every row shows some heading.
                text.Children.Add(new TextBlock
                {
                    Text = c.Title.Length > 0 ? c.Title : c.Name,
                    FontWeight = FontWeights.SemiBold, FontSize = 17,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });

                // With no Summary, neither progress line appears. The first line is shown only
                // when non-empty, while the second is shown whenever it is not null, even when
                // empty.
                var progress = c.Summary?.Line();
                if (!string.IsNullOrEmpty(progress))
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = progress, Foreground = Soft, FontSize = 13,
                        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0),
                    });
                }
                var next = c.Summary?.NextLine();
                if (next != null)
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = next, Foreground = Muted, FontSize = 12,
                        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0),
                    });
                }
                // When a candidate can both be filled and stripped, only this add line appears,
                // because the strip line below also requires CanFill to be false.
                if (c.CanFill)
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = T.S("+ " + string.Join(", ", c.Adds) + " erbij, als nieuwe save", "+ " + string.Join(", ", c.Adds) + ", as a new save"),
                        Foreground = OrangeText, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 4, 0, 0),
                        ToolTip = T.S("Nieuwe save \"" + c.NewTitle + "\"; de oude blijft staan.", "New save \"" + c.NewTitle + "\"; the old one stays."),
                    });
                }
                // The else branch belongs to this strip check alone. A fitting candidate with
                // Lacks that can also be filled therefore shows both the add line and the lacks
                // line.
                if (c.CanStrip && !c.CanFill)
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = T.S("− " + string.Join(", ", c.Removes) + " eruit, als nieuwe save", "− " + string.Join(", ", c.Removes) + " out, as a new save"),
                        Foreground = OrangeText, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 4, 0, 0),
                        ToolTip = T.S("Die staat nu uit. Nieuwe save \"" + c.NewTitle + "\"; de oude blijft staan.", "It is off now. New save \"" + c.NewTitle + "\"; the old one stays."),
                    });
                }
                else if (c.Fits && c.Lacks != null)
                {
                    // A running career: the extras that need a new one to go into.
                    text.Children.Add(new TextBlock
                    {
                        Text = T.S(
                            "Alleen de limieten van nu: " + string.Join(", ", c.Lacks) + " komt niet in een lopende carrière",
                            "Only today's limits: " + string.Join(", ", c.Lacks) + " does not go into a running career"),
                        Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 4, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                }
                row.Children.Add(text);

                var when = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                // The year is left out for saves from the current calendar year, so such a save
                // reads like "3 Mar", while an older one also gets its four-digit year.
                when.Children.Add(new TextBlock
                {
                    Text = c.Saved.ToString(c.Saved.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy", T.Culture),
                    Foreground = Soft, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right,
                });
                when.Children.Add(new TextBlock
                {
                    Text = c.Saved.ToString("HH:mm", T.Culture),
                    Foreground = Muted, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right,
                });
                when.ToolTip = T.S("Opgeslagen", "Saved");
                Grid.SetColumn(when, 2);
                row.Children.Add(when);

                // Every switch starts on, so pressing Adjust without touching anything converts
                // every shown save.
                var on = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                Grid.SetColumn(on, 3);
                row.Children.Add(on);
                switches.Add((on, c));

                // The tooltip puts the limits the save was made with next to the wanted limits;
                // want is turned into text by its own ToString.
                list.Children.Add(new Border
                {
                    Child = row, Background = Raised, CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 12, 16, 12), Margin = new Thickness(0, 0, 0, 8),
                    ToolTip = T.S(
                        c.Name + " · gemaakt met de limieten " + c.Info + ", nu " + want,
                        c.Name + " · made with the limits " + c.Info + ", now " + want),
                });
            }

            // The list has its own scroll bar, so the dialog does not grow past its height.
            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 470 };
            // The list's scroll viewer gets the same smooth-scroll attachment as the settings
            // page.
            SmoothScroll.Attach(scroll);
            root.Children.Add(scroll);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var skip = new Button { Content = T.S("Overslaan", "Skip"), Style = (Style)FindResource("Ghost"), Height = 40, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 10, 0) };
            var fix = new Button { Content = T.S("Aanpassen en spelen", "Adjust and play"), Style = (Style)FindResource("Primary"), Height = 40, Padding = new Thickness(18, 0, 18, 0) };
            // Skip closes without reading the switches, which leaves the returned set empty.
            skip.Click += (s, e) => w.Close();
            fix.Click += (s, e) =>
            {
                // The switches are read only at click time, so toggles made before the click are
                // what count.
                foreach (var (on, c) in switches) if (on.IsChecked == true) chosen.Add(c.Path);
                w.Close();
            };
            buttons.Children.Add(skip); buttons.Children.Add(fix);
            root.Children.Add(buttons);

            w.Content = root;
            // With a screenshot asked for, the rendered dialog is saved as a framed PNG and closed.
            if (saveShot != null)
            {
                // The handler waits 400 ms after the first render and then draws the root panel
                // plus its margins, so the 28/22 padding is part of the picture. Pixel size
                // follows the screen scale: with a width of 600 and DpiScaleX 1.5, the bitmap is
                // 900 px wide with 144 DPI metadata. The window background is painted first, so
                // see-through parts get the dialog colour. File.Create overwrites an existing
                // file, and closing afterwards returns an empty set.
                w.ContentRendered += async (s, e) =>
                {
                    await Task.Delay(400);
                    var view = (FrameworkElement)w.Content;
                    var dpi = VisualTreeHelper.GetDpi(view);
                    double width = view.ActualWidth + view.Margin.Left + view.Margin.Right;
                    double height = view.ActualHeight + view.Margin.Top + view.Margin.Bottom;
                    var pic = new RenderTargetBitmap(
                        (int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                    var frame = new DrawingVisual();
                    using (var ctx = frame.RenderOpen())
                    {
                        ctx.DrawRectangle(w.Background, null, new Rect(0, 0, width, height));
                        ctx.DrawRectangle(new VisualBrush(view), null, new Rect(view.Margin.Left, view.Margin.Top, view.ActualWidth, view.ActualHeight));
                    }
                    pic.Render(frame);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(pic));
                    using (var f = File.Create(saveShot)) png.Save(f);
                    w.Close();
                };
            }
            // ShowDialog blocks until the dialog closes. Only the Adjust handler fills chosen
            // before that happens.
            w.ShowDialog();
            return chosen;
        }

        /// <summary>
        /// Settings is a page of its own: a plain list of toggles and choices, in place
        /// of the main page, without leaving this window for a separate one.
        /// </summary>
        private void InitSettings()
        {
            // The top button toggles the page, while Back and Escape only close it, and Escape
            // does nothing when the page is already hidden. Zero widths, which occur while the
            // page is collapsed, are ignored before FitWide is called.
            SmoothScroll.Attach(SettingsScroll);
            SettingsTop.Click += (s, e) => ShowSettings(!settingsShown);
            SettingsBack.Click += (s, e) => ShowSettings(false);
            SettingsScroll.SizeChanged += (s, e) => { if (e.NewSize.Width > 0) FitWide(e.NewSize.Width); };
            KeyDown += (s, e) => { if (e.Key == Key.Escape && settingsShown) ShowSettings(false); };
            // A speedhack write arrives off the UI thread; the page catches up.
            ScriptMenu.SpeedChanged = () => Dispatcher.BeginInvoke((Action)(() => { if (settingsShown) RenderSettings(); }));
        }

        private void SettingsTexts()
        {
            SettingsTop.ToolTip = T.S("Instellingen", "Settings");
            SettingsBack.Content = T.S("← Terug", "← Back");
            SettingsTitle.Text = T.S("INSTELLINGEN", "SETTINGS");
            SettingsAbout.Text = T.S(
                "Hoe ZENDETIA werkt in FC 27, hoe de launcher werkt, waar hij het spel vindt en of alles klopt. Een wijziging wordt meteen bewaard.",
                "How ZENDETIA works in FC 27, how the launcher works, where it finds the game and whether all is well. A change is saved right away.");
            SettingsVersion.Text = "ZENDETIA Launcher " + Launcher.Version.ToString(3);
        }

        private void ShowSettings(bool on)
        {
            // Asking for the state the page is already in does nothing, so a repeated open neither
            // rebuilds the page nor replays the fade.
            if (settingsShown == on) return;
            // The mods page is closed before this one opens, so the two never show together.
            if (on) ShowMods(false); // one page at a time
            settingsShown = on;
            // The top button's Tag is "on" while settings are shown and null otherwise.
            SettingsTop.Tag = on ? "on" : null;
            Scroll.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            SettingsScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            // The fresh flag makes the next RenderSettings fade its cards in. Before the window
            // has loaded no render happens here, and the flag stays set until a render consumes
            // it.
            settingsFresh = true;
            if (IsLoaded) RenderSettings();
            // The overview may still be there from an earlier look; read the disk again.
            LookForSquads();
            // Each opening starts at the top of the page and fades the page in.
            SettingsScroll.ScrollToTop();
            FadeIn(SettingsPage, 0, 14, 0, 0.5, true);
        }

        /// <summary>
        /// Everything a player may want to change later, and what the launcher
        /// checks on the PC.
        /// </summary>
        private void RenderSettings()
        {
            // The whole page is torn down and rebuilt on each call, so a re-render after a switch
            // or a speedhack change always shows current values.
            SettingsList.Children.Clear();
            // Env is computed once and cached; only the external-editor switch below replaces it.
            env = env ?? launcher.Env();
            bool live = BrinemexOptions.ExternalLiveEditor; // the standalone FC 27 Live Editor instead of the built-in runtime
            var cards = new System.Collections.Generic.List<UIElement>();

            // While the external editor is on, the messages switch shows off regardless of the
            // saved option, and its second argument is false too.
            var messages = SettingSwitch(!live && BrinemexOptions.OverlayMessages, !live, async sw => { BrinemexOptions.OverlayMessages = sw.IsChecked == true; await AfterSwitch(sw); });
            var external = SettingSwitch(live, true, async sw =>
            {
                // Not while the launcher works: the switch goes back.
                if (busy) { sw.IsChecked = sw.IsChecked != true; StillBusy(); return; }
                // The click has already flipped the switch, so a busy launcher flips it back.
                // Turning it on needs a folder that passes Env.IsLiveEditor; if none is set and
                // PickLe fails, the switch returns to off and the option is left unchanged.
                if (sw.IsChecked == true && !Env.IsLiveEditor(launcher.Settings.LeDir) && !PickLe()) { sw.IsChecked = false; return; }
                BrinemexOptions.ExternalLiveEditor = sw.IsChecked == true;
                // Off, the built-in runtime starts again.
                if (!BrinemexOptions.ExternalLiveEditor) ScriptMenu.Start(Dispatcher);
                // The environment is read again because the chosen mode changes what it holds.
                env = launcher.Env();
                await AfterSwitch(sw);
            });

            // The rows in this array that come back null are dropped before the section is built.
            cards.Add(Section(T.S("IN HET SPEL", "IN THE GAME"), T.S("Voor ZENDETIA in FC 27. Geldt vanaf de volgende keer dat je speelt.", "For ZENDETIA in FC 27. Takes effect the next time you play."),
                new FrameworkElement[]
                {
                    SettingRow(T.S("Meldingen in beeld", "Messages on screen"),
                        live ? T.S("Werkt niet met de FC 27 Live Editor (FC 27 Live Editor gebruiken staat aan).", "Doesn't work with FC 27 Live Editor (Use FC 27 Live Editor is on).") : T.S("Korte meldingen over het spel, zoals \"BRINEMEX-mod ingeladen\". Alleen in de menu's, nooit tijdens een wedstrijd.", "Short messages over the game, such as \"BRINEMEX mod loaded\". In the menus only, never during a match."), messages),
                    SettingRow(T.S("FC 27 Live Editor gebruiken", "Use FC 27 Live Editor"),
                        T.S("In plaats van de ingebouwde runtime start de launcher de losse Live Editor mee (minimaal " + Env.MinLiveEditor + "). Zijn map kies je hieronder bij Mappen.", "Instead of the built-in runtime the launcher starts the standalone Live Editor with the game (" + Env.MinLiveEditor + " or newer). Pick its folder below under Folders."), external),
                    LeLimitsRow(live),
                    NoConnectRow(),
                    SpeedhackRow(live),
                    SpeedRow(live),
                }.Where(r => r != null).ToArray()));

            // Competitie-mods een-voor-een, als de launcher ze kan benoemen.
            var comps = new System.Collections.Generic.List<FrameworkElement>();
            // Without a mod-manager folder the installed list is empty, so no league rows are
            // made. Any exception ends the loop silently: rows added before it are kept, and the
            // section shows only if at least one exists.
            try
            {
                // De mods die in de mod manager zijn ingesteld.
                var installed = env?.FmmDir == null ? new System.Collections.Generic.List<string>()
                    : Setup.GetConfiguredMods(env).Select(m => m.Item1).ToList();
                // An option gets a row only when some configured mod maps, via LeagueMods.Of, to
                // the same Prefix with Kind "data". Mods of another kind or an unknown name add
                // nothing.
                foreach (var opt in LeagueMods.Options)
                {
                    // Only a league mod installed as data gets its switches.
                    if (!installed.Any(n => { var m = LeagueMods.Of(n); return m != null && m.Prefix == opt.Prefix && m.Kind == "data"; })) continue;
                    comps.Add(SettingRow(T.S(opt.TitleNl, opt.TitleEn), T.S(opt.NoteNl, opt.NoteEn),
                        SettingSwitch(BrinemexOptions.LeagueOption(opt.Prefix, opt.Name), true,
                            async sw => { BrinemexOptions.SetLeagueOption(opt.Prefix, opt.Name, sw.IsChecked == true); await AfterSwitch(sw); })));
                }
            }
            catch (Exception) { }
            // The leagues section appears only with at least one row, so it is absent when no
            // matching data mod is installed.
            if (comps.Count > 0)
                cards.Add(Section(T.S("COMPETITIES", "LEAGUES"),
                    T.S("Voor competities naast de BRINEMEX. Geldt vanaf de volgende keer dat je speelt.", "For leagues beside the BRINEMEX. Takes effect the next time you play."), comps.ToArray()));

            // Like the other switches, this handler stores the new value first and then awaits
            // AfterSwitch with the switch.
            var auto = SettingSwitch(BrinemexOptions.AutoUpdate, true, async sw => { BrinemexOptions.AutoUpdate = sw.IsChecked == true; await AfterSwitch(sw); });
            // Only a Windows interface language of "nl" reads as Dutch in the language note; every
            // other language is named English.
            bool nl = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
            cards.Add(Section(T.S("LAUNCHER", "LAUNCHER"), null,
                SettingRow(T.S("Mods automatisch bijwerken", "Update mods automatically"),
                        T.S("Bij het starten van de launcher en bij Spelen krijg je zelf de nieuwste versie van je mods. Een onderdeel dat een nieuwe carrière nodig heeft, of dat je nog niet hebt, werk je zelf bij met Bijwerken.", "When the launcher starts and at Play you get the newest version of your mods by itself. A part that needs a new career, or that you don't have yet, you update yourself with Update."), auto),
                    SettingRow(T.S("Taal", "Language"),
                        T.S("Automatisch: de taal van Windows (nu ", "Automatic: Windows' language (now ") + (nl ? T.S("Nederlands", "Dutch") : T.S("Engels", "English")) + ").", LanguageChoice())));

            // Mappen: waar de launcher het spel vindt. Standaard zoekt hij het zelf; klopt
            // de map niet, dan kies je hem hier. Met de FC 27 Live Editor komt zijn map erbij.
            var folders = new System.Collections.Generic.List<FrameworkElement>
            {
                SettingRow("FC 27", env?.GameExe ?? T.S("Niet gevonden: kies FC27.exe", "Not found: pick FC27.exe"),
                    Buttons(
                        env?.GameExe != null ? RowButton("\uED25", T.S("Toon in de map", "Show in its folder"), true, () => ShowInFolder(env.GameExe), 34) : null,
                        SettingButton(env?.GameExe != null ? T.S("Wijzigen", "Change") : T.S("Kiezen", "Pick"), () => { if (busy) { StillBusy(); return; } PickGame(); })),
                    true, env?.GameExe != null ? Soft : Amber),
            };
            // The editor folder row and the virus-scanner row are added only while the external
            // editor is on.
            if (live)
            {
                // The folder button appears only when a folder is set and still exists on disk. A
                // successful pick calls Render, while a busy launcher shows StillBusy and opens no
                // picker.
                string le = launcher.Settings.LeDir;
                folders.Add(SettingRow("Live Editor", string.IsNullOrEmpty(le) ? T.S("Nog niet gekozen", "Not picked yet") : le,
                    Buttons(
                        !string.IsNullOrEmpty(le) && Directory.Exists(le) ? RowButton("\uED25", T.S("Open de map", "Open the folder"), true, () => OpenFolder(le), 34) : null,
                        SettingButton(string.IsNullOrEmpty(le) ? T.S("Kiezen", "Pick") : T.S("Wijzigen", "Change"),
                            () => { if (busy) { StillBusy(); return; } if (PickLe()) Render(); })),
                    true, string.IsNullOrEmpty(le) ? Amber : Soft));
                // The exclusion button runs VirusScanner directly, without the busy check used by
                // the folder buttons.
                folders.Add(SettingRow(T.S("Uitzondering voor virusscanner", "Exclusion for the virus scanner"),
                    T.S("Virusscanners houden de Live Editor soms onterecht tegen: hij werkt in het geheugen van het spel. Geef Microsoft Defender een uitzondering voor alleen zijn mappen.", "Virus scanners sometimes wrongly block Live Editor: it works in the game's memory. Give Microsoft Defender an exclusion for only its folders."),
                    SettingButton(T.S("Uitzondering toevoegen", "Add exclusion"), VirusScanner)));
            }
            cards.Add(Section(T.S("MAPPEN", "FOLDERS"),
                live ? T.S("De launcher vindt het spel zelf; klopt de map niet, kies hem dan hier. De map van de Live Editor kies je altijd zelf.", "The launcher finds the game by itself; if the folder is wrong, pick it here. Live Editor's folder you always pick yourself.") : T.S("De launcher vindt het spel zelf. Klopt de map niet, kies hem dan hier.", "The launcher finds the game by itself. If the folder is wrong, pick it here."),
                folders.ToArray()));

            // What the launcher checks on the PC, orange or red where something is wrong.
            cards.Add(Section(T.S("INSTALLATIE", "INSTALLATION"),
                T.S("Wat de launcher op je pc nakijkt. Staat er iets op oranje of rood, dan zegt de regel wat je kunt doen.", "What the launcher checks on your PC. When something is orange or red, its row says what you can do."),
                InstallationRows(live).ToArray()));

            // The testing section holds just the row that TestCodeRow returns.
            cards.Add(Section(T.S("TESTEN", "TESTING"), null, TestCodeRow()));

            // Sending runs SendLogs inside Busy, while viewing the log calls ShowLog straight
            // away.
            cards.Add(Section(T.S("HULP", "HELP"), null,
                SettingRow(T.S("Logboek", "Log"), T.S("Wat de launcher deed, stap voor stap. Gaat er iets mis, verstuur het dan: je krijgt een code om in de Discord te noemen.", "What the launcher did, step by step. If something goes wrong, send it: you get a code to mention in the Discord."),
                    Buttons(
                        SettingButton(T.S("Bekijken", "View"), ShowLog),
                        SettingButton(T.S("Versturen", "Send"), async () => await Busy(SendLogs))))));

            // Cards fade in one after another only on the first render after opening. Card i gets
            // 0.12 + 0.05·i as its fourth argument, so the fifth card (i = 4) gets 0.32.
            for (int i = 0; i < cards.Count; i++)
            {
                SettingsList.Children.Add(cards[i]);
                if (settingsFresh) FadeIn(cards[i], 0, 10, 0.12 + i * 0.05, 0.4, true);
            }
            // Clearing the flag lets later rebuilds, such as those after a switch change, appear
            // at once without animation.
            settingsFresh = false;
        }
    }
}
