/*
 * Runs the window's startup once its source is ready, and doubles as a driver for automated
 * screenshots and frame-rate checks chosen by BRINEMEX_* environment variables. A saves-only
 * screenshot run returns before any startup work. Otherwise it cleans up, starts analytics, serves
 * remote commands on the UI thread, checks or cleans mods in the game folder and lists installed
 * mods in the background. It then runs Startup and AfterStartup through Busy. If a screenshot path
 * is set, it opens the view named in BRINEMEX_SCREENSHOT_VIEW. It then either writes timing or
 * animation output and closes, or takes a single screenshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        async void OnSourceReady(object sender, EventArgs e)
        {
            // Yielding makes the event handler return to its caller first, so the rest runs as a
            // later dispatcher continuation.
            await Task.Yield();
            // The saves screenshot path skips cleanup, the remote server and mod checks entirely,
            // and closes the window once AskSaves returns.
            if (Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") == "saves" && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT")))
            {
                var want = IxdeTor.SaveLimits.Current();
                // Discovery runs on the thread pool so the UI thread stays responsive while it
                // scans.
                var found = await Task.Run(() => IxdeTor.SaveLimits.Mismatched(want, (l, t) => { }));
                saveShot = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT");
                AskSaves(found, want); Close();
                return;
            }
            Launcher.CleanUp();
            analytics.Start();
            // Each remote command is marshalled onto the UI thread, and Unwrap turns the nested
            // task into one that completes with RemoteCommand's own result rather than when it was
            // merely scheduled.
            IxdeTor.Remote.Serve((verb, items) => Dispatcher.InvokeAsync(() => RemoteCommand(verb, items)).Task.Unwrap());
            env = launcher.Env();
            // If env is null or has no game directory, both mod checks are skipped.
            string gDir = env?.GameDir;
            if (!string.IsNullOrEmpty(gDir))
            {
                // These tasks are not awaited, so startup carries on while the game folder is
                // cleaned (mods disabled and folder modded) or reassessed.
                if (BrinemexOptions.ModDisabled && IxdeTor.ModExecutor.IsGameModded(gDir)) Task.Run(() => IxdeTor.ModExecutor.RestoreVanillaGame(gDir, LogFile.Write));
                else Task.Run(() => IxdeTor.ModExecutor.WarmupCache(gDir));
            }
            // The local copy pins the closure to the env value at this moment, even if the field
            // is reassigned later.
            var warmEnv = env;
            modsListed = Task.Run(() => WarmOwnMods(warmEnv));
            // The own mods are warm once the listing is done.
            ownModsWarm = modsListed;
            // Awaiting an empty delegate at Background priority lets pending layout and rendering
            // finish first, so the window paints before Startup runs.
            await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Background);
            await Busy(Startup);
            FadeIn(HeroText);
            FadeIn(ActionCard, 0, 18, 0.2);
            // The result of the "local" command over the local paths is written out as JSON,
            // unless the window closed during startup.
            if (!closed && Launcher.LocalPaths.Count > 0)
                Remote.Output(Json.Write(await RemoteCommand("local", Launcher.LocalPaths)), Launcher.LocalOut);
            if (!closed) await Busy(AfterStartup);
            string shot = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT");
            if (!string.IsNullOrEmpty(shot))
            {
                string view = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "";
                // A "max" prefix maximises the window and strips itself plus a following '+', so
                // "max+group:x" becomes "group:x". The 600 ms wait lets the resize settle.
                if (view.StartsWith("max")) { WindowState = System.Windows.WindowState.Maximized; view = view.Substring(3).TrimStart('+'); await Task.Delay(600); }
                if (view.StartsWith("group:")) { group = view.Substring(6); RenderGroups(); }
                // If no part has that id, the group is left as it was.
                if (view.StartsWith("part:")) { openPart = catalog?.Parts.FirstOrDefault(p => p.Id == view.Substring(5)); group = openPart?.Group ?? group; RenderGroups(); }
                if (view.StartsWith("comp:")) { openComp = view.Substring(5); group = TileOf(openComp); shownGroup = group; RenderGroups(); }
                // When no part matches the stadium id, TileOf receives null.
                if (view.StartsWith("stad:")) { openStadium = view.Substring(5); group = TileOf(catalog?.Parts.FirstOrDefault(p => p.Id == openStadium)?.Group); shownGroup = group; RenderGroups(); }
                if (view.StartsWith("fps:"))
                {
                    // Waiting at Loaded priority ensures layout has run, so the TranslatePoint
                    // below returns real positions.
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    var fp = GroupTiles.TranslatePoint(new Point(0, 0), (UIElement)Scroll.Content);
                    // Scrolls so the tiles sit 20 px below the top, with the layout offset scaled
                    // by pageScale; Y = 400 at scale 1.25 gives an offset of 480.
                    Scroll.ScrollToVerticalOffset(fp.Y * pageScale - 20);
                    await Task.Delay(1500);
                    // Per screen: the Render() cost, and how busy the first frames after it are.
                    var lines = new List<string> { "render tier " + (RenderCapability.Tier >> 16) };
                    // Each comma-separated entry is either "part=<id>", which opens that part, or
                    // a group name, which also closes any open part.
                    foreach (var g in view.Substring(4).Split(','))
                    {
                        var times = new List<double>();
                        EventHandler tick = (_, __) => times.Add(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
                        CompositionTarget.Rendering += tick;
                        var rsw = Stopwatch.StartNew();
                        if (g.StartsWith("part=")) openPart = catalog?.Parts.FirstOrDefault(p => p.Id == g.Substring(5));
                        else { group = g; openPart = null; }
                        RenderGroups();
                        // This time covers only the synchronous RenderGroups call, not the frames
                        // drawn afterwards.
                        long ms = rsw.ElapsedMilliseconds;
                        await Task.Delay(1000);
                        CompositionTarget.Rendering -= tick;
                        // Gaps between consecutive frame timestamps, keeping only positive ones.
                        // Timestamps 0, 16, 33 and 50 give gaps 16, 17 and 17.
                        var times2 = System.Linq.Enumerable.ToList(times.Zip(times.Skip(1), (a, b) => b - a).Where(x => x > 0));
                        // With those gaps the line reports 4 frames in 50 ms and fps 1000 × 3 / 50
                        // = 60.
                        lines.Add($"{g}: Render() {ms} ms; {times2.Count + 1} frames in {(times.Count > 1 ? times.Last() - times.First() : 0):0} ms"
                            + (times2.Count > 0 ? $"; fps {1000 * times2.Count / times2.Sum():0}; frame avg {times2.Average():0.0} ms, max {times2.Max():0} ms; over 25 ms: {times2.Count(x => x > 25)}" : "")
                            + "; first gaps " + string.Join(" ", times2.Take(12).Select(x => x.ToString("0"))));
                        // The pause separates one screen's measurement from the next.
                        await Task.Delay(300);
                    }
                    // Timings go to the screenshot path plus ".fps.txt", and the window closes
                    // without taking a screenshot.
                    File.WriteAllLines(shot + ".fps.txt", lines);
                    Close(); return;
                }
                if (view.StartsWith("anim:"))
                {
                    string what = view.Substring(5);
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    var ap = GroupTiles.TranslatePoint(new Point(0, 0), (UIElement)Scroll.Content);
                    Scroll.ScrollToVerticalOffset(ap.Y * pageScale - 20);
                    await Task.Delay(1500);
                    if (what.StartsWith("group:")) group = what.Substring(6);
                    if (what.StartsWith("part:")) openPart = catalog?.Parts.FirstOrDefault(p => p.Id == what.Substring(5));
                    RenderGroups();
                    var aw = Stopwatch.StartNew();
                    // Shots are taken 120, 300, 550 and 1300 ms after RenderGroups, polling in 10
                    // ms steps. "a.png" yields "a_120.png" and so on.
                    foreach (var at in new[] { 120, 300, 550, 1300 })
                    {
                        while (aw.ElapsedMilliseconds < at) await Task.Delay(10);
                        await Screenshot(shot.Replace(".png", $"_{at}.png"));
                    }
                    Close(); return;
                }
                // Shows the part's button in the downloading state with a fixed sample progress,
                // but only if both the part and its button exist. No return follows, so later
                // checks and the final screenshot still run.
                if (view.StartsWith("work:"))
                {
                    var wp = catalog?.Parts.FirstOrDefault(x => x.Id == view.Substring(5));
                    group = wp?.Group ?? group;
                    RenderGroups();
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    var gp = GroupTiles.TranslatePoint(new Point(0, 0), (UIElement)Scroll.Content);
                    Scroll.ScrollToVerticalOffset(gp.Y * pageScale - 20);
                    Button wb;
                    if (wp != null && partButtons.TryGetValue(wp.Id, out wb))
                    {
                        Look(wb, Downloading);
                        ShowWork(Downloading, 0.42, T.S("48 MB van 114 MB", "48 MB of 114 MB"), false);
                    }
                }
                if (view.StartsWith("group:") || view.StartsWith("part:") || view.StartsWith("comp:") || view.StartsWith("stad:"))
                {
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    // Competition and stadium views scroll to the group panel instead of the
                    // tiles.
                    UIElement tt = view.StartsWith("comp:") || view.StartsWith("stad:") ? (UIElement)GroupPanel : GroupTiles;
                    var tp = tt.TranslatePoint(new Point(0, 0), (UIElement)Scroll.Content);
                    Scroll.ScrollToVerticalOffset(tp.Y * pageScale - 20);
                }
                var modsOpen = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_OPEN") ?? "";
                // Group names are trimmed and empty entries are dropped.
                foreach (var o in modsOpen.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) openGroups.Add(o.Trim());
                if (openGroups.Count > 0) RenderOwnMods();
                if (view == "bottom") { await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded); Scroll.ScrollToEnd(); }
                if (view == "mods" || view == "mods-bottom" || view == "mods-compact" || view == "mods-import")
                {
                    if (view == "mods-compact") CompactOrder(true, false);
                    ShowMods(true);
                    // Waits for a pending clash check so its result appears in the screenshot.
                    if (clashTask != null) await clashTask;
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    if (view == "mods-bottom" || view == "mods-import") ModsScroll.ScrollToEnd();
                    if (view == "mods-import")
                    {
                        // Feeds the reporter a fixed sample import, so the progress display is
                        // present for the shot.
                        ImportReporter()(1, 1, "Example Career Overhaul x Sample Pack.fifamod", 1479540736L, 3361734656L);
                        await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                        ModsScroll.ScrollToEnd();
                        await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
                if (view == "settings" || view == "settings-bottom" || view.StartsWith("code:"))
                {
                    ShowSettings(true);
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    if (view != "settings") SettingsScroll.ScrollToEnd();
                    // A failing preview is logged to ".error.txt" rather than aborting, and the
                    // screenshot is still taken.
                    if (view.StartsWith("code:")) try { await ShowCodePreview(view.Substring(5)); } catch (Exception ex) { File.WriteAllText(shot + ".error.txt", ex.ToString()); }
                }
                if (view.StartsWith("test:") || view.StartsWith("leave:"))
                {
                    // The id is everything after the first colon, for both the "test:" and
                    // "leave:" prefixes.
                    var id = view.Substring(view.IndexOf(':') + 1);
                    var build = catalog?.Tests.FirstOrDefault(x => x.Id == id);
                    // A missing test is recorded as an error, and the screenshot still follows.
                    if (build == null) File.WriteAllText(shot + ".error.txt", "no test " + id + " in the catalogue");
                    else if (view.StartsWith("leave:"))
                    {
                        await LeaveTest(id);
                        File.WriteAllText(shot + ".note.txt", codeNote ?? "");
                    }
                    else
                    {
                        var cp = new CodePreview { Joined = true, TestId = build.Id, Title = build.Title, AboutNl = build.AboutNl, AboutEn = build.AboutEn };
                        // Each content row pairs its group's title (empty if the group is unknown)
                        // with the part's title and the version.
                        foreach (var pair in catalog.Contents(build)) cp.Contents.Add((catalog.Groups.FirstOrDefault(g => g.Id == pair.Item1.Group)?.Title ?? "", pair.Item1.Title, pair.Item2.Version));
                        ShowTestOverlay(cp);
                    }
                    await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                // Every view that did not return earlier ends in this single screenshot. Unlike
                // the fps and anim runs, the window stays open.
                await Screenshot(shot);
            }
        }
    }
}
