/*
 * Supports the window's event handlers with small objects that carry the window, the set of
 * enabled files and the current filters into lambdas and async handlers. It also holds a
 * step-by-step async add of one part and native structure layouts. Adding one part either queues
 * it behind running work, or marks its group and the part wanted and awaits Work with the
 * Downloading text. The filter chips, the auto switch and the add-all button each write into
 * Catalog.Choices, then re-render or install through the window's methods. Each helper keeps a
 * reference to the window, so its handlers read the window's current stadFilter, openStadium and
 * stadGroup when they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        private sealed partial class hk
        {
            /// <summary>
            /// Runs the async add of one part in steps. When state state is anything but 0 it starts
            /// from the top; 0 means it is resuming after Work's task finished. Both ways end with
            /// state -2 and a result or an exception on builder.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            internal struct akm : IAsyncStateMachine
            {
                /// <summary>
                /// Resume point: 0 while suspended on Work's task, -2 once finished by success or
                /// by failure.
                /// </summary>
                public int state;

                /// <summary>
                /// The method returns void, so an exception handed to this builder never reaches a
                /// caller's await.
                /// </summary>
                public AsyncVoidMethodBuilder builder;

                /// <summary>
                /// Supplies the window, the clicked button (b), the part to add and the
                /// cached delegate.
                /// </summary>
                public hk closure;

                /// <summary>
                /// Keeps the pending awaiter across the suspension so the resumed step can read its
                /// result.
                /// </summary>
                private TaskAwaiter pendingAwaiter;

                void IAsyncStateMachine.MoveNext()
                {
                    // Copying the state to a local lets one method body serve both the first call
                    // and the resume.
                    int num = state;
                    hk hk = closure;
                    try
                    {
                        if (num != 0)
                        {
                            // While other work runs or items still wait, the part goes into the
                            // window's queue instead of starting a second install at the same
                            // time.
                            if (hk.window.busy || hk.window.queue.Count > 0)
                            {
                                hk.window.Enqueue(hk.b, hk.part);
                            }
                            else
                            {
                                // The group and the part are marked wanted before Work starts, so
                                // the install delegate runs with these choices already in place.
                                Catalog.Choices.SetGroup(hk.part.Group, true);
                                Catalog.Choices.SetPart(hk.part, true);
                                ZendetiaWindow zendetiaWindow = hk.window;
                                Button b = hk.b;
                                Func<Task> obj;
                                // The delegate is made once and cached in installTask, so later clicks
                                // reuse the same Func.
                                if ((obj = hk.installTask) == null)
                                {
                                    obj = hk.installTask = hk.Install;
                                }
                                TaskAwaiter awaiter = zendetiaWindow.Work(b, obj, ZendetiaWindow.Downloading).GetAwaiter();
                                // If Work is still running, the state becomes 0, the awaiter is
                                // stored and control goes back to the caller; MoveNext runs again
                                // when the task ends.
                                if (!awaiter.IsCompleted)
                                {
                                    num = (state = 0);
                                    pendingAwaiter = awaiter;
                                    builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                // Work finished at once: GetResult rethrows any fault from it
                                // here, inside the try.
                                awaiter.GetResult();
                            }
                        }
                        else
                        {
                            TaskAwaiter awaiter = pendingAwaiter;

                            // The stored awaiter is cleared and the state is set to -1 before
                            // GetResult, so a fault still reaches the catch with no stale awaiter
                            // left behind.
                            pendingAwaiter = default(TaskAwaiter);

                            num = (state = -1);

                            awaiter.GetResult();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Failure and success both end in -2, so the steps never run again.
                        state = -2;
                        builder.SetException(exception);
                        return;
                    }
                    state = -2;
                    builder.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    builder.SetStateMachine(stateMachine);
                }
            }
        }

        /// <summary>
        /// Carries one group's view into its handlers: the window, the panel that holds the filter
        /// chips, the enabled set handed to OnPc, the group id and its auto switch.
        /// </summary>
        private sealed class hm
        {
            internal ZendetiaWindow window;

            internal WrapPanel chips;

            internal HashSet<string> enabled;

            internal string gid;

            internal CheckBox autoSw;

            /// <summary>
            /// Adds one filter chip to chips. A chip is highlighted when its key equals the
            /// window's stadFilter; for example, with stadFilter "pc", the chip with key "pc" gets
            /// the orange background and dark text and shows no hand cursor. Only chips that are
            /// not highlighted get click and hover handlers, so the current filter cannot be chosen
            /// again.
            /// </summary>
            internal void AddChip(string label, int count, string key)
            {
                bool on = window.stadFilter == key;
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = on ? ZendetiaWindow.Dark : ZendetiaWindow.Text, VerticalAlignment = VerticalAlignment.Center });
                // The count sits behind two spaces in its own text block, so it takes the muted
                // colour while the chip is not highlighted.
                sp.Children.Add(new TextBlock { Text = "  " + count, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = on ? ZendetiaWindow.Dark : ZendetiaWindow.Muted, VerticalAlignment = VerticalAlignment.Center });
                var chip = new Border { Child = sp, Height = 44, CornerRadius = new CornerRadius(22), Padding = new Thickness(16, 0, 16, 0),
                                        Margin = new Thickness(8, 0, 0, 8), Background = on ? ZendetiaWindow.Orange : ZendetiaWindow.Panel, BorderBrush = on ? ZendetiaWindow.Orange : ZendetiaWindow.Rim,
                                        BorderThickness = new Thickness(1), Cursor = on ? null : Cursors.Hand };
                if (!on)
                {
                    // A click sets the new filter, clears the open stadium so nothing stays open
                    // across the change, and rebuilds the group view.
                    chip.MouseLeftButtonUp += (s, e) => { window.stadFilter = key; window.openStadium = null; window.RenderGroups(); };
                    chip.MouseEnter += (s, e) => chip.BorderBrush = ZendetiaWindow.Muted;
                    chip.MouseLeave += (s, e) => chip.BorderBrush = ZendetiaWindow.Rim;
                }
                chips.Children.Add(chip);
            }

            /// <summary>
            /// Wraps OnPc with the captured enabled set so it can serve as a one-argument
            /// predicate.
            /// </summary>
            internal bool IsOnPc(Part p)
            {
                return window.OnPc(p, enabled);
            }

            /// <summary>
            /// Handles the auto switch. It first saves the wanted flag of each optional part in the
            /// current group that has at least one version, then changes the auto setting; an unset
            /// IsChecked counts as off.
            /// </summary>
            internal async void OnAutoSwitch(object s, RoutedEventArgs e)
            {
                // Turning this off keeps whatever is on; nothing is taken away.
                var before = window.stadGroup.Parts.Where(x => x.Optional && x.Versions.Count > 0).ToDictionary(x => x, x => Catalog.Choices.Wanted(x));
                Catalog.Choices.SetAuto(gid, autoSw.IsChecked.GetValueOrDefault());
                // The saved flags are written back after SetAuto, so whatever SetAuto does to
                // single parts is undone; putting this line before SetAuto would lose that.
                foreach (var kv in before) Catalog.Choices.SetPart(kv.Key, kv.Value);
                await window.AfterSwitch(autoSw);
            }
        }

        /// <summary>
        /// Carries the search text and the window into the filtering predicates for the group view.
        /// </summary>
        private sealed class hq
        {
            /// <summary>
            /// Compared with lower-cased text, so it only matches if it is itself lower case; an
            /// empty q matches every part.
            /// </summary>
            internal string q;

            internal ZendetiaWindow window;

            internal HashSet<string> enabled;

            internal Func<Part, bool> caq;

            internal Func<Part, bool> car;

            internal Func<Part, bool> cau;

            /// <summary>
            /// Install delegate, cached on first use by the add-all button.
            /// </summary>
            internal Func<Task> installTask;

            internal Predicate<Part> caw;

            internal bool MatchesSearch(Part p)
            {
                // Example: name "Ajax" and club "Amsterdam" become "ajax amsterdam", which the
                // search text "jax am" matches.
                var (name, club) = p.NameAndClub;
                return q.Length == 0 || (name + " " + club).ToLowerInvariant().Contains(q);
            }

            internal bool MatchesSearchAndFilter(Part p)
            {
                // Search match, narrowed to parts OnPc reports only when the filter is "pc"; other
                // filter values do not narrow here.
                return MatchesSearch(p) && (window.stadFilter != "pc" || window.OnPc(p, enabled));
            }

            internal bool IsOnPc(Part p)
            {
                return window.OnPc(p, enabled);
            }

            internal bool CanOffer(Part p)
            {
                // A part that can still be offered: it has a target file, is not wanted yet and is
                // not on the PC. A null Target or file rules it out.
                return p.Target?.File != null && !Catalog.Choices.Wanted(p) && !window.OnPc(p, enabled);
            }

            internal Task Install()
            {
                // Runs Install with the arguments false, null and false; serves as the add-all
                // button's Work delegate.
                return window.Install(false, null, false);
            }

            internal bool IsOpenStadium(Part p)
            {
                // When openStadium is null, only a part whose Id is also null matches.
                return p.Id == window.openStadium;
            }
        }

        /// <summary>
        /// Adds a league name to the search helper, for filtering parts by league.
        /// </summary>
        private sealed class hr
        {
            internal string league;

            internal hq search;

            /// <summary>
            /// Plain string equality, so the case of the league name must match.
            /// </summary>
            internal bool InLeague(Part p)
            {
                return p.League == league;
            }
        }

        /// <summary>
        /// Carries one league's parts and its add-all button into the click handler.
        /// </summary>
        private sealed class hs
        {
            internal List<Part> these;

            internal Button all1;

            internal hr league;

            /// <summary>
            /// Turns on the window's current group, marks each part in these wanted, then runs the
            /// cached install through Work with the button and the Downloading text. Unlike the
            /// single add, it goes straight to Work.
            /// </summary>
            internal async void OnAddAllClick(object s, RoutedEventArgs e)
            {
                ZendetiaWindow zendetiaWindow = league.search.window;
                Catalog.Choices.SetGroup(zendetiaWindow.stadGroup.Id, true);
                foreach (var part in these) Catalog.Choices.SetPart(part, true);
                Func<Task> install = league.search.installTask ?? (league.search.installTask = league.search.Install);
                await zendetiaWindow.Work(all1, install, ZendetiaWindow.Downloading);
            }
        }

        /// <summary>
        /// Field order follows the Win32 structure of the same name and must stay as it is for
        /// native calls; nint fields take the pointer size of the process.
        /// </summary>
        private struct APPBARDATA
        {
            public int cbSize;

            public nint hWnd;

            public int uCallbackMessage;

            public int uEdge;

            public RECT rc;

            public nint lParam;
        }

        /// <summary>
        /// Five points in the Win32 order; only the field order gives them their meaning to native
        /// code.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;

            public POINT ptMaxSize;

            public POINT ptMaxPosition;

            public POINT ptMinTrackSize;

            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// cbSize has to be set to the structure's size before a native call fills it in.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;

            public RECT rcMonitor;

            public RECT rcWork;

            public int dwFlags;
        }

        private struct POINT
        {
            public int X;

            public int Y;
        }

        /// <summary>
        /// Edges in the Win32 order left, top, right, bottom.
        /// </summary>
        private struct RECT
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }
    }
}
