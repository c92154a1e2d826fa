/*
 * Builds the launcher's main action card and its test-build cards from the catalog, the member,
 * the game environment and the run state, and supplies the motion and picture helpers those views
 * use. RenderAction clears its panels and redraws the test list through RenderTests. It then walks
 * an ordered chain of conditions, where the first match decides the primary button, and adds
 * secondary actions and the early-access panel afterwards. Every animation helper checks Motion
 * first, so with system animations off each element simply keeps its final look. Pictures go
 * through one shared cache keyed by file and height; art not yet on disk is fetched in the
 * background, and PicturesArrived then lets listeners draw again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace IxdeTor;

public partial class ZendetiaWindow : Window
{
    // The action card: one main action for where the member stands, with the lesser ones beside it.
    void RenderAction() {
        // Each call starts from an empty card: the secondary rows are cleared and the break and
        // early-access panels are hidden, so only the branch chosen below shows anything.
        SecondaryRow.Children.Clear();
        ModsSecondary.Children.Clear();
        BreakPanel.Visibility = EaPanel.Visibility = Visibility.Collapsed;
        // The test list is redrawn before the state branches, so it follows membership even when
        // the card shows no connection.
        RenderTests();
        PrimaryBtn.Visibility = Visibility.Visible;

        var modOff = BrinemexOptions.ModDisabled;
        OnlineText.Visibility = modOff ? Visibility.Collapsed : Visibility.Visible;
        ModToggleLink.Content = modOff ? T.S("Mod weer aanzetten", "Switch the mod back on") : T.S("Start zonder mod", "Start without mod");
        ModToggleLink.Visibility = catalog is { Member: not null } ? Visibility.Visible : Visibility.Collapsed;
        // The online note shows only when the toggle link shows, which needs a logged-in member,
        // and the mod is on; this assignment replaces the one a few lines up.
        OnlineText.Visibility = ModToggleLink.Visibility == Visibility.Visible && !modOff ? Visibility.Visible : Visibility.Collapsed;
        var m = catalog?.Member;

        // The branches are checked in order and the first match wins: no connection or catalog,
        // not logged in, no access, no game found, game running, mod off, auto-update in progress,
        // then the install, update, build and play cases. For example, a member with no game
        // folder never reaches the mod-off card, even with the mod switched off.
        if (offline || catalog == null) SetAction(T.S("Geen verbinding", "No connection"),
            T.S("bfpmod.com is niet bereikbaar. Kijk of je internet hebt en probeer het opnieuw.", "bfpmod.com can't be reached. Check your internet and try again."),
            T.S("Opnieuw proberen", "Try again"), () => RefreshAll(), Connecting);
        else if (m == null) SetAction(T.S("Log in met Patreon", "Log in with Patreon"),
            T.S("Via je Patreon-account krijg je ZENDETIA en alle updates. Gratis lid zijn is genoeg.", "With your Patreon account you get ZENDETIA and all updates. A free membership is enough."),
            T.S("Inloggen met Patreon", "Log in with Patreon"), Login, LoggingIn);
        else if (m.Access == "none") {
            SetAction(T.S("Word lid van ZENDETIA", "Join ZENDETIA"),
                T.S("Je bent ingelogd, maar nog geen lid op Patreon. Word (gratis) lid en kom terug.", "You are logged in, but not a member on Patreon yet. Join (for free) and come back."),
                T.S("Naar Patreon", "To Patreon"), () => { Backend.Open("https://www.patreon.com/kkdmod"); return Task.CompletedTask; });
            // Refreshing lets a member who has just joined be checked again from this card.
            Secondary(T.S("Ik ben lid geworden", "I joined"), RefreshAll, Connecting);
        } else if (env?.GameExe == null)
            SetAction(T.S("FC 27 niet gevonden", "FC 27 not found"),
                T.S("Kies de map waarin EA SPORTS FC 27 staat (FC27.exe).", "Pick the folder with EA SPORTS FC 27 (FC27.exe)."),
                T.S("Map kiezen", "Pick folder"), () => { PickGame(); return Task.CompletedTask; });
        else if (running)
            SetAction(T.S("FC 27 draait", "FC 27 is running"), T.S("Veel plezier. Wijzigingen gelden de volgende keer dat je het spel start.", "Enjoy. Changes apply the next time you start the game."), "", null);
        else if (modOff) {
            SetAction(T.S("De mod staat uit", "The mod is off"),
                T.S("FC 27 start zonder ZENDETIA, met EA AntiCheat. Online spelen kan.", "FC 27 starts without ZENDETIA, with EA AntiCheat. You can play online."),
                T.S("Spelen zonder mod", "Play without mod"), Play, Starting);
        }
        else if (autoUpdating != null)
            SetAction(T.S("Automatisch bijwerken", "Updating automatically"), autoUpdating, T.S("Spelen", "Play"), Play, Starting);
        else {
            var changes = catalog.Changes(env);
            // want is true when catalog.Changes reports anything for this environment; firstInstall is
            // true only when Catalog.Installed returns null for every part, and that picks the
            // first-install card over the update card.
            bool want = changes.Count > 0, firstInstall = catalog.Parts.All(p => Catalog.Installed(p, env, Setup.Enabled(env)) == null);
            if (want && firstInstall) {
                // The count in the text is of the versions to be installed.
                SetAction(T.S("Klaar om te installeren", "Ready to install"),
                    T.S($"{changes.Count(c => c.Want != null)} onderdelen. De launcher downloadt ze en zet ze klaar.", $"{changes.Count(c => c.Want != null)} parts. The launcher downloads and sets them up."),
                    T.S("Installeren en spelen", "Install and play"), () => Install(play: true), Downloading);
                Secondary(T.S("Alleen installeren", "Install only"), () => Install(), Downloading);
            } else if (want) {
                // The headline and subtitle come from Catalog.UpdateCard, given the changes,
                // whether no part is wanted at all, and catalog.OnTop for this environment.
                var (line, sub) = Catalog.UpdateCard(changes, catalog.Parts.All(p => !Catalog.Choices.Wanted(p)), catalog.OnTop(env));
                SetAction(line, sub, T.S("Bijwerken en spelen", "Update and play"), () => Install(play: true), Downloading);
                Secondary(T.S("Alleen bijwerken", "Update only"), () => Install(), Downloading);
                Secondary(T.S("Spelen zonder bijwerken", "Play without updating"), Play, Starting);
                // When Catalog.NewCareer finds a change that needs a new career, the break panel
                // warns before the member updates.
                if (Catalog.NewCareer(changes)) {
                    BreakPanel.Visibility = Visibility.Visible;
                    BreakText.Text = T.S("Deze update vraagt een nieuwe carrière. Een lopende carrière werkt niet meer na het bijwerken.", "This update needs a new career. A career in progress no longer works after updating.");
                }
            } else if (ModsStale()) {
                // The mods on disk were built from an older list.
                SetAction(T.S("Wijzigingen staan klaar", "Changes are ready"),
                    T.S("Je lijst met mods is veranderd. Bij Spelen bouwt de launcher de mods eerst opnieuw (ongeveer een halve minuut).", "Your list of mods changed. At Play the launcher first builds the mods anew (about half a minute)."),
                    T.S("Bouwen en spelen", "Build and play"), Play, SettingUp);
                // This secondary button runs ApplySelectedMods on its own, without starting the
                // game.
                Secondary(T.S("Alleen bouwen", "Build only"), ApplySelectedMods, SettingUp);
            } else {
                // lu is the first update whose V can be had; the last-update date is added only
                // when lu.V is set.
                var lu = catalog.Updates().FirstOrDefault(u => u.V.CanHave);
                // Just after an install, the subtitle either warns about a new career (when
                // justNewCareer) or says the career carries on; otherwise it reads up to date,
                // plus the date when there is one.
                SetAction(justInstalled ? T.S("Klaar! Veel plezier", "Done! Enjoy") : T.S("Klaar om te spelen", "Ready to play"), justInstalled && justNewCareer ? T.S("Begin een NIEUWE carrière: een carrière van vóór deze update werkt hier niet mee.", "Start a NEW career: a career from before this update doesn't work with it.") : (justInstalled ? T.S("Je carrière speelt gewoon verder. Nieuwe spelers en competitiegegevens zie je in een nieuwe carrière.", "Your career carries on. New players and competition data show in a new career.") : T.S("Up-to-date", "Up to date") + (lu.V != null ? T.S(" · laatste update ", " · last update ") + lu.V.DateText : "")), T.S("Spelen", "Play"), Play, Starting);
            }
            // The early-access pitch: shown when a wanted part has an early version this member
            // can't install yet, unless the member is a creator.
            var early = catalog.Parts.Select(p => (p, v: p.Locked)).FirstOrDefault(x => (Catalog.Choices.Wanted(x.p) || x.p.Target == null) && x.v != null);
            // m is never null here, because the earlier branches caught a missing member; creators
            // never see the pitch, and the default tuple (no locked version found) has a null v
            // and skips it too.
            if (early.v != null && m.Access != "creator") {
                EaPanel.Visibility = Visibility.Visible;
                EaTitle.Text = T.S("Nieuw in early access: " + early.p.Title + " v" + early.v.Version, "New in early access: " + early.p.Title + " v" + early.v.Version);
                // The text joins an optional "now for" tier with either the free-from date or a
                // not-yet line. For example, an empty OutFor and a null OpensText leave only "Not
                // for your tier yet."
                EaText.Text = (string.IsNullOrEmpty(early.v.OutFor) ? "" : T.S("Nu voor " + early.v.OutFor + ". ", "Now for " + early.v.OutFor + ". ")) + (early.v.OpensText != null ? T.S("Voor jou gratis vanaf " + early.v.OpensText + ".", "Free for you from " + early.v.OpensText + ".") : T.S("Nog niet voor jouw tier.", "Not for your tier yet."));
                // The tier is matched by title against OutFor, ignoring case. The button names the
                // tier and its price only when it costs more than zero cents, and falls back to a
                // plain Patreon label otherwise.
                var t = catalog.Tiers.FirstOrDefault(t => string.Equals(t.Title, early.v.OutFor, StringComparison.OrdinalIgnoreCase));
                EaBtn.Content = t is { Cents: > 0 } ? T.S("Nu al spelen met " + t.Title + " · " + t.Price, "Play now with " + t.Title + " · " + t.Price) : T.S("Nu al via Patreon", "Now via Patreon");
            }
        }
    }

    // ZENDETIA's test builds, each with the mods it contains. Only for members.
    void RenderTests() {
        TestList.Children.Clear();
        // Non-members get an empty list, so the panel hides and the loop draws nothing.
        var tests = catalog?.Member != null ? catalog.Tests : new List<TestBuild>();
        TestPanel.Visibility = tests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Without an environment, on stays null and every listed part shows as not installed.
        var on = env != null ? Setup.Enabled(env) : null;
        foreach (var t in tests) {
            // Only cards after the first get the 12-pixel gap above them.
            var card = new StackPanel { Margin = new Thickness(0, TestList.Children.Count > 0 ? 12 : 0, 0, 0) };
            card.Children.Add(Pill("", T.S("Testbuild", "Test build"), TestText, false, 6, 153));
            card.Children.Add(new TextBlock { Text = t.Title, FontWeight = FontWeights.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            // The description, one line each, with "-" and "*" lines as bullets.
            var about = string.Join("\n", (t.About ?? "").Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0).Select(l => l.StartsWith("-") || l.StartsWith("*") ? "• " + l.TrimStart('-', '*').Trim() : l));
            var contents = catalog.Contents(t);
            // The cleaned description goes through ReadMore, whose link opens the full test
            // through ShowTest. For example, the lines "  - fast start", "" and "* tweaks" arrive
            // here as "• fast start" and "• tweaks".
            if (about.Length > 0) card.Children.Add(ReadMore(about, (Brush)FindResource("Soft"), () => ShowTest(t)));
            if (contents.Count > 0) {
                card.Children.Add(new TextBlock { Text = T.S("Hierin", "In it"), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, 8, 0, 2) });
                foreach (var (p, v) in contents) {
                    // A part counts as present only when its version has a file and Launcher.InFmm
                    // finds that file for the enabled set. Present parts get a tick and the soft
                    // brush; the others get a bullet, the muted brush and a not-installed note.
                    var have = on != null && v.File != null && Launcher.InFmm(v.File, env, on);
                    // The group title is taken from the group with the part's Group id; when there
                    // is none, the line starts with the part title.
                    var group = catalog.Groups.FirstOrDefault(g => g.Id == p.Group)?.Title;
                    card.Children.Add(new TextBlock { Text = (have ? "✓  " : "•  ") + (string.IsNullOrEmpty(group) ? "" : group + " · ") + p.Title + " v" + v.Version + (have ? "" : T.S("  (nog niet geïnstalleerd)", "  (not installed yet)")), FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = have ? (Brush)FindResource("Soft") : Muted });
                }
            }
            // Tests without an id get no stop link.
            if (!string.IsNullOrEmpty(t.Id)) {
                var stop = new TextBlock { Text = T.S("Stoppen met deze test", "Stop with this test"), Foreground = TestText, FontWeight = FontWeights.SemiBold, FontSize = 13, Cursor = Cursors.Hand, Margin = new Thickness(0, 8, 0, 0) };
                // RunNotify runs launcher.StopTest, passing an empty string as its second
                // argument.
                stop.MouseLeftButtonUp += (_, _) => RunNotify(() => launcher.StopTest(t.Id), "");
                card.Children.Add(stop);
            }
            TestList.Children.Add(card);
        }
    }

    // A long text is cut off after whole lines and gets a "Lees meer" link that runs `more`.
    UIElement ReadMore(string text, Brush foreground, Action more) {
        var lines = text.Split('\n');
        int show = 0, chars = 0;
        while (show < lines.Length && (show == 0 || chars + lines[show].Length <= ReadMoreChars)) chars += lines[show++].Length;
        var body = new TextBlock { Foreground = foreground, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // When every line fits, the full text is returned alone, with no link.
        if (show >= lines.Length) { body.Text = text; return body; }
        body.Text = string.Join("\n", lines.Take(show)) + " …";
        var link = new TextBlock { Text = T.S("Lees meer", "Read more"), Foreground = TestText, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 0) };
        // Marking the click handled stops the routed event from reaching handlers on parent
        // elements.
        link.MouseLeftButtonUp += (_, e) => { more(); e.Handled = true; };
        return new StackPanel { Children = { body, link } };
    }

    /// <summary>
    /// Motion follows the system's client-area animation setting. When BRINEMEX_SCREENSHOT is set,
    /// motion stays on only if BRINEMEX_SCREENSHOT_VIEW begins with "anim" or "fps". The property
    /// is read afresh on each use.
    /// </summary>
    static bool Motion => SystemParameters.ClientAreaAnimation && (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT") == null
        || (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "").StartsWith("anim")
        || (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "").StartsWith("fps"));

    // Entrance: fade (plus a little lift), once, the first time an element is drawn. Cached as a
    // bitmap so the fade is one opacity change per frame. Off when the system animations are off.
    static void FadeIn(UIElement el, double x = 0, double y = 18, double delay = 0, double seconds = 0.7, bool cache = true) {
        if (!Motion) return;
        var t = new TranslateTransform(x, y);
        el.RenderTransform = t;
        el.Opacity = 0.01;
        // Composite the element as one bitmap so the fade is one opacity change a frame; callers
        // can leave that out and fade plainly.
        if (cache) el.CacheMode = new BitmapCache { RenderAtScale = VisualTreeHelper.GetDpi(el).DpiScaleX, SnapsToDevicePixels = true };
        // Delay and length are both scaled by Pace. Before BeginTime the element holds the 0.01
        // opacity set above, so it stays all but invisible during the delay.
        var begin = TimeSpan.FromSeconds(delay * Pace);
        var d = TimeSpan.FromSeconds(seconds * Pace);
        var fade = new DoubleAnimation(0.01, 1, d) { BeginTime = begin, EasingFunction = Out };
        // Let the bitmap go once the fade has ended.
        fade.Completed += (_, _) => el.CacheMode = null;
        el.BeginAnimation(UIElement.OpacityProperty, fade);
        // Only axes with a non-zero offset are animated; a zero axis keeps no motion at all.
        if (x != 0) t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, 0, d) { BeginTime = begin, EasingFunction = Out });
        if (y != 0) t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, 0, d) { BeginTime = begin, EasingFunction = Out });
    }

    // A small grow from 97% to full size around the element's centre.
    static void Grow(FrameworkElement el) {
        if (!Motion) return;
        // The element's RenderTransform is replaced by this scale, so a transform set earlier,
        // such as FadeIn's translate, no longer applies.
        var s = new ScaleTransform(0.97, 0.97);
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = s;
        var d = TimeSpan.FromSeconds(0.24);
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, d) { EasingFunction = Out });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, d) { EasingFunction = Out });
    }

    // Eases a picture's scale to `to`, when it has a scale transform to animate.
    static void Zoom(Image img, double to) {
        // The animation has no start value, so it runs from the current scale and a second call
        // mid-way carries on smoothly. Images without a ScaleTransform are left alone.
        if (!Motion || img.RenderTransform is not ScaleTransform s) return;
        var d = TimeSpan.FromSeconds(0.36);
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(to, d) { EasingFunction = Out });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(to, d) { EasingFunction = Out });
    }

    // An orange brush that fades in shortly after it is used.
    static Brush FadingOrange() {
        // Without motion the brush is fully opaque at once; with motion it starts invisible and
        // fades in over 0.24 s after a 0.12 s wait.
        var orange = new SolidColorBrush(Color.FromRgb(255, 122, 26)) { Opacity = Motion ? 0 : 1 };
        if (Motion) orange.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.24)) { BeginTime = TimeSpan.FromSeconds(0.12) });
        return orange;
    }

    void SlideColumns(double[] from, double[] to, int first = 0) {
        // Eases the group columns' star widths from one set to the other, a step each frame.
        var clock = Stopwatch.StartNew();
        // The handler is kept in columnTick so StopColumns can detach it from the per-frame
        // Rendering event.
        columnTick = (_, _) => {
            // k is the eased progress over 0.36 s, clamped at 1. For example, a column going from
            // 1 to 3 stars has width 1 + 2k and lands on exactly 3 at the end.
            var k = InOut.Ease(Math.Min(1, clock.Elapsed.TotalSeconds / 0.36));
            // first shifts the range of columns; columns past the grid's count are skipped, and to
            // needs at least as many entries as from.
            for (var i = 0; i < from.Length && first + i < GroupTiles.ColumnDefinitions.Count; i++)
                GroupTiles.ColumnDefinitions[first + i].Width = new GridLength(from[i] + (to[i] - from[i]) * k, GridUnitType.Star);
            // The slide detaches itself once progress reaches 1.
            if (k >= 1) StopColumns();
        };
        CompositionTarget.Rendering += columnTick;
    }

    void StopColumns() {
        // With no slide running, the Rendering event is left untouched.
        if (columnTick != null) CompositionTarget.Rendering -= columnTick;
        columnTick = null;
    }

    // The toggle gives the feedback while it is happening: the knob glides across first, then
    // the view is drawn again.
    async Task AfterSwitch(CheckBox sw) {
        // With motion, the knob glides for 108 ms and the redraw waits 132 ms, so Render runs
        // after the glide has ended. Without motion it redraws at once.
        if (Motion) {
            Glide(sw);
            await Task.Delay(132);
        }
        Render();
    }

    // The knob slides and the state colour fades; both let go at the end so the template's
    // triggers take over again.
    static void Glide(CheckBox sw) {
        var on = sw.IsChecked == true;
        // The template must contain elements named "knob" and "on"; if either is missing, nothing
        // is animated.
        if (sw.Template?.FindName("knob", sw) is not FrameworkElement knob || sw.Template.FindName("on", sw) is not UIElement colour) return;
        var d = TimeSpan.FromSeconds(0.108);
        // Checking moves the knob's left margin from 3 to 21, and unchecking moves it from 21 to
        // 3. FillBehavior.Stop drops both animated values at the end.
        knob.BeginAnimation(FrameworkElement.MarginProperty,
            new ThicknessAnimation(new Thickness(on ? 3 : 21, 0, 0, 0), new Thickness(on ? 21 : 3, 0, 0, 0), d) { FillBehavior = FillBehavior.Stop, EasingFunction = InOut });
        colour.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(on ? 0 : 1, on ? 1 : 0, d) { FillBehavior = FillBehavior.Stop });
    }

    // --- Pictures, ZENDETIA's art --------------------------------------------------------------------

    // ZENDETIA's own pictures, packed, and the mod's art from the site, cached by the post id in the
    // name.
    static event Action PicturesArrived;

    // Nothing is decoded at full resolution: jpegs at 900 px wide, and at most the given height.
    // Results are kept, failures too.
    static ImageSource Picture(string file, int height = 0) {
        // An empty name returns null and is not cached.
        if (string.IsNullOrEmpty(file)) return null;
        // The height is part of the key, so one file asked for at two heights is cached twice.
        var key = height > 0 ? file + "@" + height : file;
        // Cached nulls are returned too, so a failed picture is not loaded again.
        if (pictures.TryGetValue(key, out var p)) return p;
        var m = ArtUrl.Match(file);
        Uri uri;
        BitmapImage Load(int width, int high) {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = uri;
            // OnLoad reads the whole image at EndInit, and that lets it be frozen and shared.
            img.CacheOption = BitmapCacheOption.OnLoad;
            if (width > 0) img.DecodePixelWidth = width;
            if (high > 0) img.DecodePixelHeight = high;
            img.EndInit();
            img.Freeze();
            return img;
        }
        if (m.Success) {
            // Names that match ArtUrl are looked up in AppData's art folder, under the first
            // captured group in lower case.
            var local = Path.Combine(Backend.AppData, "art", m.Groups[1].Value.ToLowerInvariant());
            // A missing file starts a background fetch and returns null without caching it, so a
            // call after PicturesArrived loads it from disk.
            if (!File.Exists(local)) { Fetch(file, local); return null; }
            uri = new Uri(local);
        } else {
            // Other names containing ":", "/" or "\" are refused and cached as null; the rest load
            // from the packed Assets/Zendetia folder.
            if (file.Contains(":") || file.Contains("/") || file.Contains("\\")) { pictures[key] = null; return null; }
            uri = new Uri("pack://application:,,,/Assets/Zendetia/" + file);
        }
        ImageSource result = null;
        try {
            var img = Load(file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? 0 : 900, 0);
            // PNGs decode at full size and everything else at 900 pixels wide. If the result is
            // taller than the requested height, it is decoded again at that height alone, which
            // keeps the aspect ratio.
            result = height > 0 && img.PixelHeight > height ? Load(0, height) : img;
        } catch { }
        // A decode that throws leaves null cached for this key.
        pictures[key] = result;
        return result;
    }

    // ZENDETIA's logos keep their proportions wherever they stand (card header, mod pill, splash):
    // height is the hard limit.
    static Image Logo(string file, double height) {
        // The source is decoded at most 256 pixels high; height sets only the displayed size.
        var logo = new Image { Source = Picture(file, 256), Height = height, HorizontalAlignment = HorizontalAlignment.Left };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        return logo;
    }

    // Each url is fetched once, checked as an image and against the hash in the name. Every
    // failure is silent (the image stays missing).
    static async void Fetch(string url, string local) {
        // The fetching set lets each url through once per run; a download that fails takes its url
        // out again, so a later call tries it again.
        if (!fetching.Add(url)) return;
        try {
            var data = await artHttp.GetByteArrayAsync(url);
            // Only images are written to the cache.
            var isImage = url.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? data.Length > 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71
                : data.Length > 3 && data[0] == 255 && data[1] == 216;
            using var sha256 = SHA256.Create();
            var got = BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            // Nothing is written unless the bytes start like the expected image type and their
            // hash, as lower-case hex, begins with the local file name without its extension.
            if (!isImage || !got.StartsWith(Path.GetFileNameWithoutExtension(local))) return;
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // The data goes to a ".part" file first; if the target already exists by then, the
            // temporary file is deleted and the existing one stays.
            var tmp = local + ".part";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(local)) File.Delete(tmp); else File.Move(tmp, local);
            // Listeners are told after every successful download, so they can ask Picture for the
            // file again.
            PicturesArrived?.Invoke();
        } catch { fetching.Remove(url); }
    }

    // The group picture and its logo, per group: the install file's own, else the packed defaults.
    static (string, string) GroupArt(PartGroup g) => g.Id switch {
        "brinemex" => (g.Raw?["image"] as string ?? "brinemex.jpg", g.Raw?["logo"] as string ?? "brinemex_logo.png"),
        "cpl" => (g.Raw?["image"] as string, g.Raw?["logo"] as string ?? "cpl_logo.png"),
        "stadions" => (g.Raw?["image"] as string ?? "stadions.jpg", g.Raw?["logo"] as string),
        "sfeer" => (g.Raw?["image"] as string ?? "sfeer.jpg", g.Raw?["logo"] as string),
        _ => (g.Raw?["image"] as string, g.Raw?["logo"] as string),
    };

    // An icon glyph from the Segoe MDL2 Assets font.
    static TextBlock Glyphs(string glyph, double size, Brush color) => new() { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size, Foreground = color, VerticalAlignment = VerticalAlignment.Center };

    // A small upper-case label: filled, or outlined when there is no fill.
    static Border Label(string text, Brush fill = null) => new() {
        Child = new TextBlock { Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = fill != null ? Dark : Text },
        Background = fill ?? Brushes.Transparent, CornerRadius = new CornerRadius(4), Padding = new Thickness(8, fill != null ? 4d : 3, 8, fill != null ? 4d : 3),
        BorderBrush = fill != null ? null : new SolidColorBrush(Color.FromArgb(102, 238, 240, 242)), BorderThickness = new Thickness(fill == null ? 1 : 0),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };
}
