/*
 * Small helper objects nested in the main window, each holding the few values a WPF event handler
 * or LINQ predicate needs (the window, a part, a button, a tier) and passing clicks and mouse-ups
 * on to window methods. Long-running actions go through the window's Busy or Work wrappers with a
 * Func<Task>. Several classes create that delegate on first use and keep it in a field, so later
 * clicks reuse the same instance. The install and add buttons check the window's busy flag and
 * queue first, and enqueue the part instead of starting work while either is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
namespace IxdeTor
{
    public partial class ZendetiaWindow
    {
        private sealed partial class AccountMenuActions
        {
            public ZendetiaWindow window;
            public MenuItem auto;

            internal async void OnSendLogs()
            {
                // async void is the form a WPF handler needs; the awaited call receives the
                // SendLogs method itself as the action to run.
                await window.Busy(window.SendLogs);
            }

            internal void OnOpenSaves()
            {
                // The folder is checked before opening, so a missing folder turns into a warning
                // rather than an attempt to open a path that does not exist.
                string saves = SaveLimits.SavesFolder;
                if (System.IO.Directory.Exists(saves))
                    window.OpenFolder(saves);
                else window.Report(Level.Warn, T.S("Er is nog geen map met savegames: start FC 27 eerst een keer. (" + saves + ")", "There is no save game folder yet: start FC 27 once first. (" + saves + ")"), true);
            }

            internal void OnAutoUpdateClick(object s, System.Windows.RoutedEventArgs e)
            {
                // The checkbox state is copied to the option on every click, with nothing else
                // checked or saved here.
                BrinemexOptions.AutoUpdate = auto.IsChecked;
            }

            internal async void OnRefresh()
            {
                await window.Busy(window.RefreshAll);
            }

            internal async void OnLogout()
            {
                await window.Busy(window.Logout);
            }
        }

        /// <summary>
        /// Builds the view-as context menu. `now` is the tier currently in effect, and each added
        /// item is ticked when its tier matches it.
        /// </summary>
        private sealed class ViewAsMenuBuilder
        {
            public string now;
            public ZendetiaWindow window;
            public ContextMenu menu;

            internal void AddTierItem(string text, string asTier)
            {
                ViewAsItem viewAs = new ViewAsItem();
                viewAs.builder = this;
                viewAs.asTier = asTier;
                MenuItem menuItem = new MenuItem();
                menuItem.Header = text;
                menuItem.IsCheckable = true;
                // Null and empty tiers count as the same value. For example, now = null and asTier
                // = "" gives "" == "", so that item is shown ticked.
                menuItem.IsChecked = (now ?? "") == (viewAs.asTier ?? "");
                // Each item gets its own ViewAsItem, so the click handler knows which tier it
                // stands for without reading the header text.
                menuItem.Click += viewAs.OnClick;
                menu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Holds the state for one view-as menu item: the tier it selects and the builder it came
        /// from, which gives access to the window.
        /// </summary>
        private sealed class ViewAsItem
        {
            public string asTier;
            public ViewAsMenuBuilder builder;
            public Func<Task> setViewAs;

            internal async void OnClick(object s, RoutedEventArgs e)
            {
                // The ApplyViewAs delegate is made on the first click and kept in setViewAs, so
                // the window's Busy wrapper gets the same Func on each later click.
                await builder.window.Busy(setViewAs ?? (setViewAs = ApplyViewAs));
            }

            internal Task ApplyViewAs()
            {
                return builder.window.SetViewAs(asTier);
            }
        }

        /// <summary>
        /// Opens the overlay for one test build, listing every part version it contains.
        /// </summary>
        private sealed class TestPreview
        {
            public TestBuild test;
            public ZendetiaWindow window;

            internal void ShowPreview()
            {
                CodePreview codePreview = new CodePreview();
                // Joined is set to true without being checked here, so whatever the overlay does
                // for joined tests applies to every preview opened through this class.
                codePreview.Joined = true;
                codePreview.TestId = test.Id;
                codePreview.Title = test.Title;
                codePreview.AboutNl = test.AboutNl;
                codePreview.AboutEn = test.AboutEn;
                foreach ((Part part, PartVersion version) in window.catalog.Contents(test))
                {
                    // Each row is (group title, part title, version). When no catalog group has
                    // the part's Group id, the group title becomes "" instead of the lookup
                    // failing on null.
                    codePreview.Contents.Add((System.Linq.Enumerable.FirstOrDefault<PartGroup>(window.catalog.Groups, (PartGroup g) => g.Id == part.Group)?.Title ?? "", part.Title, version.Version));
                }
                window.ShowTestOverlay(codePreview);
            }

            internal void OnMouseUp(object o, MouseButtonEventArgs e)
            {
                ShowPreview();
                // Marking the routed event handled keeps parent elements' MouseUp handlers from
                // also reacting to this click.
                e.Handled = true;
            }
        }

#if OLDER_ZENDETIAWINDOW
        private sealed class PartGroupMatch
        {
            public Part part;

            internal bool IsGroupOf(PartGroup g)
            {
                return g.Id == part.Group;
            }
        }
#endif

        /// <summary>
        /// Shared state for one part's card: the installed version (have), the version to install
        /// (target), the part itself and the install delegates. The switch, buttons and open
        /// handler below all reach the window through it.
        /// </summary>
#if OLDER_ZENDETIAWINDOW
        private sealed class PartCard
        {
            public PartVersion have;
            public ZendetiaWindow window;
            public PartVersion target;
            public Part p;
            public Func<Task> installTask;
            public Func<Task> addAndInstallTask;

            internal bool IsOtherVersion(PartVersion v)
            {
                // This is a reference comparison. It is true for every version object other than
                // the exact instance held in `have`.
                return v != have;
            }

            internal bool IsInTarget(TestBuild t)
            {
                // True when the target version lists this test build's id.
                return target.Tests.Contains(t.Id);
            }

            internal bool IsSamePart((Part, bool) q)
            {
                return q.Item1.Id == p.Id;
            }

            internal Task Install()
            {
                // Both install delegates make the same call with fixed arguments, so the window's
                // Install decides itself which parts to act on.
                return window.Install(false, null, false);
            }

            internal bool IsSameQueuedPart((Part, bool) q)
            {
                return q.Item1.Id == p.Id;
            }

            internal Task InstallAdded()
            {
                return window.Install(false, null, false);
            }

            internal void OnClose(object s, RoutedEventArgs e)
            {
                // Clearing openPart before re-rendering closes the detail view and returns to the
                // group list.
                window.openPart = null;
                window.RenderGroups();
            }
        }

        private sealed class PartSwitch
        {
            public Part part;
            public CheckBox sw;
            public PartCard card;

            internal async void OnToggled(object s, RoutedEventArgs e)
            {
                // The choice is stored before awaiting AfterSwitch, so that call already sees the
                // new state. An indeterminate (null) checkbox counts as off.
                Catalog.Choices.SetPart(part, sw.IsChecked ?? false);
                await card.window.AfterSwitch(sw);
            }
        }

        private sealed class PartInstallButton
        {
            public Button b;
            public Part part;
            public PartCard card;

            internal async void OnClick(object s, RoutedEventArgs e)
            {
                // If work is running or anything is already queued, the part is queued instead, so
                // it neither overlaps the current job nor jumps ahead of earlier requests. The
                // false flag marks a plain install.
                if (card.window.busy || card.window.queue.Count > 0)
                {
                    card.window.Enqueue(b, part, false);
                    return;
                }

                // The card's install delegate is created on first use and cached on the card, so
                // it is shared with other uses of the same card.
                await card.window.Work(b, card.installTask ?? (card.installTask = card.Install), ZendetiaWindow.Downloading, null);
            }
        }

        private sealed class PartAddButton
        {
            public Button b;
            public Part part;
            public PartCard card;

            internal async void OnClick(object s, RoutedEventArgs e)
            {
                // Queued with true, which marks an add-then-install request. On this path the part
                // is not switched on yet.
                if (card.window.busy || card.window.queue.Count > 0)
                {
                    card.window.Enqueue(b, part, true);
                    return;
                }

                // On the immediate path the part is switched on first, so the following install
                // includes it.
                Catalog.Choices.SetPart(part, true);
                await card.window.Work(b, card.addAndInstallTask ?? (card.addAndInstallTask = card.InstallAdded), ZendetiaWindow.Downloading, null);
            }
        }

        private sealed class PartOpen
        {
            public Part me;
            public PartCard card;

            internal void OnMouseUp(object s, MouseButtonEventArgs e)
            {
                FrameworkElement frameworkElement = e.OriginalSource as FrameworkElement;
                // Clicks that start on a checkbox, or on template parts of a checkbox or button,
                // are ignored here, so toggling or pressing a control inside the card does not
                // also open the card.
                if (frameworkElement != null && (frameworkElement.TemplatedParent is CheckBox || frameworkElement.TemplatedParent is Button || frameworkElement is CheckBox))
                    return;

                card.window.openPart = me;
                card.window.RenderGroups();
            }
        }
#endif

        private sealed class UpdateFilter
        {
            public StackPanel list;
            public List<(Part, PartVersion)> all;
            public ZendetiaWindow window;
            public WrapPanel filters;

            internal void Show(Func<(Part, PartVersion), bool> f)
            {
                // The list is rebuilt from scratch each time, with one row per (part, version)
                // pair that passes the filter.
                list.Children.Clear();
                IEnumerable<(Part, PartVersion)> enumerable = System.Linq.Enumerable.Where<(Part, PartVersion)>(all, f);
                foreach ((Part, PartVersion) item in enumerable)
                    list.Children.Add(window.UpdateRow(item));
            }

            internal void AddFilter(string text, Func<(Part, PartVersion), bool> f)
            {
                // The label shows how many pairs match, for example "Mods (3)". The count is
                // worked out once, when the button is created.
                Button item = new Button
                {
                    Content = string.Format("{0} ({1})", text, System.Linq.Enumerable.Count(all, f)),
                    Style = (Style)window.FindResource("Ghost"),
                    Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
                };
                item.Click += delegate
                {
                    Show(f);
                };
                filters.Children.Add(item);
            }
        }

        private sealed class UpdateFilterClick
        {
            public Func<(Part, PartVersion), bool> f;
            public UpdateFilter filter;

            internal void OnClick(object s, RoutedEventArgs e)
            {
                filter.Show(f);
            }
        }

        private sealed class OwnModRows
        {
            public ZendetiaWindow window;
            public bool brinemexOn;
            public List<string> groupOf;
            public Func<int, (string, string, bool, bool)> modAt;

            internal Border Row((string, string, bool, bool) m)
            {
                // The tuple holds Item1 as the file name, Item2 as the key given to Meta, Item3 as
                // whether the mod is on, and Item4 as whether it can be grouped (see GroupKeyOf).
                ModMeta modMeta = ZendetiaWindow.Meta(m.Item2);
                string text = m.Item1;
                LeagueMods.Info info = LeagueMods.Of(text);
                DockPanel dockPanel = new DockPanel();
                CheckBox checkBox = window.OwnSwitch(text, m.Item3, brinemexOn);
                checkBox.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
                DockPanel.SetDock(checkBox, Dock.Right);
                dockPanel.Children.Add(checkBox);
                FrameworkElement frameworkElement = ZendetiaWindow.ModIcon(modMeta?.Icon, 36.0);
                frameworkElement.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                DockPanel.SetDock(frameworkElement, Dock.Left);
                dockPanel.Children.Add(frameworkElement);
                string text2 = window.StandsInFor(text);
                StackPanel stackPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = (m.Item3 ? 1.0 : Pace)
                };
                TextBlock textBlock = new TextBlock
                {
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The title falls back in order: league info title, then metadata title, then the
                // file name without its extension.
                textBlock.Inlines.Add(new Run(info?.Title ?? modMeta?.Title ?? System.IO.Path.GetFileNameWithoutExtension(text)));
                // A version is appended only for mods that are not league mods, and only when the
                // metadata has a non-blank version.
                if (info == null && !string.IsNullOrWhiteSpace(modMeta?.Version))
                    textBlock.Inlines.Add(new Run("  " + ZendetiaWindow.VersionLabel(modMeta.Version))
                    {
                        Foreground = Muted,
                        FontWeight = FontWeights.Normal
                    });
                stackPanel.Children.Add(textBlock);
                if (info != null)
                {
                    // League mods get a note line, in the brush LeagueNote picks, followed by the
                    // file name, for example "note · file".
                    var (text3, brush) = window.LeagueNote(info, brinemexOn);
                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = text3 + " · " + text,
                        FontSize = 12.0,
                        Foreground = brush,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
                    });
                }
                else
                {
                    UIElementCollection children = stackPanel.Children;
                    TextBlock textBlock2;
                    // A non-null result from StandsInFor means the mod replaces a patch part,
                    // which is shown in orange. Otherwise the muted file name is shown.
                    if (text2 != null)
                    {
                        textBlock2 = new TextBlock();
                        textBlock2.Text = T.S("Vervangt het ZENDETIA-onderdeel " + window.KindTitle(text2), "Stands in for the ZENDETIA part " + window.KindTitle(text2));
                        textBlock2.FontSize = 12.0;
                        textBlock2.Foreground = ZendetiaWindow.OrangeText;
                        textBlock2.TextTrimming = TextTrimming.CharacterEllipsis;
                        textBlock2.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
                    }
                    else
                    {
                        textBlock2 = new TextBlock();
                        textBlock2.Text = text;
                        textBlock2.FontSize = 12.0;
                        textBlock2.Foreground = ZendetiaWindow.Muted;
                        textBlock2.TextTrimming = TextTrimming.CharacterEllipsis;
                        textBlock2.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
                    }

                    children.Add(textBlock2);
                }

                dockPanel.Children.Add(stackPanel);
                Border border = new Border();
                border.Child = dockPanel;
                border.Background = ZendetiaWindow.Panel;
                border.CornerRadius = new CornerRadius(12.0);
                border.Padding = new Thickness(12.0, 9.0, 14.0, 9.0);
                border.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                border.Cursor = System.Windows.Input.Cursors.Hand;
                border.MouseLeftButtonUp += OnRowMouseUp;
                return border;
            }

            internal void OnRowMouseUp(object s, MouseButtonEventArgs e)
            {
                FrameworkElement frameworkElement = e.OriginalSource as FrameworkElement;
                // Any click except one from a checkbox or its template opens the mods view, and so
                // does a click whose source is not a FrameworkElement.
                if (frameworkElement == null || !(frameworkElement.TemplatedParent is CheckBox) && !(frameworkElement is CheckBox))
                {
                    window.ShowMods(true);
                    return;
                }
            }

            internal string GroupKeyOf((string, string, bool, bool) m)
            {
                // Mods with Item4 false get no key, so they stay out of any group.
                if (!m.Item4)
                    return null;

                return window.GroupKey(m.Item1, m.Item2);
            }

            internal (string, string, bool, bool) ModAt(int j)
            {
                return window.ownMods[j];
            }
        }

#if OLDER_ZENDETIAWINDOW
        private sealed class GroupMatch
        {
            public string key;
            public OwnModRows rows;

            internal bool InGroup(int j)
            {
                // Plain string equality, so a null key matches the entries of mods that have no
                // group.
                return rows.groupOf[j] == key;
            }
        }
#endif

        private sealed partial class hk
        {
            public Part p;
            public ZendetiaWindow window;
            public Button b;
            public Part part;
            public Func<Task> installTask;

            internal bool IsSamePart((Part, bool) q)
            {
                return q.Item1.Id == p.Id;
            }

            internal async void OnClick(object s, RoutedEventArgs e)
            {
                // This handler calls Work directly, without the busy and queue check the card
                // buttons make, and caches its install delegate in installTask on first use.
                await window.Work(b, installTask ?? (installTask = Install), ZendetiaWindow.Downloading, null);
            }

            internal Task Install()
            {
                return window.Install(false, null, false);
            }
        }
    }
}
