using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;

namespace IxdeTor;

public partial class ZendetiaWindow : Window
{
    // --- beeld ---
#if OLDER_ZENDETIAWINDOW

    private void RenderAction()
    {
        // Every state below adds its own secondary buttons and may show these panels. Without
        // clearing them first, buttons from an earlier render would pile up.
        SecondaryRow.Children.Clear();
        ModsSecondary.Children.Clear();
        BreakPanel.Visibility = EaPanel.Visibility = Visibility.Collapsed;
        // The test panel is rebuilt before any early return, so it is current in every state.
        RenderTests();
        PrimaryBtn.Visibility = Visibility.Visible;
        bool disabled = BrinemexOptions.ModDisabled;
        OnlineText.Visibility = disabled ? Visibility.Collapsed : Visibility.Visible;
        ModToggleLink.Content = disabled ? T.S("Mod weer aanzetten", "Switch the mod back on")
                                         : T.S("Start zonder mod", "Start without mod");
        ModToggleLink.Visibility = catalog?.Member != null ? Visibility.Visible : Visibility.Collapsed;
        // The online text shows only when the mod toggle is visible and the mod is on. This
        // overrides the value set just above.
        OnlineText.Visibility = ModToggleLink.Visibility == Visibility.Visible && !disabled
            ? Visibility.Visible : Visibility.Collapsed;
        Member? member = catalog?.Member;
        // De vijf toestanden, in volgorde. Geen verbinding, niet ingelogd, geen lid,
        // geen FC 27, en dan pas het echte werk.
        if (offline || catalog == null)
        {
            SetAction(T.S("Geen verbinding", "No connection"),
               T.S("updates.example is niet bereikbaar. Kijk of je internet hebt en probeer het opnieuw.",
                   "updates.example can't be reached. Check your internet and try again."),
               T.S("Opnieuw proberen", "Try again"), RefreshAll, Connecting);
            return;
        }
        if (member == null)
        {
            SetAction(T.S("Log in met Patreon", "Log in with Patreon"),
               T.S("Via je Patreon-account krijg je ZENDETIA en alle updates. Gratis lid zijn is genoeg.",
                   "With your Patreon account you get ZENDETIA and all updates. A free membership is enough."),
               T.S("Inloggen met Patreon", "Log in with Patreon"), Login, LoggingIn);
            return;
        }
        if (member.Access == "none")
        {
            SetAction(T.S("Word lid van ZENDETIA", "Join ZENDETIA"),
               T.S("Je bent ingelogd, maar nog geen lid op Patreon. Word (gratis) lid en kom terug.",
                   "You are logged in, but not a member on Patreon yet. Join (for free) and come back."),
               T.S("Naar Patreon", "To Patreon"), () => { Backend.Open("https://www.patreon.com/examplecreator"); return Task.CompletedTask; }, "");
            Secondary(T.S("Ik ben lid geworden", "I joined"), RefreshAll, Connecting);
            return;
        }
        if (env?.GameExe == null)
        {
            SetAction(T.S("FC 27 niet gevonden", "FC 27 not found"),
               T.S("Kies de map waarin EA SPORTS FC 27 staat (FC27.exe).", "Pick the folder with EA SPORTS FC 27 (FC27.exe)."),
               T.S("Map kiezen", "Pick folder"), () => { PickGame(); return Task.CompletedTask; }, "");
            return;
        }
        // A running game is checked before the mod-off state, so neither Play button is offered
        // while FC 27 runs.
        if (running)
        {
            SetAction(T.S("FC 27 draait", "FC 27 is running"),
               T.S("Veel plezier. Wijzigingen gelden de volgende keer dat je het spel start.",
                   "Enjoy. Changes apply the next time you start the game."),
               "", null, "");
            return;
        }
        if (disabled)
        {
            SetAction(T.S("De mod staat uit", "The mod is off"),
               T.S("FC 27 start zonder ZENDETIA, met EA AntiCheat. Online spelen kan.",
                   "FC 27 starts without ZENDETIA, with EA AntiCheat. You can play online."),
               T.S("Spelen zonder mod", "Play without mod"), Play, Starting);
            return;
        }
        if (autoUpdating != null)
        {
            SetAction(T.S("Automatisch bijwerken", "Updating automatically"), autoUpdating,
               T.S("Spelen", "Play"), Play, Starting);
            return;
        }
        List<(Part Part, PartVersion Had, PartVersion Want)> changes = catalog.Changes(env!);
        // Counts as a first install only when no part of the catalog is installed at all.
        bool firstInstall = catalog.Parts.All(p => Catalog.Installed(p, env!, Setup.Enabled(env!)) == null);

        // Verse installatie: de hoofdknop is "Installeren en spelen",
        // de secundaire "Alleen installeren".
        if (changes.Count > 0 && firstInstall)
        {
            SetAction(T.S("Klaar om te installeren", "Ready to install"),
               T.S($"{changes.Count(c => c.Want != null)} onderdelen. De launcher downloadt ze en zet ze klaar.",
                   $"{changes.Count(c => c.Want != null)} parts. The launcher downloads and sets them up."),
               T.S("Installeren en spelen", "Install and play"), () => Install(andPlay: true), Downloading);
            Secondary(T.S("Alleen installeren", "Install only"), () => Install(andPlay: false), Downloading);
        }

        // De catalogus heeft nieuwere versies dan de lokale onderdelen: bijwerken en spelen,
        // alleen bijwerken, of spelen zonder bijwerken.
        else if (changes.Count > 0)
        {
            var (title, text) = Catalog.UpdateCard(changes,
                catalog.Parts.All(p => !Catalog.Choices.Wanted(p)));
            SetAction(title, text, T.S("Bijwerken en spelen", "Update and play"), () => Install(andPlay: true), Downloading);
            Secondary(T.S("Alleen bijwerken", "Update only"), () => Install(andPlay: false), Downloading);
            Secondary(T.S("Spelen zonder bijwerken", "Play without updating"), Play, Starting);
            // Een update die een nieuwe carrière vraagt: een lopende carrière werkt daarna niet meer.
            if (Catalog.NewCareer(changes))
            {
                BreakPanel.Visibility = Visibility.Visible;
                BreakText.Text = T.S("Deze update vraagt een nieuwe carrière. Een lopende carrière werkt niet meer na het bijwerken.",
                    "This update needs a new career. A career in progress no longer works after updating.");
            }
        }
        else if (ModsStale())
        {
            SetAction(T.S("Wijzigingen staan klaar", "Changes are ready"),
               T.S("Je lijst met mods is veranderd. Bij Spelen bouwt de launcher de mods eerst opnieuw (ongeveer een halve minuut).",
                   "Your list of mods changed. At Play the launcher first builds the mods anew (about half a minute)."),
               T.S("Bouwen en spelen", "Build and play"), Play, SettingUp);
            Secondary(T.S("Alleen bouwen", "Build only"), ApplySelectedMods, SettingUp);
        }
        else
        {
            // This is the first update the member can have. Only its date is shown, and only when
            // one exists.
            var locked = catalog.Updates().FirstOrDefault(u => u.Item2.CanHave);
            SetAction(justInstalled ? T.S("Klaar! Veel plezier", "Done! Enjoy")
                             : T.S("Klaar om te spelen", "Ready to play"),
               justInstalled && justNewCareer
                   ? T.S("Begin een NIEUWE carrière: een carrière van vóór deze update werkt hier niet mee.",
                       "Start a NEW career: a career from before this update doesn't work with it.")
                   : justInstalled
                   ? T.S("Je carrière speelt gewoon verder. Nieuwe spelers en competitiegegevens zie je in een nieuwe carrière.",
                       "Your career carries on. New players and competition data show in a new career.")
                   : T.S("Up-to-date", "Up to date") + (locked.Item2 != null ? T.S(" · laatste update ", " · last update ") + locked.Item2.DateText : ""),
               T.S("Spelen", "Play"), Play, Starting);
        }
        // Een nieuwe versie van een onderdeel dat nog alleen voor een hoger abonnement is
        // (early access). Lagere tiers krijgen die update later; de maker zelf ziet dit kaartje niet.
        ValueTuple<Part, PartVersion?> ea = catalog.Parts
            .Where(p => Catalog.Choices.Wanted(p) || p.Target == null)
            .Select(p => (p, p.Locked))
            .FirstOrDefault(x => x.Item2 != null);
        // The creator never sees the early-access card, whatever the catalog holds.
        if (ea.Item2 != null && member.Access != "creator")
        {
            EaPanel.Visibility = Visibility.Visible;
            EaTitle.Text = T.S("Nieuw in early access: " + ea.Item1.Title + " v" + ea.Item2.Version,
                               "New in early access: " + ea.Item1.Title + " v" + ea.Item2.Version);
            EaText.Text = (string.IsNullOrEmpty(ea.Item2.OutFor) ? "" : T.S("Nu voor " + ea.Item2.OutFor + ". ", "Now for " + ea.Item2.OutFor + ". "))
                + (ea.Item2.OpensText != null ? T.S("Voor jou gratis vanaf " + ea.Item2.OpensText + ".", "Free for you from " + ea.Item2.OpensText + ".") : T.S("Nog niet voor jouw tier.", "Not for your tier yet."));
            // The tier is matched on title, ignoring case. A paid tier button is shown only when a
            // matching tier costs more than zero cents.
            Tier? t = catalog.Tiers.FirstOrDefault(t2 => string.Equals(t2.Title, ea.Item2.OutFor, StringComparison.OrdinalIgnoreCase));
            EaBtn.Content = t != null && t.Cents > 0 ? T.S("Nu al spelen met " + t.Title + " · " + t.Price,
                                                           "Play now with " + t.Title + " · " + t.Price)
                                                     : T.S("Nu al via Patreon", "Now via Patreon");
        }
    }

    // Het testpaneel: testbuilds met hun beschrijving en de installatie-status per
    // onderdeel in de build.
    private void RenderTests()
    {
        TestList.Children.Clear();
        // Test builds are listed only for a logged-in member. Otherwise the list is empty and the
        // panel is collapsed.
        List<TestBuild> tests = catalog?.Member != null ? catalog.Tests : new();
        TestPanel.Visibility = tests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        HashSet<string>? set = env != null ? Setup.Enabled(env) : null;
        foreach (TestBuild t in tests)
        {
            // Every block except the first gets 12 px of space above it.
            StackPanel block = new() { Margin = new Thickness(0, TestList.Children.Count > 0 ? 12 : 0, 0, 0) };
            block.Children.Add(Pill("", T.S("Testbuild", "Test build"), TestText, false, 6, 153));
            block.Children.Add(new TextBlock { Text = t.Title, FontWeight = FontWeights.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            List<(Part Part, PartVersion Ver)> cs = catalog.Contents(t);
            string about = FormatTestAbout(t.About);
            if (about.Length > 0)
            {
                (string abPreview, bool truncated) = PreviewTestAbout(about);
                block.Children.Add(new TextBlock { Text = abPreview, Foreground = (Brush)FindResource("Soft"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                if (truncated)
                {
                    var overlayContents = cs.Select(c => (
                        Group: catalog.Groups.FirstOrDefault(g => g.Id == c.Part.Group)?.Title ?? "",
                        Title: c.Part.Title,
                        Version: c.Ver.Version ?? ""
                    )).ToList();
                    Button readMore = new() { Content = T.S("Lees meer…", "Read more…"), Style = (Style)FindResource("Link"),
                        FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                    TestBuild test = t;
                    readMore.Click += (_, _) => ShowTestOverlay(test.Title, test.About, overlayContents, null);
                    block.Children.Add(readMore);
                }
            }
            if (cs.Count > 0)
            {
                block.Children.Add(new TextBlock { Text = T.S("Hierin", "In it"), FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = Muted, Margin = new Thickness(0, 8, 0, 2) });
                foreach ((Part part, PartVersion ver) in cs)
                {
                    // A part counts as installed only when the environment and the enabled set are
                    // known and the version has a file.
                    bool inFmm = set != null && ver.File != null && Launcher.InFmm(ver.File, env!, set);
                    string? group = catalog.Groups.FirstOrDefault(g => g.Id == part.Group)?.Title;
                    block.Children.Add(new TextBlock
                    {
                        Text = (inFmm ? "✓  " : "•  ") + (string.IsNullOrEmpty(group) ? "" : group + " · ")
                            + part.Title + " v" + ver.Version + (inFmm ? "" : T.S("  (nog niet geïnstalleerd)", "  (not installed yet)")),
                        FontSize = 13, TextWrapping = TextWrapping.Wrap,
                        Foreground = inFmm ? (Brush)FindResource("Soft") : Muted,
                    });
                }
            }
            TestList.Children.Add(block);
        }
    }

#endif
    // Regels getrimd, '-' en '*' worden opsommingstekens. Hoogstens één lege regel tussen
    // alinea's, nooit aan het begin of het eind.
    private static string FormatTestAbout(string raw)
    {
        var kept = new List<string>();
        // Starting with gap true drops blank lines at the start. After that, a run of blank lines
        // becomes one. For example, "\n- a\n\n\n* b" gives "• a\n\n• b".
        bool gap = true;
        // Trim also removes a trailing '\r', so CRLF text gives the same result as LF text.
        foreach (string line in (raw ?? "").Split('\n').Select(x => x.Trim()))
        {
            if (line.Length == 0) { if (!gap) { kept.Add(""); gap = true; } continue; }
            gap = false;
            // TrimStart removes every leading marker, so "-- x" and "*- x" both become "• x".
            kept.Add(line.StartsWith("-") || line.StartsWith("*")
                ? "• " + line.TrimStart('-', '*').Trim() : line);
        }
        // A trailing gap line is the only blank that can remain at the end. Removing it means the
        // text never ends in a blank line.
        if (kept.Count > 0 && kept[kept.Count - 1].Length == 0) kept.RemoveAt(kept.Count - 1);
        return string.Join("\n", kept);
    }

    private static (string Text, bool Truncated) PreviewTestAbout(string about)
    {
        if (string.IsNullOrEmpty(about)) return ("", false);
        string[] lines = about.Split('\n');
        var kept = new List<string>();
        int chars = 0;
        bool truncated = false;
        foreach (string line in lines)
        {
            // A blank line ends the preview, so only the first paragraph is shown.
            if (line.Length == 0) { truncated = true; break; }
            // The preview keeps at most three lines and 180 characters in total. The first line is
            // always taken. With lines of 100, 70 and 30 characters, the third would reach 200, so
            // the preview stops after two lines and is marked truncated.
            if (kept.Count >= 3 || (kept.Count > 0 && chars + line.Length > 180)) { truncated = true; break; }
            if (line.Length > 180)
            {
                // A first line over 180 characters is cut to 177 plus an ellipsis, 178 characters
                // at most.
                kept.Add(line.Substring(0, 177).TrimEnd() + "…");
                truncated = true;
                break;
            }
            kept.Add(line);
            chars += line.Length;
        }
        // Fewer kept lines than input lines means something was left out, even if no break above
        // set the flag.
        if (kept.Count < lines.Length) truncated = true;
        return (string.Join("\n", kept), truncated);
    }

#if OLDER_ZENDETIAWINDOW
    // --- beweging ---

    // Windows zelf bepaalt de grens: aan/uit in het configuratiescherm, en hij volgt
    // externe/schermdelende sessies en de energiebesparing mee. Bij schermafbeeldingen
    // alleen voor de anim- en fps-weergaven.
    private static bool Motion => SystemParameters.ClientAreaAnimation
        && (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT") is null
            || (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "").StartsWith("anim")
            || (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "").StartsWith("fps"));
    // Een element schuift in en komt op, met eigen vertraging en duur.
    private static void FadeIn(UIElement el, double x, double y, double delay, double seconds, bool cache = true)
    {
        if (!Motion) return;
        TranslateTransform move = new(x, y);
        el.RenderTransform = move;
        el.Opacity = 0.01;
        // Tijdens de animatie een bitmapcache op schermschaal, op hele pixels; na afloop weer weg.
        if (cache)
            el.CacheMode = new BitmapCache
            {
                RenderAtScale = VisualTreeHelper.GetDpi(el).DpiScaleX,
                SnapsToDevicePixels = true,
            };
        // Pace scales both the delay and the duration.
        var wait = TimeSpan.FromSeconds(delay * Pace);
        Duration seconds2 = TimeSpan.FromSeconds(seconds * Pace);
        var fade = new DoubleAnimation(0.01, 1, seconds2) { BeginTime = wait, EasingFunction = Out };
        // The bitmap cache lasts only while the element is fading. Once the fade completes, the
        // element renders normally again.
        fade.Completed += (_, _) => el.CacheMode = null;
        el.BeginAnimation(UIElement.OpacityProperty, fade);
        // An axis with a zero offset is not animated, because its transform value is already 0.
        if (x != 0) move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, 0, seconds2) { BeginTime = wait, EasingFunction = Out });
        if (y != 0) move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, 0, seconds2) { BeginTime = wait, EasingFunction = Out });
    }

    // Alleen de schaal groeit, vanuit het midden.
    private static void Grow(FrameworkElement el)
    {
        if (!Motion) return;
        ScaleTransform grow = new(0.97, 0.97);
        el.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
        el.RenderTransform = grow;
        Duration seconds = TimeSpan.FromSeconds(0.24);
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, seconds) { EasingFunction = Out });
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, seconds) { EasingFunction = Out });
    }

    // Zoomt een foto naar de gegeven schaal.
    private static void Zoom(Image img, double to)
    {
        // This only animates an image that already carries a ScaleTransform. The zoom starts from
        // the current scale.
        if (!Motion || img.RenderTransform is not ScaleTransform s) return;
        Duration seconds = TimeSpan.FromSeconds(0.36);
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(to, seconds) { EasingFunction = Out });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(to, seconds) { EasingFunction = Out });
    }

    // Oranje dat zacht opkomt.
    private static Brush FadingOrange()
    {
        // Without motion the brush is fully opaque at once. With motion it fades in over 0.24 s
        // after a 0.12 s delay.
        SolidColorBrush b = new(Color.FromRgb(0xFF, 0x7A, 0x1A)) { Opacity = Motion ? 0 : 1 };
        if (Motion) b.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.24)) { BeginTime = TimeSpan.FromSeconds(0.12) });
        return b;
    }

    // De kolommen van de groepen schuiven per frame naar hun nieuwe breedte (0,36 s).
    private void SlideColumns(double[] from, double[] to)
    {
        Stopwatch clock = Stopwatch.StartNew();
        columnTick = (_, _) =>
        {
            // The fraction is clamped at 1, so the last frame lands exactly on the target widths.
            // The handler then unsubscribes itself.
            double k = InOut.Ease(Math.Min(1, clock.Elapsed.TotalSeconds / 0.36));
            // The loop stops at the shorter of the given widths and the real column count.
            for (int i = 0; i < from.Length && i < GroupTiles.ColumnDefinitions.Count; i++)
                GroupTiles.ColumnDefinitions[i].Width = new GridLength(from[i] + (to[i] - from[i]) * k, GridUnitType.Star);
            if (k >= 1) StopColumns();
        };
        CompositionTarget.Rendering += columnTick;
    }

    private void StopColumns()
    {
        // Calling this when no slide is running does nothing.
        if (columnTick != null) CompositionTarget.Rendering -= columnTick;
        columnTick = null;
    }

    private async Task AfterSwitch(System.Windows.Controls.CheckBox sw)
    {
        if (Motion)
        {
            // Eerst de schakelaar laten glijden, dan pas opnieuw tekenen.
            Glide(sw);
            await Task.Delay(132);
        }
        Render();
    }

    // De knop loopt naar zijn nieuwe plaats en het aan-vlak komt op of gaat weg.
    private static void Glide(System.Windows.Controls.CheckBox sw)
    {
        // IsChecked already holds the new state, so the knob moves from the old margin to the new
        // one. Switching on moves it from 3 to 21.
        bool on = sw.IsChecked == true;
        // De elementen komen uit de sjabloon van de schakelaar.
        if (sw.Template?.FindName("knob", sw) is not FrameworkElement knob
            || sw.Template.FindName("on", sw) is not UIElement n) return;
        Duration seconds = TimeSpan.FromSeconds(0.18 * Pace);
        knob.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(
            new Thickness(on ? 3 : 21, 0, 0, 0),
            new Thickness(on ? 21 : 3, 0, 0, 0), seconds)
        { FillBehavior = FillBehavior.Stop, EasingFunction = InOut });
        n.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(on ? 0 : 1, on ? 1 : 0, seconds) { FillBehavior = FillBehavior.Stop });
    }

    private static event Action? PicturesArrived;

    private static ImageSource? Picture(string file, int height = 0)
    {
        if (string.IsNullOrEmpty(file)) return null;
        // The requested height is part of the cache key. "x.png" and "x.png@256" are separate
        // entries.
        string cached = height > 0 ? file + "@" + height : file;
        if (pictures.TryGetValue(cached, out ImageSource? hit)) return hit;
        Match art = ArtUrl.Match(file);
        Uri uri;
        if (art.Success)
        {
            string local = Path.Combine(Backend.AppData, "art", art.Groups[1].Value.ToLowerInvariant());
            if (!File.Exists(local))
            {
                Fetch(file, local);
                // Nothing is cached here, so the next call after PicturesArrived finds the file on
                // disk and loads it.
                return null; // na de download meldt PicturesArrived het
            }
            uri = new Uri(local);
        }
        else
        {
            // Any name with a drive, slash or backslash is refused and cached as null. Only bare
            // file names from the built-in assets load this way.
            if (file.Contains(":") || file.Contains("/") || file.Contains("\\")) { pictures[cached] = null; return null; }
            uri = new Uri("pack://application:,,,/Assets/Zendetia/" + file);
        }
        try
        {
            // Foto's (jpg) worden op 900 px breedte gedecodeerd, de transparante png-logo's
            // op volle grootte. Met een hoogte wordt een te hoog beeld op die hoogte gedecodeerd.
            BitmapImage Load(int width, int high)
            {
                var b = new BitmapImage();
                b.BeginInit();
                b.UriSource = uri;
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze then lets the shared cached image be used across threads.
                b.CacheOption = BitmapCacheOption.OnLoad;
                if (width > 0) b.DecodePixelWidth = width;
                if (high > 0) b.DecodePixelHeight = high;
                b.EndInit();
                b.Freeze();
                return b;
            }
            BitmapImage raw = Load(file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? 0 : 900, 0);
            // When a height is given, an image taller than that is decoded again at that height.
            // For example, with height 256 a jpg first decoded at 900 px wide and 600 px high is
            // reloaded 256 px high.
            ImageSource? r = height > 0 && raw.PixelHeight > height ? Load(0, height) : raw;
            pictures[cached] = r;
            return r;
        }
        catch
        {
            pictures[cached] = null;
            return null;
        }
    }

    // Logo's: gedecodeerd op hoogstens 256 px en hoogwaardig geschaald.
    private static System.Windows.Controls.Image Logo(string file, double height)
    {
        var image = new System.Windows.Controls.Image { Source = Picture(file, 256), Height = height,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    private static async void Fetch(string url, string local)
    {
        // Only one download per URL is started while that URL is in the set. Later calls return at
        // once.
        if (!fetching.Add(url)) return;
        try
        {
            byte[] bytes = await artHttp.GetByteArrayAsync(url);
            // Alleen een echte jpg/png waarvan de SHA-256 met de bestandsnaam begint.
            bool image = local.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                : bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            string hash;
            // The hash is written as 64 lowercase hex characters without dashes.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // The file name is a prefix of the SHA-256 of its content, so a download is kept only
            // if its hex hash starts with that name. For example, a file named "3fa9c1.jpg" needs
            // a hash beginning "3fa9c1". Bytes that fail this check or the image check are dropped
            // without being written.
            if (!image || !hash.StartsWith(Path.GetFileNameWithoutExtension(local)))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            string part = local + ".part";
            File.WriteAllBytes(part, bytes);
            // The download is written to ".part" first and then moved into place. If another
            // download already put the final file there, the new copy is deleted and the existing
            // file is kept.
            if (File.Exists(local)) File.Delete(part); else File.Move(part, local); // eerste winnaar
            PicturesArrived?.Invoke();
        }
        catch { fetching.Remove(url); }
    }

    // Foto en logo per groep: uit de catalogus, anders de ingebouwde bestanden.
    private static (string? Image, string? Logo) GroupArt(PartGroup g) => g.Id switch
    {
        "brinemex" => (g.Raw?["image"] as string ?? "brinemex.jpg", g.Raw?["logo"] as string ?? "brinemex_logo.png"),
        "cpl" => (g.Raw?["image"] as string, g.Raw?["logo"] as string ?? "cpl_logo.png"),
        "stadions" => (g.Raw?["image"] as string ?? "stadions.jpg", g.Raw?["logo"] as string),
        "sfeer" => (g.Raw?["image"] as string ?? "sfeer.jpg", g.Raw?["logo"] as string),
        _ => (g.Raw?["image"] as string, g.Raw?["logo"] as string),
    };

    private static TextBlock Glyphs(string glyph, double size, Brush color) => new()
    { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
      Foreground = color, VerticalAlignment = VerticalAlignment.Center };
#endif
}
