/*
 * Turns mod packages into installed mods and fingerprints mod files so the launcher can tell what
 * each one changes. Touches reads one mod file into a map from a prefixed entry name to a hash
 * string, leaving out entries that are merged or written by several mods. It caches the map per
 * path in the shared touched dictionary under a lock. AddPackages handles each path in turn
 * through AddPackage, which scans the package off the UI thread, asks the player through the modal
 * dialog of PickFromPackage, then unpacks the mods and adds them, showing progress as it goes.
 * InitSaves makes the launcher's save question run on the window's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// name -> identity of what a mod file does to the merged database, read from the mod itself. Cached
        /// on path, time and size.
        /// </summary>
        static Dictionary<string, string> Touches(string path)
        {
            var fi = new FileInfo(path);
            // The lock guards only the lookup and the store, so the slow read below runs outside
            // it; two calls for the same path can both read the file, and the later store wins.
            lock (touched)
            {
                // A hit needs both the write time and the length to match, so a change to either
                // forces a fresh read.
                if (touched.TryGetValue(path, out var hit) && hit.Stamp == fi.LastWriteTimeUtc && hit.Size == fi.Length)
                    return hit.Names;
            }
            var f = FifamodFile.Read(path, 0);
            // Keys ignore case, so two entries whose names differ only in case end up as one key,
            // and the later entry's hash wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing hash becomes an empty string; otherwise the bytes become dash-joined hex
            // pairs, e.g. {0xAB, 0x01} gives "AB-01".
            Func<byte[], string> h = b => b == null ? "" : BitConverter.ToString(b);
            foreach (var e in f.EbxEntries)
            {
                // a bundle assignment alone changes no file of its own
                if (e.BundleAssignmentOnly) continue;
                // the pieces a package ships of a stadium are only the sum over every piece together, so a
                // hash of one of them is not what that mod would change
                if (StadiumRegistration.KindOf(e.Name) != StadiumRegistration.None) continue;
                // the file that switches the intro is shared by several intro mods
                if (IntroHook.IsEaFile(e.Name)) continue;
                // and the one that gives the club cards, written by several crowd card mods
                if (CrowdCardsHook.IsEaFile(e.Name)) continue;
                // The kind prefix keeps an ebx and a res entry with the same name apart, e.g.
                // "ebx:foo" and "res:foo".
                map["ebx:" + e.Name] = h(e.Common.Sha1);
            }
            foreach (var r in f.ResEntries)
            {
                if (r.BundleAssignmentOnly) continue;
                if (r.ResType == ShaderDepot.ResType) continue;
                // a database table shared by several mods is merged, not a clash
                if (BrtMerge.IsTable(r.Name)) continue;
                map["res:" + r.Name] = h(r.Common.Sha1);
            }
            foreach (var c in f.ChunkEntries)
            {
                // Only legacy chunks carry a file name to key on, so every other chunk is left out
                // of the map.
                if (!c.IsLegacy) continue;
                if (c.BundleAssignmentOnly) continue;
                if (string.IsNullOrEmpty(c.LegacyFileName)) continue; // nothing to go by
                if (LegacyMerge.KindOf(c.LegacyFileName) != LegacyMerge.Kind.None) continue; // a table shared by several mods, not a clash
                if (IsAppliedPatch(c.LegacyFileName)) continue;    // a patch's own files
                // the intro's hook is one file that every intro mod writes, so it is never a clash in its own right
                if (IntroHook.IsManifest(c.LegacyFileName)) continue;
                // nor is the club cards' one
                if (CrowdCardsHook.IsManifest(c.LegacyFileName)) continue;
                map["legacy:" + c.LegacyFileName] = h(c.Common.Sha1);
            }
            // Scripts have no stored hash, so their bytes are hashed here; null data hashes as
            // zero bytes, which gives a real SHA-1 rather than the empty string used for missing
            // hashes.
            using (var sha = SHA1.Create())
                foreach (var (name, data) in f.AutorunScripts)
                    map["lua:" + name] = h(sha.ComputeHash(data ?? new byte[0]));
            // The stored map replaces any earlier one for this path, and the returned dictionary
            // is that same cached instance, so later calls for an unchanged file hand back the
            // very same object.
            lock (touched) touched[path] = (fi.LastWriteTimeUtc, fi.Length, map);
            return map;
        }

        /// <summary>
        /// A legacy path belonging to one of the patches the launcher lays down itself.
        /// </summary>
        static bool IsAppliedPatch(string legacyName) =>
               legacyName.StartsWith("brinemex_patch/", StringComparison.OrdinalIgnoreCase)
            || legacyName.StartsWith("brinemex_font/", StringComparison.OrdinalIgnoreCase)
            || legacyName.StartsWith("data/db/brinemex_patch/", StringComparison.OrdinalIgnoreCase)
            || legacyName.StartsWith("data/db/brinemex_ea_update/", StringComparison.OrdinalIgnoreCase);

        // ---------------- packages ----------------

        static bool IsPackagePath(string p) => ModPackages.IsPackage(p);

        /// <summary>
        /// Each package is awaited before the next one starts, so only one picker dialog is open at
        /// a time. ImportDone runs even when an exception escapes AddPackage, and in that case the
        /// remaining paths are not handled.
        /// </summary>
        async Task AddPackages(string[] paths)
        {
            try { foreach (var p0 in paths) await AddPackage(p0); }
            finally { ImportDone(); }
        }

        async Task AddPackage(string path)
        {
            NewAction();
            // Trimming a trailing backslash lets a folder path still yield its name, e.g.
            // "C:\mods\Pack\" gives "Pack" rather than an empty string.
            var file = Path.GetFileName(path.TrimEnd('\\'));
            ImportShow(T.S("Pakket lezen…", "Reading package…"), file, -1, T.S("Pakket lezen…", "Reading package…"));
            ModPackage pkg;
            // Scanning runs on the thread pool so the window stays responsive; a failed scan is
            // reported with the file name and ends only this package.
            try { pkg = await Task.Run(() => ModPackages.Scan(path)); }
            catch (Exception ex) { Report(Level.Error, file + ": " + ex.Message); return; }

            // A package can hold items that are not mods, so it is refused only when none of its
            // items is a mod.
            if (!pkg.Items.Any(i => i.IsMod))
            {
                Report(Level.Warn, T.S("Geen mods gevonden in " + pkg.Name + ".", "No mods found in " + pkg.Name + "."));
                return;
            }

            var choice = PickFromPackage(pkg);
            // Null means the dialog was closed without Install; an empty pick also installs
            // nothing.
            if (choice == null || choice.Mods.Count == 0) return;

            var report = Reporter();
            Env e = launcher.Env();
            // The mods folder is checked only after the dialog, so the player has already picked
            // before a missing folder is reported.
            if (e.FmmModsDir == null) { Report(Level.Error, T.S("De map voor mods is er nog niet.", "There is no mods folder yet.")); return; }

            var unpacking = T.S("Uitpakken…", "Unpacking…");
            ImportShow(unpacking, pkg.Name, 0, unpacking);
            // The progress callback runs on the worker thread, so it posts to the dispatcher with
            // BeginInvoke rather than touching the UI. The fraction is capped at 1 and truncated,
            // e.g. 0.456 shows "45%".
            List<string> mods = await Task.Run(() => ModPackages.Install(pkg, choice, e, report, f =>
                Dispatcher.BeginInvoke(new Action(() => ImportShow(unpacking, pkg.Name, f,
                    unpacking + " " + (int)(Math.Min(1, f) * 100) + "%")))));

            ImportShow(Adding, pkg.Name, -1, Adding);
            var s = new Setup(e, report) { ImportProgress = ImportReporter() };
            await Task.Run(() => s.AddCustomMods(mods));
            // Env is read again after the mods are added, so this window's env holds the state
            // after the install rather than the one from before.
            env = launcher.Env();
            Report(Level.Ok, T.S(pkg.Name + ": " + mods.Count + " mod(s) toegevoegd",
                                 pkg.Name + ": " + mods.Count + " mod(s) added"));
        }

        /// <summary>
        /// Under 1 MiB the size is shown as whole KB with a floor of 1, so 100 bytes shows "1 KB".
        /// Under 1 GiB it is shown as MB rounded to a whole number, e.g. 5,500,000 bytes gives "5
        /// MB", and above that as GB with one decimal, e.g. 1,610,612,736 bytes gives "1.5 GB". The
        /// formatting follows the current culture's decimal separator.
        /// </summary>
        static string PkgSize(long b) => b < 1024L * 1024 * 1024 ? (b < 1024L * 1024 ? Math.Max(1, b / 1024) + " KB"
                                         : (b / 1048576.0).ToString("0") + " MB") : (b / 1073741824.0).ToString("0.0") + " GB";

        /// <summary>
        /// The controls edit the choice from ModPackages.Default in place while the dialog is open,
        /// and the edited choice is returned only when Install closes it. Cancel discards the edits
        /// by returning null.
        /// </summary>
        ModPackages.Choice PickFromPackage(ModPackage p)
        {
            var choice = ModPackages.Default(p);
            // Sharing the owner's Resources lets the FindResource calls below find the same styles
            // as in the main window.
            var w = new Window
            {
                Title = "ZENDETIA Launcher · " + p.Name, Owner = this, Width = 780, Height = 780,
                Background = Background, Foreground = Foreground, FontFamily = FontFamily,
                FontSize = FontSize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Resources = Resources,
            };
            var stack = new StackPanel();

            // the size of what the picked mods need, and the free space on the drive the packages go to
            var need = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap };
            var ok = new Button { Content = T.S("INSTALLEREN", "INSTALL"), Style = (Style)FindResource("Primary"),
                Margin = new Thickness(12, 0, 0, 0), MinWidth = 150 };
            // Free space stays -1 and the drive stays null when the env, the path or DriveInfo
            // fails, because the catch swallows every error.
            string drive = null; long free = -1;
            try
            {
                Env e = launcher.Env();
                if (e.FmmModsDir != null)
                {
                    // The packages folder is made a full path before its root is taken, so a
                    // relative path is first resolved against the current directory.
                    var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ModPackages.PackagesDir(e))));
                    drive = di.Name; free = di.AvailableFreeSpace;
                }
            }
            catch { }

            // one box per group; only the package's own, unnamed group comes open
            foreach (var g in p.Groups)
            {
                // The unnamed group is the package's own one; nested group names swap their
                // backslashes for arrows, e.g. "Kits\Home" shows as "Kits  ›  Home".
                string label = g.Name.Length == 0 ? T.S("Mods van het pakket", "The package's mods")
                                                   : g.Name.Replace("\\", "  ›  ");
                string note = g.One ? T.S("Kies er één (" + g.Items.Count + ")", "Pick one (" + g.Items.Count + ")")
                                   : T.S(g.Items.Count + " mod(s), kies wat je wilt", g.Items.Count + " mod(s), pick what you want");

                var inner = new StackPanel { Margin = new Thickness(4, 6, 0, 4) };
                // A one-of group gets a searchable single-pick list, and any other group gets one
                // checkbox per mod.
                if (g.One)
                {
                    // a filter box above the list, case-insensitive, matching the title or the file name
                    var search = new TextBox
                    {
                        Background = Panel, Foreground = Text, BorderThickness = new Thickness(0),
                        Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 6),
                    };
                    var box = new ListBox
                    {
                        Background = Panel, Foreground = Text, BorderThickness = new Thickness(0),
                        MaxHeight = 240,
                    };
                    // The list is rebuilt on every change of the query and keeps the items whose
                    // title or relative path contain it, ignoring case. An empty or blank query
                    // shows every item, and the query "kit" would match the title "Home Kits".
                    bool filling = false;
                    void Fill()
                    {
                        string q = (search.Text ?? "").Trim();
                        filling = true;
                        box.Items.Clear();
                        filling = false;
                        foreach (var i in g.Items)
                            if (q.Length == 0
                                || i.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                || i.Rel.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                                box.Items.Add(new ListBoxItem
                                {
                                    Content = i.Title + "   ·   " + PkgSize(i.Size) + (i.Parts.Count > 0 ? T.S(" (" + (i.Parts.Count + 1) + " delen)", " (" + (i.Parts.Count + 1) + " parts)") : ""),
                                    Tag = i,
                                    ToolTip = i.Rel,
                                    IsSelected = choice.Mods.Contains(i.Rel),
                                });
                    }
                    box.SelectionChanged += (_, __) =>
                    {
                        if (filling) return;
                        var mod = box.SelectedItem as ListBoxItem;
                        // Every mod of this group is removed from the choice before the new pick
                        // is added, so the group holds at most one pick. Mods of other groups are
                        // left as they are, and clearing the selection leaves the group with none.
                        choice.Mods.RemoveWhere(m => g.Items.Any(i => i.Rel == m));
                        if (mod != null && mod.Tag is PackageItem pi) choice.Mods.Add(pi.Rel);
                    };
                    search.TextChanged += (_, __) => Fill();
                    Fill();
                    inner.Children.Add(new TextBlock { Text = T.S("Zoeken:", "Search:"),
                        Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 3) });
                    inner.Children.Add(search);
                    inner.Children.Add(box);
                }
                else
                {
                    foreach (var i in g.Items)
                    {
                        var cb = new CheckBox
                        {
                            IsChecked = choice.Mods.Contains(i.Rel),
                            Foreground = Text, Margin = new Thickness(0, 3, 0, 3),
                            ToolTip = i.Rel,
                            Content = new TextBlock { Text = i.Title + "   ·   " + PkgSize(i.Size)
                                + (i.Parts.Count > 0 ? T.S(" (" + (i.Parts.Count + 1) + " delen)", " (" + (i.Parts.Count + 1) + " parts)") : "") },
                        };
                        // The check guards against listing the same relative path twice in the
                        // choice.
                        cb.Checked += (_, __) => { if (!choice.Mods.Contains(i.Rel)) choice.Mods.Add(i.Rel); };
                        cb.Unchecked += (_, __) => choice.Mods.Remove(i.Rel);
                        inner.Children.Add(cb);
                    }
                }

                var header = new StackPanel();
                header.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Text });
                header.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Muted });

                // Only the package's own, unnamed group starts expanded.
                var box2 = new Expander { Header = header, Content = inner,
                    IsExpanded = g.Name.Length == 0, Foreground = Text, Margin = new Thickness(0, 0, 0, 8) };
                stack.Children.Add(new Border { Child = box2, Background = Panel, CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 9, 14, 9), Margin = new Thickness(0, 0, 0, 8) });
            }

            // what comes with the package itself: the squad file, and the scripts to put in the F9 menu
            var extra = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The squad and script boxes appear only when the package has a squad file or at least
            // one script, and each box writes straight into the choice.
            if (p.Squad != null)
            {
                var cb = new CheckBox { IsChecked = choice.Squad, Foreground = Text, Margin = new Thickness(0, 3, 0, 3),
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
                        Text = T.S("Squad-bestand van het pakket gebruiken (" + p.Squad.Name + "). Het gaat bij Spelen in de database, onder de BRINEMEX: de BRINEMEX blijft, en je hoeft het niet in het spel te laden. Een nieuwe carrière begint ermee.",
                                  "Use the package's squad file (" + p.Squad.Name + "). At Play it goes into the database, under the BRINEMEX: the BRINEMEX stays, and you don't load it in the game. A new career starts with it.") } };
                cb.Checked += (_, __) => choice.Squad = true;
                cb.Unchecked += (_, __) => choice.Squad = false;
                extra.Children.Add(cb);
            }
            if (p.Scripts.Count > 0)
            {
                var cb = new CheckBox { IsChecked = choice.Scripts, Foreground = Text, Margin = new Thickness(0, 3, 0, 3),
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
                        Text = T.S(p.Scripts.Count + " Lua-script(s) in het F9-menu zetten (" +
                                  string.Join(", ", p.Scripts.Take(3).Select(s => s.Title)) + (p.Scripts.Count > 3 ? ", ..." : "") +
                                  "). Je start ze zelf in het spel met F9, bijvoorbeeld in een lopende carrière.",
                                  "Put " + p.Scripts.Count + " Lua script(s) in the F9 menu (" +
                                  string.Join(", ", p.Scripts.Take(3).Select(s => s.Title)) + (p.Scripts.Count > 3 ? ", ..." : "") +
                                  "). You start them yourself in the game with F9, for example in a running career.") } };
                cb.Checked += (_, __) => choice.Scripts = true;
                cb.Unchecked += (_, __) => choice.Scripts = false;
                extra.Children.Add(cb);
            }
            // The panel for these extras is added only when at least one of the two boxes was
            // made.
            if (extra.Children.Count > 0)
                stack.Children.Add(new Border { Child = extra, Background = Panel, CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8) });

            var head = new DockPanel { Margin = new Thickness(28, 22, 28, 22) };
            var title = new TextBlock { Text = p.Name.ToUpperInvariant(), Style = (Style)FindResource("D"), FontSize = 34, TextWrapping = TextWrapping.Wrap };
            // The unpacking tool is looked up only for archives, and just the "Windows tar" case
            // adds a warning to the subtitle.
            string tool = p.IsArchive ? ModPackages.ToolFor(p.Source) : null;
            var sub = new TextBlock
            {
                Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14),
                // an archive unpacked by Windows itself gets a word about names it cannot handle
                Text = T.S(p.Items.Count(i => i.IsMod) + " mods gevonden in " + p.Groups.Count + " groep(en). Kies wat je wilt installeren; de mods van het pakket zelf staan al aan.",
                          p.Items.Count(i => i.IsMod) + " mods found in " + p.Groups.Count + " group(s). Pick what to install; the package's own mods are already on.")
                       + (tool == "Windows tar" ? T.S(" Uitpakken gaat met Windows zelf; namen met niet-Latijnse letters lukken dan niet. Met WinRAR of 7-Zip geïnstalleerd wel.",
                   " Unpacking uses Windows itself; names in non-Latin letters fail then. With WinRAR or 7-Zip installed they work.") : ""),
            };
            var cancel = new Button { Content = T.S("Annuleren", "Cancel"), Style = (Style)FindResource("Ghost"), MinWidth = 110 };
            var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(cancel); btns.Children.Add(ok);
            DockPanel.SetDock(btns, Dock.Right);
            // In a DockPanel the last child fills the space that is left, so the size text takes
            // the room beside the buttons. In the same way, the scroll area added last to head
            // fills the middle between the title and the footer.
            foot.Children.Add(btns); foot.Children.Add(need);
            DockPanel.SetDock(title, Dock.Top); DockPanel.SetDock(sub, Dock.Top); DockPanel.SetDock(foot, Dock.Bottom);
            head.Children.Add(title); head.Children.Add(sub); head.Children.Add(foot);
            var pkgScroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            SmoothScroll.Attach(pkgScroll);
            head.Children.Add(pkgScroll);
            w.Content = head;

            // Only Install sets picked, so closing with Cancel or from the title bar returns null.
            bool picked = false;
            ok.Click += (_, __) => { picked = true; w.Close(); };
            cancel.Click += (_, __) => w.Close();
            // The size of the picked mods, and the free space on the drive when it is known.
            void Sizing()
            {
                long size = p.Items.Where(i => choice.Mods.Contains(i.Rel)).Sum(i => i.Size);
                need.Text = T.S("Nodig: ", "Needed: ") + PkgSize(size) + (free >= 0 ? T.S(" · vrij op ", " · free on ") + drive + ": " + PkgSize(free) : "");
            }
            // ShowDialog blocks until the dialog closes, so AddPackage waits at this point on the
            // UI thread.
            Sizing(); w.ShowDialog();
            return picked ? choice : null;
        }

    }

    partial class ZendetiaWindow
    {
        void InitSaves()
        {
            // AskSaves may be requested from a worker thread; Dispatcher.Invoke runs it on the
            // window's thread and blocks the caller until it has finished.
            launcher.AskSaves = (list, want) =>
                Dispatcher.Invoke(() => AskSaves(list, want));
        }
    }
}
