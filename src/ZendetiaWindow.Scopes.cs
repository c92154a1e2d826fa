/*
 * Nested helper classes of the launcher window that keep the state that UI handlers and delegates
 * capture: mod-list rows and group moves, the mod-package picker with its disk-space check,
 * game-speed buttons, warmup and save-limit lookups, install progress, remote commands and context
 * menus. Most scope classes hold a reference to the window or to an owning scope, and their fields
 * must be set before their methods are wired to events. Group arrows call
 * Setup.MoveCustomModGrouped and then re-render. Package picks flow from list and checkbox
 * handlers into one shared Choice and back through UpdateNeed, which enables the OK button.
 * Install progress is scaled onto a 0–1000 progress bar.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Shared singleton of small predicates, projections and no-op methods that can be passed
        /// as delegates.
        /// </summary>
        private sealed class Lambdas
        {
            public static readonly Lambdas Instance = new Lambdas();

            /// <summary>
            /// True only for optional parts that offer at least one version.
            /// </summary>
            public bool IsOptionalWithVersions(Part x) { return x.Optional && x.Versions.Count > 0; }
            public Part Same(Part x) { return x; }
            public bool IsWanted(Part x) { return Catalog.Choices.Wanted(x); }
            public void NoAction() { }
            public void NoReaction() { }
            /// <summary>
            /// Note the order: Difference(3, 5) gives 2 and Difference(5, 3) gives -2.
            /// </summary>
            public double Difference(double a, double b) { return b - a; }
            public bool IsPositive(double x) { return x > 0; }
            public bool IsAbove25(double x) { return x > 25; }
            /// <summary>
            /// Rounds to a whole number, so 25.6 becomes "26".
            /// </summary>
            public string Whole(double x) { return x.ToString("0"); }
            public void NoStep() { }
            public void NoUpdate() { }
            public void NoRefresh() { }
            public void NoRender() { }
            public void NoToast() { }
            public void NoCleanup() { }
            public void NoCallback() { }
            public void NoFollowUp() { }
            public void NoFinish() { }
        }

        /// <summary>
        /// State for one group header row; members must not be empty, because the first member's
        /// name identifies the whole group to Setup.
        /// </summary>
        private sealed class GroupRowScope
        {
            public bool compact;
            public ZendetiaWindow window;
            public bool canUp;
            public List<(string name, string title, bool on, bool can)> members;
            public bool canDown;
            public string key;

            internal StackPanel GroupArrows()
            {
                StackPanel arrow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
                // Compact layout uses 28-pixel arrow buttons instead of 34.
                double size = compact ? 28 : 34;
                // Each arrow moves the whole group one step through its first member and then
                // re-renders the window; canUp and canDown disable the arrows at the ends of the
                // list.
                arrow.Children.Add(window.RowButton("\uE70E", T.S("De hele groep hoger in de lijst", "The whole group up in the list"), canUp, () => { Setup.MoveCustomModGrouped(window.env, members[0].name, -1, window.GroupKey, true); window.Render(); }, size));
                arrow.Children.Add(window.RowButton("\uE70D", T.S("De hele groep lager in de lijst: telt zwaarder", "The whole group down in the list: counts more"), canDown, () => { Setup.MoveCustomModGrouped(window.env, members[0].name, +1, window.GroupKey, true); window.Render(); }, size));
                return arrow;
            }

            internal void MoveGroupUp()
            {
                Setup.MoveCustomModGrouped(window.env, members[0].name, -1, window.GroupKey, true);
                window.Render();
            }

            internal void MoveGroupDown()
            {
                Setup.MoveCustomModGrouped(window.env, members[0].name, +1, window.GroupKey, true);
                window.Render();
            }

            internal void ToggleGroup(object s, MouseButtonEventArgs e)
            {
                // Remove returns false when the key was not open, so this single line toggles the
                // group: closed keys are added and open ones removed.
                if (!window.openGroups.Remove(key)) window.openGroups.Add(key);
                window.RenderModsPage();
            }
        }

        /// <summary>
        /// State shared while the mod page is built: shown lists the rows in display order, groupOf
        /// runs parallel to shown with each row's group key or null, groupSize counts rows per key,
        /// movable lists reorderable names, and units lists reorder units as "m:" or "g:" keys.
        /// </summary>
        private sealed class ModListScope
        {
            public HashSet<string> own;
            public Func<(string name, string title, bool on, bool can), bool> withZendetia;
            public ZendetiaWindow window;
            public List<(string name, string title, bool on, bool can)> shown;
            public List<string> groupOf;
            public Dictionary<string, int> groupSize;
            public List<string> movable;
            public List<string> units;
            public List<(string name, string title, bool on, bool can)> before;
            public List<string> zendetiaFiles;
            public uint gameCl;
            public bool brinemexOn;

            internal bool NotOwn(string n) { return !own.Contains(n); }
            internal bool WithoutZendetia((string name, string title, bool on, bool can) m) { return !withZendetia(m); }
            internal bool WithZendetiaNotLeague((string name, string title, bool on, bool can) m) { return withZendetia(m) && !LeagueMods.Is(m.name); }
            /// <summary>
            /// Only movable mods that are not tied to ZENDETIA get a group key; all others return null.
            /// </summary>
            internal string GroupKeyOf((string name, string title, bool on, bool can) m) { return m.can && !withZendetia(m) ? window.GroupKey(m.name, m.title) : null; }
            
            internal string ShownGroup(string name)
            {
                int i = shown.FindIndex(x => x.name == name);
                // A name counts as grouped only when it is shown, has a key and that key covers at
                // least two rows, so with groupSize["x"] == 1 a lone member is treated as a single
                // mod.
                return i < 0 || groupOf[i] == null || groupSize[groupOf[i]] < 2 ? null : groupOf[i];
            }

            internal string UnitKey(string name)
            {
                string g = ShownGroup(name);
                // The prefixes keep mod names and group keys apart in units, so a mod and a group
                // both called "Kits" become "m:Kits" and "g:Kits".
                return g == null ? "m:" + name : "g:" + g;
            }

            internal UIElement BuildRow(int i)
            {
                var m = shown[i];
                int mi = movable.IndexOf(m.name);
                bool canUp, canDown;
                // mk is the row's shown group, and it is looked up only for movable rows.
                string mk = mi >= 0 ? ShownGroup(m.name) : null;
                // Inside a group a row only swaps with neighbours in movable that share its group.
                // Otherwise it moves by whole units: index 0 cannot go up, the last index cannot
                // go down, and an unmovable row gets u = -1, so both flags are false.
                if (mk != null) { canUp = mi > 0 && ShownGroup(movable[mi - 1]) == mk; canDown = mi < movable.Count - 1 && ShownGroup(movable[mi + 1]) == mk; }
                else { int u = mi >= 0 ? units.IndexOf(UnitKey(m.name)) : -1; canUp = u > 0; canDown = u >= 0 && u < units.Count - 1; }
                string groupMark = m.can && !LeagueMods.Is(m.name) ? (ShownGroup(m.name) != null ? "out" : BrinemexOptions.Ungrouped(m.name) && window.StandsInFor(m.name) == null && ZendetiaWindow.NaturalGroup(m.name, m.title) != null ? "in" : null) : null;
                // Rows after the before list skip the numbers taken by the ZENDETIA files: with 3 rows
                // in before and 2 ZENDETIA files, i = 2 gives 3, while i = 3 gives 3 + 1 + 2 = 6.
                int beforeN = i < before.Count ? i + 1 : i + 1 + zendetiaFiles.Count;
                // Both layouts receive the same arguments; compactOrder picks the one-line form.
                return window.compactOrder
                    ? window.ModLine(m, beforeN, canUp, canDown, gameCl, brinemexOn, groupMark)
                    : (UIElement)window.ModRow(m, beforeN, canUp, canDown, gameCl, brinemexOn, groupMark);
            }

            internal (string name, string title, bool on, bool can) ShownAt(int j) { return shown[j]; }
        }

        /// <summary>
        /// Predicate over indices into list.groupOf that picks out rows whose key equals key.
        /// </summary>
        private sealed class GroupMatch
        {
            public string key;
            public ModListScope list;

            internal bool InGroup(int j) { return list.groupOf[j] == key; }
        }

        /// <summary>
        /// State of the package picker dialog. free is the free space in bytes on drive, where a
        /// negative value means unknown. picked is set only by Pick, so after the window closes the
        /// caller can tell a confirmed choice from a cancel.
        /// </summary>
        private sealed class PackageDialogScope
        {
            public ModPackage p;
            public ModPackages.Choice choice;
            public TextBlock need;
            public long free;
            public string drive;
            public Button ok;
            public bool picked;
            public Window w;

            internal void UpdateNeed()
            {
                long n = ModPackages.Needed(p, choice);
                int m = choice.Mods.Count;
                need.Text = T.S($"{m} mod(s) gekozen", $"{m} mod(s) picked") + (p.IsArchive ? T.S(" · uitpakken: " + ZendetiaWindow.PkgSize(n), " · to unpack: " + ZendetiaWindow.PkgSize(n)) + (free >= 0 ? T.S(" · vrij op " + drive + ": " + ZendetiaWindow.PkgSize(free), " · free on " + drive + ": " + ZendetiaWindow.PkgSize(free)) : "") : "");
                // Archives must leave 512 MiB spare (512L << 20 = 536,870,912 bytes); for example,
                // needing 1 GiB with 1.4 GiB free fails because 1.5 GiB exceeds it. Non-archives,
                // and archives where free space is unknown, always fit.
                bool fits = !p.IsArchive || free < 0 || n + (512L << 20) <= free;
                need.Foreground = fits ? ZendetiaWindow.Muted : ZendetiaWindow.OrangeText;
                // OK requires at least one chosen mod and enough room.
                ok.IsEnabled = m > 0 && fits;
            }

            /// <summary>
            /// Each squad or scripts toggle writes the choice and then recalculates the size line
            /// and OK state.
            /// </summary>
            internal void SquadOn(object s, RoutedEventArgs e) { choice.Squad = true; UpdateNeed(); }
            internal void SquadOff(object s, RoutedEventArgs e) { choice.Squad = false; UpdateNeed(); }
            internal void ScriptsOn(object s, RoutedEventArgs e) { choice.Scripts = true; UpdateNeed(); }
            internal void ScriptsOff(object s, RoutedEventArgs e) { choice.Scripts = false; UpdateNeed(); }
            /// <summary>
            /// picked must be set before Close so the caller sees it once the dialog returns.
            /// </summary>
            internal void Pick(object s, RoutedEventArgs e) { picked = true; w.Close(); }
            internal void Cancel(object s, RoutedEventArgs e) { w.Close(); }
        }

        private sealed class PackageGroupScope
        {
            public PackageGroup g;
            public PackageDialogScope dialog;
        }

        /// <summary>
        /// Single-choice list for one package group with a search box; the tag "—" stands for the
        /// None entry.
        /// </summary>
        private sealed class PackageListScope
        {
            public TextBox search;
            public ListBox box;
            public PackageGroupScope owner;

            internal void Fill()
            {
                // The list is rebuilt from scratch on every search change, with None always first.
                string q = search.Text.Trim();
                box.Items.Clear();
                box.Items.Add(new ListBoxItem { Content = T.S("Geen", "None"), Tag = "—" });
                // Case-insensitive substring match on the item's relative path; an empty query
                // shows every item.
                foreach (PackageItem i in owner.g.Items.Where(i => q.Length == 0 || i.Rel.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                    box.Items.Add(new ListBoxItem { Content = i.Title + "   ·   " + ZendetiaWindow.PkgSize(i.Size), Tag = i.Rel, ToolTip = i.Rel });
                // The selection is restored from the shared choice. If the chosen item is filtered
                // out by the search, no row matches and the selection becomes null.
                PackageItem chosen = owner.g.Items.FirstOrDefault(i => owner.dialog.choice.Mods.Contains(i.Rel));
                box.SelectedItem = box.Items.Cast<ListBoxItem>().FirstOrDefault(x => (string)x.Tag == (chosen?.Rel ?? "—"));
            }

            internal void SelectionChanged(object s, SelectionChangedEventArgs e)
            {
                ListBoxItem it = box.SelectedItem as ListBoxItem;
                // The selection is null while the list is cleared during Fill, and that case
                // changes nothing.
                if (it == null) return;
                // Clearing every item of the group first keeps at most one pick per group in the
                // choice.
                foreach (PackageItem i in owner.g.Items) owner.dialog.choice.Mods.Remove(i.Rel);
                if ((string)it.Tag != "—") owner.dialog.choice.Mods.Add((string)it.Tag);
                owner.dialog.UpdateNeed();
            }

            internal void SearchChanged(object s, TextChangedEventArgs e) { Fill(); }
        }

        /// <summary>
        /// Checkbox handlers for groups whose items can be picked independently.
        /// </summary>
        private sealed class PackageItemScope
        {
            public PackageItem i;
            public PackageGroupScope owner;

            internal void Check(object s, RoutedEventArgs e) { owner.dialog.choice.Mods.Add(i.Rel); owner.dialog.UpdateNeed(); }
            internal void Uncheck(object s, RoutedEventArgs e) { owner.dialog.choice.Mods.Remove(i.Rel); owner.dialog.UpdateNeed(); }
        }

        private sealed class SpeedScope
        {
            public ZendetiaWindow window;
            public bool on;
            public double speed;

            /// <summary>
            /// Builds a narrow step button; dir is negative for slower and positive for faster.
            /// </summary>
            internal Button SpeedButton(string text, int dir)
            {
                // The click steps from the current stored speed, not the captured one, and then
                // rebuilds the settings page.
                Button b = window.SettingButton(text, () => { BrinemexOptions.Speed = BrinemexOptions.StepSpeed(BrinemexOptions.Speed, dir); window.RenderSettings(); });
                b.Width = 40;
                b.Padding = new Thickness(0);
                b.Margin = new Thickness(0);
                // Disabled when the option is off, or when speed is already at the first entry of
                // Speeds (for dir < 0) or at the last entry (for dir > 0).
                b.IsEnabled = on && (dir < 0 ? speed > BrinemexOptions.Speeds[0] : speed < BrinemexOptions.Speeds[BrinemexOptions.Speeds.Length - 1]);
                return b;
            }
        }

        /// <summary>
        /// Same step as the button click, as a named method for a single direction.
        /// </summary>
        private sealed class SpeedStepScope
        {
            public int dir;
            public SpeedScope speed;

            internal void Step() { BrinemexOptions.Speed = BrinemexOptions.StepSpeed(BrinemexOptions.Speed, dir); speed.window.RenderSettings(); }
        }

        private sealed class PartGroupMatch
        {
            public Part part;

            internal bool IsGroupOf(PartGroup g) { return g.Id == part.Group; }
        }

        /// <summary>
        /// Background warmup steps for one game folder and its environment.
        /// </summary>
        private sealed class WarmupScope
        {
            public string gDir;
            public Env warmEnv;
            public ZendetiaWindow window;

            internal void RestoreVanilla() { ModExecutor.RestoreVanillaGame(gDir, null); }
            internal void WarmCache() { ModExecutor.WarmupCache(gDir); }

            internal void LoadConfiguredMods()
            {
                // Skipped when there is no environment or it has no FmmDir.
                if (warmEnv?.FmmDir != null) Setup.GetConfiguredMods(warmEnv);
            }

            /// <summary>
            /// Shaped as a task continuation; the finished antecedent task is ignored.
            /// </summary>
            internal void WarmOwn(Task a) { WarmOwnMods(warmEnv); }
        }

        private sealed class SaveLimitsScope
        {
            public SaveLimits.Limits want;
            public WarmupScope warmup;

            internal List<SaveLimits.Candidate> FindCandidates()
            {
                // Looks for save-limit candidates with a no-op reporter, reading league data mods
                // from a freshly loaded environment, then fills crests only for candidates that
                // fit or can be filled.
                List<SaveLimits.Candidate> sc = SaveLimits.Mismatched(want, (l, m) => { }, () => Launcher.LeagueDataModsOf(warmup.window.launcher.Env()), null);
                SaveCrests.Fill(sc.Where(c => c.Fits || c.CanFill), warmup.window.launcher.Env());
                return sc;
            }
        }

        /// <summary>
        /// View strings carry a five-character prefix before the part id; Substring(5) throws on
        /// shorter strings. Both methods compare the same way.
        /// </summary>
        private sealed class ViewPartMatch
        {
            public string view;

            internal bool IsViewPart(Part p) { return p.Id == view.Substring(5); }
            internal bool IsSelectedPart(Part p) { return p.Id == view.Substring(5); }
        }

        private sealed class GroupPartMatch
        {
            public string g;

            internal bool Matches(Part p) { return p.Id == g.Substring(5); }
        }

        private sealed class FrameTimes
        {
            public List<double> times;

            /// <summary>
            /// The cast requires RenderingEventArgs; each frame appends its rendering time in
            /// milliseconds.
            /// </summary>
            internal void Record(object s2, EventArgs e2) { times.Add(((RenderingEventArgs)e2).RenderingTime.TotalMilliseconds); }
        }

        private sealed class WhatPartMatch
        {
            public string what;

            internal bool Matches(Part p) { return p.Id == what.Substring(5); }
        }

        private sealed class TestBuildMatch
        {
            public string id;

            internal bool Matches(TestBuild x) { return x.Id == id; }
        }

        private sealed class InstallScope
        {
            public ZendetiaWindow window;
            public Action<Level, string> report;
            public ICollection<string> hold;

            /// <summary>
            /// Cached progress delegate, created lazily in InstallReleaseScope.Run.
            /// </summary>
            public Action<long, long> progress;
            internal void OnProgress(long done, long total)
            {
                // Updates are queued on the window's dispatcher so the progress controls are only
                // touched on their own thread.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The bar runs from 0 to 1000: 250 MB done of 1000 MB gives 250, and an
                    // unknown total shows a full bar.
                    window.Progress.Value = total <= 0 ? 1000 : Math.Min(1000, done * 1000 / total);
                    // Once the bar is full it turns indeterminate. The label switches to
                    // "Installing…" when the download is complete or its size is unknown.
                    if (window.Progress.Value >= 1000) window.Progress.IsIndeterminate = true;
                    if (total > 0 && done < total) window.ShowWork(ZendetiaWindow.Downloading, (double)done / total, T.S(Size(done) + " van " + Size(total), Size(done) + " of " + Size(total)), false);
                    else window.ShowWork(T.S("Installeren…", "Installing…"), -1, null, true);
                }));
            }
        }

        private sealed class InstallReleaseScope
        {
            public Release release;
            public InstallScope install;

            internal Task<bool> Run()
            {
                // Installs without a cancellation token and reuses one progress delegate across
                // calls.
                return install.window.launcher.Install(release, install.report, install.progress ?? (install.progress = install.OnProgress), CancellationToken.None, install.hold);
            }
        }

        /// <summary>
        /// Same display logic as InstallScope.OnProgress, but it touches controls directly, so Show
        /// must run on the UI thread.
        /// </summary>
        private sealed class ProgressScope
        {
            public long total;
            public long done;
            public InstallScope install;

            internal void Show()
            {
                install.window.Progress.Value = total <= 0 ? 1000 : Math.Min(1000, done * 1000 / total);
                if (install.window.Progress.Value >= 1000) install.window.Progress.IsIndeterminate = true;
                if (total > 0 && done < total) install.window.ShowWork(ZendetiaWindow.Downloading, (double)done / total, T.S(Size(done) + " van " + Size(total), Size(done) + " of " + Size(total)), false);
                else install.window.ShowWork(T.S("Installeren…", "Installing…"), -1, null, true);
            }
        }

        private sealed class RemoteScope
        {
            public Env currentEnv;
            public string verb;
            public List<string> items;
            public ZendetiaWindow window;
            public Action<Level, string> report;
            public JObject answer;
            public Func<JObject> execute;

            /// <summary>
            /// Same command with no reporter, so it produces no messages.
            /// </summary>
            internal JObject ExecuteQuiet() { return Remote.Execute(currentEnv, verb, items, null, "normaal"); }

            internal async Task RunAsync()
            {
                window.NewAction();
                // The command runs on the thread pool with its delegate cached in execute. After
                // it finishes, window.env is reloaded from the launcher so later rendering sees
                // the state after the command.
                answer = await Task.Run(execute ?? (execute = () => Remote.Execute(currentEnv, verb, items, report, "normaal")));
                window.env = window.launcher.Env();
            }

            internal JObject Execute() { return Remote.Execute(currentEnv, verb, items, report, "normaal"); }
        }

        private sealed class MenuScope
        {
            public ContextMenu menu;
            public ZendetiaWindow window;
            public MenuItem auto;

            internal void AddItem(string text, Action act)
            {
                MenuItem it = new MenuItem { Header = text };
                // Each menu item runs its own action when clicked.
                it.Click += (s, e) => act();
                menu.Items.Add(it);
            }

            internal void OpenSettings() { window.ShowSettings(true); }
        }
    }
}
