/*
 * Runs the window's startup and then an optional scripted capture mode. Startup clears leftovers,
 * starts analytics, routes remote verbs through the UI dispatcher, reads the launcher environment
 * and starts a background vanilla restore or cache warmup for the game folder, then runs Startup
 * and AfterStartup under Busy with fade-ins between them. If BRINEMEX_SCREENSHOT holds a path,
 * BRINEMEX_SCREENSHOT_VIEW then drives the UI into a chosen view before writing a screenshot,
 * frame-timing log or timed animation frames. A leading "max" maximizes the window, and the rest
 * of the view string is parsed as usual.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        // ---------------------------------------------------------------------------
        // Startup: clean up, remote verbs, game folder, then the optional screenshot mode.
        // ---------------------------------------------------------------------------

        async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Launcher.CleanUp();
            analytics.Start();
            // Remote verbs run on the UI thread, same as a person clicking.
            Remote.Serve((verb, items) => Dispatcher.InvokeAsync(() => RemoteCommand(verb, items)).Task.Unwrap());
            // env may be null, and the null-conditional then leaves gDir null so all mod work is
            // skipped.
            env = launcher.Env();
            var gDir = env?.GameDir;
            if (!string.IsNullOrEmpty(gDir))
            {
                // Neither task is awaited, so startup continues while the restore or warmup runs
                // on the thread pool.
                if (BrinemexOptions.ModDisabled && ModExecutor.IsGameModded(gDir))
                    Task.Run(() => ModExecutor.RestoreVanillaGame(gDir, null));
                else
                    Task.Run(() => ModExecutor.WarmupCache(gDir));
            }
            // Awaiting an empty Background-priority item yields until queued layout and render
            // work has run, so the window can paint before Startup begins.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            await Busy(Startup);
            FadeIn(HeroText, 0, 18, 0.05, 0.7, true);
            FadeIn(ActionCard, 0, 18, 0.2, 0.7, true);
            // If the window was closed while Startup ran, AfterStartup is skipped.
            if (!closed) await Busy(AfterStartup);

            // Screenshot mode for testing: the view is picked by environment variables.
            var path = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT");
            // Without a screenshot path, normal startup ends here.
            if (string.IsNullOrEmpty(path)) return;
            var view = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "";
            if (view.StartsWith("max"))
            {
                WindowState = WindowState.Maximized;
                // For "max+group:x", Substring(3) gives "+group:x" and TrimStart leaves "group:x",
                // while a bare "max" becomes empty.
                view = view.Substring(3).TrimStart('+');
                await Task.Delay(600);
            }
            if (view.StartsWith("group:"))
            {
                group = view.Substring(6);
                Render();
            }
            if (view.StartsWith("part:"))
            {
                // With no catalog or no matching id, openPart is null and group keeps its previous
                // value.
                openPart = catalog?.Parts.FirstOrDefault(p => p.Id == view.Substring(5));
                group = openPart?.Group ?? group;
                Render();
            }
            if (view.StartsWith("fps:"))
            {
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                // The tiles' top is converted to content coordinates and scaled by pageScale, less
                // a 20 px margin; for example, Y 400 at scale 1.5 scrolls to 580.
                Point pos = GroupTiles.TranslatePoint(new Point(0, 0), Scroll.Content as UIElement);
                Scroll.ScrollToVerticalOffset(pos.Y * pageScale - 20);
                await Task.Delay(1500);
                var fps = new List<string>();
                // The WPF render tier is stored in the high word of Tier, so shifting by 16 gives
                // the tier number.
                fps.Add("render tier " + (RenderCapability.Tier >> 16));
                foreach (var g in view.Substring(4).Split(','))
                {
                    var times = new List<double>();
                    // Each Rendering event adds its timestamp, and differences between consecutive
                    // stamps become the frame gaps.
                    EventHandler hook = (s2, e2) => times.Add(((RenderingEventArgs)e2).RenderingTime.TotalMilliseconds);
                    CompositionTarget.Rendering += hook;
                    var swR = Stopwatch.StartNew();
                    if (g.StartsWith("part="))
                        openPart = catalog?.Parts.FirstOrDefault(p => p.Id == g.Substring(5));
                    else { group = g; openPart = null; }
                    RenderGroups();
                    long renderMs = swR.ElapsedMilliseconds;
                    await Task.Delay(1000);
                    CompositionTarget.Rendering -= hook;
                    // Zero or negative gaps from repeated stamps are dropped; for example, stamps
                    // 0, 16, 16, 33 give gaps 16 and 17.
                    var ds = times.Zip(times.Skip(1), (a, b) => b - a).Where(x => x > 0).ToList();
                    // With gaps 16 and 17, the line reports 3 frames and fps 1000*2/33, about 61.
                    fps.Add(string.Format("{0}: Render() {1} ms; {2} frames in {3:0} ms", g, renderMs, ds.Count + 1,
                                times.Count > 1 ? times.Last() - times.First() : 0)
                        + (ds.Count > 0
                            ? string.Format("; fps {0:0}; frame avg {1:0.0} ms, max {2:0} ms; over 25 ms: {3}",
                                1000 * ds.Count / ds.Sum(), ds.Average(), ds.Max(), ds.Count(x => x > 25))
                            : "")
                        + "; first gaps " + string.Join(" ", ds.Take(12).Select(x => x.ToString("0"))));
                    await Task.Delay(300);
                }
                // The timing report goes beside the screenshot path, and the window closes without
                // taking a screenshot.
                File.WriteAllLines(path + ".fps.txt", fps);
                Close();
                return;
            }
            if (view.StartsWith("anim:"))
            {
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                Point pos = GroupTiles.TranslatePoint(new Point(0, 0), Scroll.Content as UIElement);
                Scroll.ScrollToVerticalOffset(pos.Y * pageScale - 20);
                await Task.Delay(1500);
                var what = view.Substring(5);
                if (what.StartsWith("group:"))
                    group = what.Substring(6);
                if (what.StartsWith("part:"))
                    openPart = catalog?.Parts.FirstOrDefault(p => p.Id == what.Substring(5));
                Render();
                var sw = Stopwatch.StartNew();
                // Frames are captured at 120, 300, 550 and 1300 ms after Render, polling every 10
                // ms, and each file name gets its millisecond mark before ".png".
                foreach (var ms in new[] { 120, 300, 550, 1300 })
                {
                    while (sw.ElapsedMilliseconds < ms)
                        await Task.Delay(10);
                    await Screenshot(path.Replace(".png", $"_{ms}.png"));
                }
                Close();
                return;
            }
            if (view.StartsWith("work:"))
            {
                var workPart = catalog?.Parts.FirstOrDefault(p => p.Id == view.Substring(5));
                group = workPart?.Group ?? group;
                Render();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                Point pos = GroupTiles.TranslatePoint(new Point(0, 0), Scroll.Content as UIElement);
                Scroll.ScrollToVerticalOffset(pos.Y * pageScale - 20);
                // A download is only shown, not started: the part's card and progress display are
                // set to Downloading at 42% with a bilingual size label.
                if (workPart != null && partButtons.TryGetValue(workPart.Id, out var card))
                {
                    Look(card, Downloading, false);
                    ShowWork(Downloading, 0.42,
                        T.S("48 MB van 114 MB", "48 MB of 114 MB"), false);
                }
            }
            // Group and part views scroll to the tiles only after layout has run at Loaded
            // priority.
            if (view.StartsWith("group:") || view.StartsWith("part:"))
            {
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                var pg = GroupTiles.TranslatePoint(new Point(0, 0), Scroll.Content as UIElement);
                Scroll.ScrollToVerticalOffset(pg.Y * pageScale - 20);
            }
            if (view == "bottom") Scroll.ScrollToEnd();
            if (view == "mods" || view == "mods-bottom" || view == "mods-compact")
            {
                if (view == "mods-compact") CompactOrder(true, false);
                ShowMods(true);
                // The clash task is awaited so the mods list is complete before the capture.
                if (clashTask != null) await clashTask;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                if (view == "mods-bottom") ModsScroll.ScrollToEnd();
            }
            if (view == "settings" || view == "settings-bottom" || view.StartsWith("code:"))
            {
                ShowSettings(true);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                // Both "settings-bottom" and "code:" views scroll the settings page to its end.
                if (view != "settings") SettingsScroll.ScrollToEnd();
                if (view.StartsWith("code:"))
                    try { await ShowCodePreview(view.Substring(5)); } catch (Exception ex) { File.WriteAllText(path + ".error.txt", ex.ToString()); }
            }
            // Every view that did not return earlier finishes with a single screenshot at the
            // given path.
            await Screenshot(path);
        }
    }
}
