/*
 * The object behind the main window. It holds the chosen paths (Settings), the connection to the
 * backend and the member who is signed in, and hands every action of the window on to the classes
 * that do the work: Env finds the game and FIFA Mod Manager, Setup edits the Mod Manager's list,
 * ModSwap puts the mods into the game folder and takes them out again, Backend downloads releases
 * and launcher updates. The statics carry what the command line asked for (local mods) and read
 * the runtime's log file (the pid of the game it loaded into, whether the BRINEMEX data loaded).
 * No UI types: the window files show what it reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTor
{
    /// <summary>
    /// The launcher's state and actions, shared by the main window, the command line and the self-tests.
    /// </summary>
    public sealed class Launcher
    {
        /// <summary>The running build's version (the assembly version), shown in the window and the logs.</summary>
        public static Version Version => typeof(Launcher).Assembly.GetName().Version ?? new Version(0, 0, 0);

        /// <summary>Set by the command line (--local): the window works on local mod files only, without the catalogue.</summary>
        public static bool LocalMods;

        /// <summary>The folders or files given with --local, handed to the window to add.</summary>
        public static List<string> LocalPaths = new List<string>();

        /// <summary>Where the outcome of a --local run is written (--out), or null for standard output.</summary>
        public static string LocalOut;

        /// <summary>The paths the user chose (FIFA Mod Manager, the game, the Live Editor).</summary>
        public Settings Settings { get; } = Settings.Load();

        /// <summary>The connection to the backend: login, releases, codes, launcher updates.</summary>
        public Backend Backend { get; } = new Backend();

        /// <summary>The member the catalogue was loaded for; null when offline or not signed in.</summary>
        public Member Member;

        /// <summary>Works even while the game runs (the self-tests); handed on to Setup.</summary>
        public bool IgnoreRunning;

        /// <summary>
        /// Asks the user which career saves to fit to the installed mods; set by the window, may be
        /// called from a worker thread. Returns the chosen saves, or null for none.
        /// </summary>
        public Func<IList<SaveLimits.Candidate>, SaveLimits.Limits, ISet<string>> AskSaves;

        /// <summary>The game folder of the current settings, or null when no game is found.</summary>
        public string GameDir => Env().GameDir;

        /// <summary>Finds the game, FIFA Mod Manager and the Live Editor from the settings.</summary>
        public Env Env() => IxdeTor.Env.Detect(Settings, null);

        /// <summary>Env for a staged release: its files are read from the release's staging folder.</summary>
        Env Env(Release r) => IxdeTor.Env.Detect(Settings, Staged(r));

        /// <summary>
        /// The staging folder of a release under the launcher's data folder; its files sit in
        /// "1_FIFA Mod Manager" below it.
        /// </summary>
        public static string Staged(Release r)
        {
            string name = (r.PostId ?? "release") + (string.IsNullOrEmpty(r.Version) ? "" : "-" + r.Version);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(StagingRoot, name);
        }

        /// <summary>The folder that holds every release's staging folder.</summary>
        static string StagingRoot => Path.Combine(Backend.AppData, "staged");

        /// <summary>
        /// Whether a release file is in FIFA Mod Manager's Mods folder and in the given set of
        /// mods that are on.
        /// </summary>
        public static bool InFmm(ReleaseFile file, Env env, ICollection<string> on)
        {
            if (file?.Name == null || env?.FmmDir == null || on == null) return false;
            return on.Contains(file.Name) && File.Exists(Path.Combine(env.FmmModsDir, file.Name));
        }

        /// <summary>
        /// Downloads what is missing of a release into its staging folder, puts the wanted files
        /// into FIFA Mod Manager's Mods folder and ticks them, and switches off and removes the
        /// release files that are not wanted. Own test builds stay. The file kinds in hold keep
        /// the version they have.
        /// </summary>
        public async Task<bool> Install(Release release, Action<Level, string> report, Action<long, long> progress,
            CancellationToken cancel, ICollection<string>? hold = null)
        {
            report ??= (l, t) => { };
            var staged = Path.Combine(Staged(release), IxdeTor.Env.ModsFolder);
            Directory.CreateDirectory(staged);
            var wanted = release.Files.Where(f => f.Wanted && hold?.Contains(f.Kind) != true).ToList();
            long total = wanted.Sum(f => f.Size), done = 0;
            try
            {
                foreach (var f in wanted)
                {
                    var dest = Path.Combine(staged, f.Name);
                    if (!File.Exists(dest) || (f.Size > 0 && new FileInfo(dest).Length != f.Size))
                    {
                        long before = done;
                        await Backend.DownloadRelease(release, f, dest, n => progress?.Invoke(before + n, total), cancel);
                    }
                    done += f.Size;
                    progress?.Invoke(done, total);
                }
                var env = Env(release);
                var on = Setup.Enabled(env);
                // Everything in the list, on or off: what goes leaves the list and the Mods folder.
                var listed = Setup.GetConfiguredMods(env).Select(m => m.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Own test builds that stand in for a part keep it out (Catalog.OverridesOn).
                var standIns = Catalog.Current?.OverridesOn(env) ?? new Dictionary<string, string>();
                var onTop = Catalog.Current?.OnTop(env) ?? new Dictionary<string, string>();
                // A part not wanted leaves with every listed release of its kind, an older one too.
                foreach (var f in release.Files.Where(f => !f.Wanted && hold?.Contains(f.Kind) != true))
                    foreach (var old in listed.Where(s => s.Equals(f.Name, StringComparison.OrdinalIgnoreCase) || Setup.BrinemexKindOf(s) == f.Kind))
                        Setup.RemoveSingleMod(env, old);
                var add = new List<string>();
                foreach (var f in wanted)
                {
                    var stand = standIns.Values.FirstOrDefault(s => Setup.KindPrefixOf(s) == f.Kind && on.Contains(s));
                    // Without a catalogue a test build of the part's kind that is on stands in; with one, a
                    // test build beside its release that is on too is a mod on top, and the release updates.
                    if (Catalog.Current == null)
                        stand ??= on.FirstOrDefault(s => s != f.Name && Setup.BrinemexKindOf(s) == null && Setup.KindPrefixOf(s) == f.Kind);
                    if (stand != null)
                    {
                        if (listed.Contains(f.Name)) Setup.RemoveSingleMod(env, f.Name);
                        report(Level.Info, T.S(stand + " blijft: de eigen testversie staat voor " + f.Name, stand + " stays: the own test build stands in for " + f.Name));
                        continue;
                    }
                    if (onTop.TryGetValue(f.Kind, out var top))
                        report(Level.Info, T.S(top + " blijft: de eigen testversie staat bovenop " + f.Name, top + " stays: the own test build stays on top of " + f.Name));
                    // An older release of the same kind makes way, so the part is not in the game twice.
                    foreach (var old in listed.Where(s => !s.Equals(f.Name, StringComparison.OrdinalIgnoreCase) && Setup.BrinemexKindOf(s) == f.Kind))
                        Setup.RemoveSingleMod(env, old);
                    if (!on.Contains(f.Name) || !File.Exists(Path.Combine(env.FmmModsDir, f.Name)))
                        add.Add(Path.Combine(staged, f.Name));
                }
                if (add.Count > 0)
                    new Setup(env, report) { IgnoreRunning = IgnoreRunning }.AddCustomMods(add);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                report(Level.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the mods that are on when the build is stale (Setup.ApplyModsToGame), puts them
        /// into the game folder (ModSwap.In), starts the game and takes them out again after it
        /// closed (ModSwap.OutAfterGame), following the runtime's pid. With the mod off
        /// (BrinemexOptions.ModDisabled) it only starts the game. False when the game could not be
        /// started.
        /// </summary>
        public bool Play(Action<Level, string> report)
        {
            report ??= (l, t) => { };
            var env = Env();
            if (env.GameExe == null || !File.Exists(env.GameExe))
            {
                report(Level.Error, T.S("FC 27 is niet gevonden.", "FC 27 was not found."));
                return false;
            }
            if (!IgnoreRunning && IxdeTor.Env.RunningGame())
            {
                report(Level.Error, T.S("FC 27 draait al.", "FC 27 is already running."));
                return false;
            }
            ModSwap.Lock session = null;
            if (!BrinemexOptions.ModDisabled)
            {
                try
                {
                    if (!ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)))
                        new Setup(env, report).ApplyModsToGame();
                }
                catch (Exception ex) { report(Level.Error, ex.Message); return false; }
                FitSaves(env, report);
                try { session = ModSwap.In(env.GameDir, t => report(Level.Info, t)); }
                catch (Exception ex) { report(Level.Error, ex.Message); return false; }
            }
            DateTime started = DateTime.Now;
            try { Process.Start(new ProcessStartInfo(env.GameExe) { UseShellExecute = true, WorkingDirectory = env.GameDir }); }
            catch (Exception ex)
            {
                report(Level.Error, ex.Message);
                if (session != null) ModSwap.Out(session, t => report(Level.Info, t));
                return false;
            }
            if (session != null) _ = ModSwap.OutAfterGame(session, t => report(Level.Info, t), null, () => RuntimePid(LogUpload.RuntimeLogs(env), started));
            return true;
        }

        /// <summary>
        /// Before the game starts: the career saves that today's league mods no longer load are
        /// offered (AskSaves, "adjust and play"), and each chosen one is completed with the mods'
        /// leagues, stripped of the leagues that are off, or converted in place; then every save's
        /// own tables, standings places and labels are put right, and the database rows the last
        /// build stored for new careers are added.
        /// </summary>
        internal void FitSaves(Env env, Action<Level, string> report)
        {
            var want = SaveLimits.Current();
            var found = SaveLimits.Mismatched(want, report, () => LeagueDataModsOf(env), () => LeagueDataModsOff(env)).Where(c => c.Fits || c.CanFill || c.CanStrip).ToList();
            ISet<string> chosen = null;
            if (found.Count > 0 && AskSaves != null)
            {
                // The crests only show in the dialog.
                SaveCrests.Fill(found.Where(c => c.Fits || c.CanFill), env);
                chosen = AskSaves(found, want);
            }
            var picked = found.Where(c => chosen != null && chosen.Contains(c.Path)).ToList();
            SaveLimits.Fill(picked, want, BrinemexOptions.LeagueOption, report);
            SaveLimits.Strip(picked.Where(c => !c.CanFill), want, report);
            SaveLimits.Convert(picked.Where(c => !c.CanFill && !c.CanStrip && c.Fits), want, report);
            SaveOwnPlaces.Sync(report);
            SavePlaces.Sync(report);
            SaveLabels.Sync(report);
            DbLimits.Sync(report);
        }

        /// <summary>
        /// Takes mods a crashed or closed session left in the game folder out again (ModSwap.Out).
        /// </summary>
        public void RecoverGameFolder(Action<Level, string> report)
        {
            var dir = Env().GameDir;
            if (dir == null || !ModSwap.IsIn(dir) || IxdeTor.Env.RunningGame()) return;
            try { ModSwap.Out(dir, t => report?.Invoke(Level.Info, t)); }
            catch (Exception ex) { report?.Invoke(Level.Warn, ex.Message); }
        }

        /// <summary>
        /// Tidies up what an earlier run left: mods still in the game folder. True when something
        /// changed, so the window detects again.
        /// </summary>
        public bool Tidy(Action<Level, string> report)
        {
            var dir = Env().GameDir;
            if (dir == null || !ModSwap.IsIn(dir)) return false;
            try { return ModSwap.Out(dir, t => report?.Invoke(Level.Info, t)); }
            catch (Exception ex) { report?.Invoke(Level.Warn, ex.Message); return false; }
        }

        /// <summary>
        /// Downloads the newest launcher (Backend.LauncherUpdate), from an address that
        /// Backend.DownloadUrlOk allows (else it throws the reason and downloads nothing), sets this
        /// launcher's exe aside, puts the new one in its place and starts it. True when the new
        /// build was started and this one should close.
        /// </summary>
        public async Task<bool> SelfUpdate(Action<long, long> progress, CancellationToken cancel)
        {
            var (version, file) = await Backend.LauncherUpdate(cancel);
            if (version == null || file == null || version <= Version) return false;
            if (!Backend.DownloadUrlOk(file.Url, Backend.Url))
                throw new InvalidDataException(T.S("De nieuwe launcher komt niet via https van de service zelf: ", "The new launcher does not come over https from the service itself: ") + file.Url);
            var dest = Path.Combine(Backend.AppData, "update", Brand.ExeName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            await Backend.Download(file, dest, n => progress?.Invoke(n, 0), cancel, Backend.Token);
            // A running exe can be renamed but not overwritten; it goes back when the new one does not land.
            File.Move(Exe, SetAside, true);
            try { File.Move(dest, Exe); }
            catch (Exception) { File.Move(SetAside, Exe); throw; }
            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true });
            return true;
        }

        /// <summary>This launcher's exe: Brand.ExeName in the folder it runs from.</summary>
        static string Exe => Path.Combine(AppContext.BaseDirectory, Brand.ExeName);

        /// <summary>Where SelfUpdate sets the replaced exe aside; CleanUp removes it.</summary>
        static string SetAside => Exe + ".old";

        /// <summary>
        /// Stops taking part in a test build: its parts are no longer chosen. Returns the message
        /// for the window, or null.
        /// </summary>
        public string StopTest(string id)
        {
            var cat = Catalog.Current;
            var t = cat?.Tests?.FirstOrDefault(x => x.Id == id);
            if (t == null) return null;
            foreach (var (part, _) in cat.Contents(t)) Catalog.Choices.SetPart(part, false);
            return null;
        }

        /// <summary>
        /// The league mods that are on, for fitting career saves to them (SaveLimits.Mismatched).
        /// </summary>
        public static List<SaveAddLeague.Mod> LeagueDataModsOf(Env env) => LeagueDataMods(Setup.GetActiveModPaths(env), env);

        /// <summary>
        /// The league mods that are off but still have a file, for taking their leagues out of career
        /// saves: those switched off in the mod list, then those left only in a release's staging
        /// folder (a switched-off part leaves the Mods folder); one file of each name.
        /// </summary>
        public static List<SaveAddLeague.Mod> LeagueDataModsOff(Env env)
        {
            var seen = new HashSet<string>(Setup.GetActiveModPaths(env).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            var staged = (Directory.Exists(StagingRoot) ? Directory.GetDirectories(StagingRoot) : new string[0]).Select(d => Path.Combine(d, IxdeTor.Env.ModsFolder))
                .Where(Directory.Exists).SelectMany(Directory.GetFiles);
            return LeagueDataMods(Setup.GetConfiguredMods(env).Where(m => !m.enabled).Select(m => m.path).Concat(staged).Where(p => File.Exists(p) && seen.Add(Path.GetFileName(p))), env);
        }

        static List<SaveAddLeague.Mod> LeagueDataMods(IEnumerable<string> paths, Env env)
        {
            var list = new List<SaveAddLeague.Mod>();
            foreach (var path in paths.Where(p => LeagueMods.Is(Path.GetFileName(p))))
            {
                var m = SaveAddLeague.ReadMod(path, env.GameDir);
                if (m != null) list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Removes what an earlier run left in the launcher's data folder (downloads, staging,
        /// updates) and the exe an update set aside.
        /// </summary>
        public static void CleanUp()
        {
            foreach (var sub in new[] { "update" })
            {
                try { var d = Path.Combine(Backend.AppData, sub); if (Directory.Exists(d)) Directory.Delete(d, true); }
                catch (Exception) { }
            }
            try { File.Delete(SetAside); }
            catch (Exception) { }
        }

        // [stamp] [tag] BRINEMEXRuntime loaded inside FC27.exe (PID 4800), ...
        static readonly Regex Stamp = new Regex(@"^\[(?<t>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(?:\.\d+)?)\]");
        static readonly Regex Loaded = new Regex(@"Runtime loaded inside FC27\.exe \(PID (?<pid>\d+)\)", RegexOptions.IgnoreCase);

        /// <summary>The lines of the logs stamped at or after since, with their stamp.</summary>
        static IEnumerable<string> LinesSince(IEnumerable<string> logs, DateTime since)
        {
            foreach (var log in logs)
            {
                string[] lines;
                try
                {
                    using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var rd = new StreamReader(fs);
                    lines = rd.ReadToEnd().Split('\n');
                }
                catch (Exception) { continue; }
                foreach (var line in lines)
                {
                    var m = Stamp.Match(line);
                    if (!m.Success) continue;
                    if (!DateTime.TryParseExact(m.Groups["t"].Value, new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) || t < since) continue;
                    yield return line;
                }
            }
        }

        /// <summary>
        /// The pid of the newest game the runtime loaded into since the given time, or 0. Read
        /// again on each call so a restart of the game is followed.
        /// </summary>
        public static int RuntimePid(IEnumerable<string> logs, DateTime since)
        {
            int pid = 0;
            foreach (var line in LinesSince(logs, since))
            {
                var m = Loaded.Match(line);
                if (m.Success && int.TryParse(m.Groups["pid"].Value, out var p)) pid = p;
            }
            return pid;
        }

        /// <summary>
        /// The runtime's last data check since the given time: true when the BRINEMEX data loaded,
        /// false when it was missing, null when there was no check yet.
        /// </summary>
        public static bool? BrinemexDataLoaded(string log, DateTime since)
        {
            bool? loaded = null;
            foreach (var line in LinesSince(new[] { log }, since))
            {
                if (line.Contains("BRINEMEX-mod ingeladen")) loaded = true;
                else if (line.Contains("BRINEMEX-data niet gevonden")) loaded = false;
            }
            return loaded;
        }

        /// <summary>
        /// The message shown when the game started without the BRINEMEX data. stillIn says
        /// whether the mods were still in the game folder when the check came in.
        /// </summary>
        public static string BrinemexDataMissingMessage(bool stillIn) => stillIn
            ? T.S("FC 27 is gestart zonder de BRINEMEX-data. Sluit het spel en klik opnieuw op Spelen.",
                  "FC 27 started without the BRINEMEX data. Close the game and click Play again.")
            : T.S("FC 27 is gestart zonder de BRINEMEX-data: de mods waren al uit de spelmap. Sluit het spel en klik opnieuw op Spelen.",
                  "FC 27 started without the BRINEMEX data: the mods were already out of the game folder. Close the game and click Play again.");
    }
}
