using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxdeTor {
    public partial class MainWindow : Window {
        public MainWindow() {
            try {
                InitializeComponent();
                Log.Write("devices: " + (Devices.Kitserver ? "Kitserver" : "no Kitserver") + " | " + (Devices.Frostbite ? "Frostbite" : "no Frostbite") + " | " + (Devices.Nvidia ? "NVIDIA" : "not NVIDIA"));
                Log.SetDir(launcher.GameDir);
                Log.Write("place: " + (secondary ? "secondary copy" : "primary") + ", folder " + launcher.GameDir);
                // Stays true through startup so the LayoutUpdated and Activated handlers skip
                // refreshing the view until it is cleared.
                busy = true;

                maximized = Program.Maximized;
                Program.WindowMaximized = maximized;
                if (maximized) { WindowState = WindowState.Maximized; UpdateMaximizedMargin(); }
                ToolTipService.SetInitialShowDelay((System.Windows.DependencyObject)this, 0);
                ToolTipService.SetBetweenShowDelay((System.Windows.DependencyObject)this, 0);
                ToolTipService.SetShowDuration((System.Windows.DependencyObject)this, 60000);
                showNotes(LauncherText.WELCOME);
                // LayoutUpdated fires very often, so the view is rebuilt only when one of the two
                // values from Running() changes.
                LayoutUpdated += (s, e) => { if (!busy) { var now = Running(); if (now.Item1 != running.Item1 || now.Item2 != running.Item2) UpdateView(); } };
                Activated += (s, e) => {
                    if (!busy && IsLoaded) {
                        env = launcher.Env();
                        UpdateView();
                    }
                };
                PreviewMouseDown += (s, e) => {
                    // Only presses above y = 235 in Root drag or maximize the window. Presses
                    // lower down go to the controls.
                    if (e.GetPosition(Root).Y >= 235) return;
                    if (e.ClickCount == 2) { ToggleMaximized(); return; }
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // down, so that case is ignored.
                    try { DragMove(); } catch (InvalidOperationException) { }
                };
                PreviewKeyDown += (s, e) => { if (e.Key == Key.F11) ToggleMaximized(); };
                Loaded += async (s, e) => {
                    // Only the primary copy cleans up, starts analytics and answers remote
                    // commands.
                    if (!secondary) {
                        Launcher.CleanUp();
                        analytics.Start();
                        // Commands run on the UI thread. Unwrap makes the returned task finish
                        // when the command finishes, not when it is queued.
                        Remote.Serve((verb, items) => Dispatcher.InvokeAsync(() => RemoteCommand(verb, items)).Task.Unwrap());
                    }
                    env = launcher.Env();
                    var gDir = env?.GameDir;
                    if (!string.IsNullOrEmpty(gDir)) {
                        // Neither task is awaited. A game left modded while mods are disabled is
                        // restored; otherwise the cache is warmed.
                        if (BrinemexOptions.ModDisabled && ModExecutor.IsGameModded(gDir)) _ = Task.Run(() => ModExecutor.RestoreVanillaGame(gDir, null));
                        else _ = Task.Run(() => ModExecutor.WarmupCache(gDir));
                    }
                    if (Launcher.LocalMods) {
                        if (Launcher.LocalPaths.Count > 0) await Busy(() => AddLocalMods(Launcher.LocalPaths.ToArray()));
                    } else {
                        ShowLoading();
                        // Yielding at Background priority lets the loading view render before
                        // Startup blocks.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                        await Busy(Startup);
                    }
                    UpdateView();
                    // When set, the chosen view is opened and then captured to this path.
                    var shot = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT");
                    if (!string.IsNullOrEmpty(shot)) {
                        var v = Environment.GetEnvironmentVariable("BRINEMEX_SCREENSHOT_VIEW") ?? "";
                        if (v.StartsWith("versions")) ShowVersions();
                        if (v == "settings") SettingsOverlay.Visibility = Visibility.Visible;
                        if (v == "notes") NotesOverlay.Visibility = Visibility.Visible;
                        if (v == "max") WindowState = WindowState.Maximized;
                        if (v == "folders") FoldersOverlay.Visibility = Visibility.Visible;
                        if (v == "versions-open" && versions.Count > 0) versions[0].Expanded = true;
                        await Screenshot(shot);
                    }
                };
                Closed += (s, e) => analytics.Stop();
                Closing += async (s, e) => {
                    // app close restores the game
                    if (!BrinemexOptions.ModDisabled && ModExecutor.IsGameModded(env?.GameDir))
                        await Busy(DisableModAndRestoreAntiCheat);
                    else
                        await Busy(ApplySelectedMods);
                };
                Drop += async (s, e) => {
                    // Drops are ignored while another operation runs.
                    if (busy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                    var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (dropped == null) return;
                    // Only .fifamod files (any case) and folders are kept. If none are left,
                    // nothing happens.
                    var mods = dropped.Where(p => p.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) || Directory.Exists(p)).ToArray();
                    if (mods.Length == 0) return;
                    await Busy(() => AddLocalMods(mods));
                };
                ActionBtn.Click += async (s, e) => { if (action != null) await Busy(action); };
                PlayBtn.Click += async (s, e) => await Busy(Play);
                CustomModsBtn.Click += async (s, e) => await Busy(PickCustomMods);
                RemoveBtn.Click += async (s, e) => await Busy(Remove);
                RefreshBtn.Click += async (s, e) => {
                    // In local-mods mode, refresh only rereads the environment.
                    if (Launcher.LocalMods) {
                        env = launcher.Env();
                        UpdateView();
                        return;
                    }
                    await Busy(RefreshAll);
                };
                LogoutBtn.Click += async (s, e) => await Busy(Logout);
                SendLogsBtn.Click += async (s, e) => await SendLogs();
                // Progress may be reported off the UI thread. A fraction f = 0.4567 sets the bar
                // to 456.7 of 1000 and shows "45%", because the cast truncates.
                ModExecutor.Progress = f => Dispatcher.BeginInvoke(new Action(() => {
                    Progress.Visibility = Visibility.Visible;
                    Progress.IsIndeterminate = false;
                    Progress.Maximum = 1000;
                    Progress.Value = f * 1000;
                    var note = ModExecutor.ProgressNote;
                    ProgressPct.Text = note == null ? string.Format("{0}%", (int)(f * 100)) : string.Format("{0}%  ·  {1}", (int)(f * 100), note);
                    ProgressPct.Visibility = Visibility.Visible;
                }));
                MaxBtn.Content = maximized ? "\uE923" : "\uE922";
                StateChanged += (s, e) => { var max = WindowState == WindowState.Maximized; MaxBtn.Content = max ? "\uE923" : "\uE922"; UpdateMaximizedMargin(); };
                SettingsBtn.Click += Settings_Click;
                SizeChanged += (s, e) => { UpdateMaximizedMargin(); UseSpace(); };
            } catch (Exception ex) {
                Log.Write("window failed: " + ex);
                // Shows the last 8 log lines with the error.
                MessageBox.Show("ZENDETIA Launcher hit a problem starting up.\n\n" + ex.Message + "\n\n" + Log.Recent(8));
                Close();
            }
        }
    }
}
